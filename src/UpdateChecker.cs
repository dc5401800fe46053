/*
 * Checks once per run for a newer build and offers to install it. After the first scene loads,
 * Boot creates one persistent object whose coroutine fetches a JSON manifest and compares its
 * version with the running one. If the manifest is newer, OnGUI draws a modal panel. On Windows,
 * "Update now" downloads the installer to the temp folder, checks its SHA-256 when one is given,
 * starts it silently and quits; on other platforms it opens the download page. The coroutines pass
 * progress and status to OnGUI through shared fields.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
namespace DragonWars {
public class UpdateChecker : MonoBehaviour {
 const string BaseUrl = "https://downloads.example/dragonwars/";
 const string ManifestUrl = BaseUrl + "latest.json";
 /// <summary>
 /// Guards against a second boot; it also gives the static Boot method access to the component's
 /// coroutines.
 /// </summary>
 static UpdateChecker instance;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Boot() {
 // No check runs in the editor or in batch mode.
 if (instance != null || Application.isEditor || Application.isBatchMode) return;
 var argv = System.Environment.GetCommandLineArgs();
 int pi = System.Array.IndexOf(argv, "-previewupdate");
 // The preview flag skips the network check. It fills latest with fixed values so the panel
 // appears at once, and if another argument follows the flag, it is used as a screenshot path.
 if (pi >= 0) {
  var g = new GameObject("UpdateChecker"); DontDestroyOnLoad(g); instance = g.AddComponent<UpdateChecker>();
  instance.latest = new Manifest { version = "9.9.9", url = "https://example.invalid/x.exe",
   notes = "Assisted mode (journal Guide, Next line, hints, quest item hints) with a first-run choice; combat hit chance and turn order; film-style story cards with new quest beats; fades and place names; zone music; stone statues and waking Clanhall dwarves; quest-location looks; save confirm and backups; fixes. This line is long on purpose, to show that the note wraps and scrolls instead of being cut off." };
  instance.showing = true;
  if (pi + 1 < argv.Length) instance.StartCoroutine(instance.PreviewShot(argv[pi + 1]));
  return;
 }
 // With -selftest, no checker object is created at all.
 if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-selftest") >= 0) return;
 var go = new GameObject("UpdateChecker"); DontDestroyOnLoad(go); instance = go.AddComponent<UpdateChecker>();
 instance.StartCoroutine(instance.CheckRoutine());
 }
 /// <summary>
 /// Fields are filled by JsonUtility by matching key names; missing keys stay null or 0. Size is in
 /// bytes and is only used for the MB readout.
 /// </summary>
 [Serializable] class Manifest { public string version, url, sha256, notes; public long size; }
 Manifest latest;
 bool showing, installing, failed;
 string status = "";
 /// <summary>
 /// A value of -1 hides the progress bar, because OnGUI draws it only when progress &gt;= 0.
 /// </summary>
 float progress = -1;
 bool IsBehind() {
 // Returns false when the version or URL is missing, or when either version string fails to parse.
 // System.Version compares numerically, so "1.2.10" is newer than "1.2.9", which a string
 // comparison would get wrong.
 if (latest == null || string.IsNullOrEmpty(latest.version) || string.IsNullOrEmpty(latest.url)) return false;
 return Version.TryParse(latest.version, out var l) && Version.TryParse(Application.version, out var c) && l > c;
 }
 IEnumerator CheckRoutine() {
 using var req = UnityWebRequest.Get(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks); //cache-buster keeps the edge cache out of the way
 req.timeout = 8;
 req.SetRequestHeader("Cache-Control", "no-cache");
 yield return req.SendWebRequest();
 // On a network error or timeout, the check only logs; showing stays false, so the player sees
 // nothing.
 if (req.result != UnityWebRequest.Result.Success) { UnityEngine.Debug.Log("[Update] check skipped: " + req.error); yield break; }
 try { latest = JsonUtility.FromJson<Manifest>(req.downloadHandler.text); }
 catch (Exception e) { UnityEngine.Debug.LogWarning("[Update] bad manifest: " + e.Message); yield break; }
 if (IsBehind()) { UnityEngine.Debug.Log("[Update] " + Application.version + " -> " + latest.version + " available"); showing = true; }
 }
 UnityEngine.GUIStyle title, body, button;
 Texture2D panel, fill, back;
 void BeginInstall() {
 if (installing) return;
 // Elsewhere, the browser opens the download folder instead; installing stays false, so the
 // buttons stay usable.
 if (Application.platform != RuntimePlatform.WindowsPlayer) { Application.OpenURL(BaseUrl); return; }
 // Setting progress to 0 makes the bar appear immediately, before the first poll.
 installing = true; failed = false; progress = 0; status = "Downloading...";
 StartCoroutine(InstallRoutine());
 }
 IEnumerator InstallRoutine() {
 // The file name carries the version. A leftover file is deleted first; a failed delete is
 // ignored.
 var dest = Path.Combine(Path.GetTempPath(), "DragonWars-Setup-" + latest.version + ".exe");
 try { if (File.Exists(dest)) File.Delete(dest); } catch { }
 using (var req = new UnityWebRequest(latest.url, "GET")) {
  // A partial file is removed if the request is aborted.
  req.downloadHandler = new DownloadHandlerFile(dest) { removeFileOnAbort = true };
  var op = req.SendWebRequest();
  // Polls once per frame while the download runs. The MB figures are bytes / 1048576, so 52428800
  // bytes shows "50".
  while (!op.isDone) {
   progress = req.downloadProgress;
   status = "Downloading...  " + (progress * 100).ToString("0") + "%   (" + ((req.downloadedBytes) / 1048576f).ToString("0") + (latest.size > 0 ? " / " + (latest.size / 1048576f).ToString("0") : "") + " MB)";
   yield return null;
  }
  if (req.result != UnityWebRequest.Result.Success) { Fail("Download failed (" + req.error + ")."); yield break; }
 }
 if (!string.IsNullOrEmpty(latest.sha256)) {
  status = "Checking download..."; progress = -1;
  // Hashing runs on the thread pool so frames keep drawing. The result is lowercase hex without
  // dashes, which matches the trimmed, lowercased manifest value.
  var hash = Task.Run(() => { using (var sha = SHA256.Create()) using (var f = File.OpenRead(dest)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); });
  while (!hash.IsCompleted) yield return null;
  // A faulted hash task counts the same as a mismatch. Because of short-circuiting, hash.Result is
  // only read when the task did not fault.
  if (hash.IsFaulted || hash.Result != latest.sha256.Trim().ToLowerInvariant()) { try { File.Delete(dest); } catch { } Fail("The download was damaged. Try again."); yield break; }
 }
 status = "Installing - the game will restart by itself..."; progress = -1;
 // Real-time waits ignore Time.timeScale, which lets the installing message draw before the
 // installer starts.
 yield return new WaitForSecondsRealtime(0.5f);
 // UseShellExecute has the operating system launch the downloaded executable with silent-install
 // switches.
 try { Process.Start(new ProcessStartInfo(dest, "/SILENT /CLOSEAPPLICATIONS /NORESTART /SUPPRESSMSGBOXES") { UseShellExecute = true }); }
 catch (Exception e) { Fail("Could not start the installer (" + e.Message + ")."); yield break; }
 yield return new WaitForSecondsRealtime(0.5f);
 Application.Quit();
 }
 /// <summary>
 /// The two-second wait lets the scene and panel settle. WaitForEndOfFrame makes ReadPixels capture
 /// a finished frame.
 /// </summary>
 IEnumerator PreviewShot(string path) {
 yield return new WaitForSecondsRealtime(2f);
 yield return new WaitForEndOfFrame();
 var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
 tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0); tex.Apply();
 File.WriteAllBytes(path, tex.EncodeToPNG());
 Application.Quit();
 }
 /// <summary>
 /// Clearing installing re-enables the buttons, and failed changes the first button to "Try again".
 /// </summary>
 void Fail(string message) { installing = false; failed = true; status = message; progress = -1; }
 void OnGUI() {
 if (!showing) return;
 // Styles and textures are built lazily on the first draw, because GUI.skin is only usable inside
 // OnGUI.
 if (title == null) {
  title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter }; title.normal.textColor = new Color(.95f, .8f, .45f);
  body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, alignment = TextAnchor.UpperCenter }; body.normal.textColor = new Color(.92f, .9f, .85f);
  button = new GUIStyle(GUI.skin.button) { fontSize = 22 };
  panel = Tex(new Color(.06f, .05f, .08f, .96f)); back = Tex(new Color(0, 0, 0, .6f)); fill = Tex(new Color(.82f, .7f, .3f));
 }
 float s = Screen.height / 720f; //fixed virtual size, so the panel never runs off a small window or a wide aspect
 // On a 2560x1080 screen, s = 1.5, so the 1280-wide virtual layout becomes 1920 wide and is
 // shifted right by (2560 - 1920) / 2 = 320.
 GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1280 * s) * .5f, 0, 0), Quaternion.identity, new Vector3(s, s, 1));
 GUI.depth = -100;
 // The backdrop extends far past the virtual width so it also covers wide screens.
 GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), back);
 var r = new Rect(340, 150, 600, 420);
 GUI.DrawTexture(r, panel);
 GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), "A newer version is out", title);
 GUI.Label(new Rect(r.x + 30, r.y + 72, r.width - 60, 60), "You have v" + Application.version + "\nLatest is v" + latest.version, body);
 if (!string.IsNullOrEmpty(latest.notes)) {
  var notes = new GUIStyle(body) { fontSize = 17, alignment = TextAnchor.UpperLeft };
  var nb = new Rect(r.x + 30, r.y + 138, r.width - 60, 140);
  // The content is at least as tall as the box. The width is reduced by 24 to leave room for the
  // scrollbar.
  float h = Mathf.Max(nb.height, notes.CalcHeight(new GUIContent(latest.notes), nb.width - 24));
  // notesScroll is static, so the scroll position persists from frame to frame.
  notesScroll = GUI.BeginScrollView(nb, notesScroll, new Rect(0, 0, nb.width - 20, h));
  GUI.Label(new Rect(0, 0, nb.width - 24, h), latest.notes, notes);
  GUI.EndScrollView();
 }
 GUI.Label(new Rect(r.x + 30, r.y + 286, r.width - 60, 30), status, body);
 if (installing && progress >= 0) {
  var bar = new Rect(r.x + 40, r.y + 318, r.width - 80, 14);
  GUI.DrawTexture(bar, back);
  GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height), fill);
 }
 // Both buttons are disabled while the installer downloads or runs.
 GUI.enabled = !installing;
 if (GUI.Button(new Rect(r.x + 60, r.y + 346, 230, 54), failed ? "Try again" : "Update now", button)) BeginInstall();
 // Once dismissed, nothing shows the panel again during this run.
 if (GUI.Button(new Rect(r.x + 310, r.y + 346, 230, 54), "Later", button)) showing = false;
 GUI.enabled = true;
 }
 static Vector2 notesScroll;
 /// <summary>
 /// A 1x1 texture that DrawTexture stretches into a solid block of colour.
 /// </summary>
 static Texture2D Tex(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }
}
}
