// Stand-in of the Unity engine (not Unity): the game's data files (Resources, read from the
// Resources folder beside the build), PlayerPrefs kept in a file, JsonUtility handed on to
// Newtonsoft.Json, PNG handed on to BigGustave, and web requests through HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
        public byte[] bytes { get { return (byte[])data.Clone(); } }
    }

    public static class Resources
    {
        internal static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        /// Loads Resources/path as a text asset (.json, .bytes) or a texture (.png); null when absent.
        public static T Load<T>(string path) where T : Object
        {
            // Reads loose files from a Resources folder next to the build, not assets packed at
            // build time as Unity does. Only TextAsset and Texture2D, or types they derive from,
            // can come back here; any other type gives null.
            return (T)LoadFile(typeof(T), Path.Combine(Root, path));
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).Select(f => Path.ChangeExtension(f, null)).Distinct()
                .Select(f => LoadFile(typeof(T), f)).OfType<T>().ToArray();
        }

        static Object LoadFile(Type type, string stem)
        {
            Object o = null;
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                // Only .json, .bytes and .txt count as text assets here, taken in that order when
                // several exist, while Unity also imports other text extensions such as .xml or
                // .csv.
                foreach (var ext in new[] { ".json", ".bytes", ".txt" })
                    if (File.Exists(stem + ext)) { o = new TextAsset(File.ReadAllBytes(stem + ext)); break; }
            }
            else if (type.IsAssignableFrom(typeof(Texture2D)) && File.Exists(stem + ".png"))
            {
                var t = new Texture2D(2, 2);
                if (t.LoadImage(File.ReadAllBytes(stem + ".png"))) o = t;
            }
            if (o != null) o.name = Path.GetFileName(stem);
            return o;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any path gives a new Font carrying only that name, and every other type gives null,
            // while Unity looks the path up among the resources built into the engine.
            return typeof(T) == typeof(Font) ? (T)(Object)new Font { name = path } : null;
        }
        /// <summary>
        /// An empty body here; Unity frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
    }

    public static class ImageConversion
    {
        /// The texture as PNG; the bottom row of the texture is the last row of the image.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var b = BigGustave.PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.GetPixel(x, y);
                    b.SetPixel(new BigGustave.Pixel(c.r, c.g, c.b, c.a, false), x, tex.height - 1 - y);
                }
            return b.Save();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            BigGustave.Png png;
            // Only PNG data decodes here: anything else returns false and leaves the texture as it
            // was, whereas Unity's LoadImage also reads JPG.
            try { png = BigGustave.Png.Open(data); }
            catch (Exception) { return false; }
            var px = new Color[png.Width * png.Height];
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, png.Height - 1 - y);
                    px[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            tex.Replace(png.Width, png.Height, px);
            return true;
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        /// <summary>
        /// Values live in a JSON file under persistentDataPath rather than Unity's per-platform
        /// store such as the registry or a plist.
        /// </summary>
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)))
                            values[kv.Key] = kv.Value is long l ? (int)l : kv.Value is double d ? (float)d : kv.Value;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs unreadable: " + e.Message); }
                return values;
            }
        }

        static T Get<T>(string key, T fallback) { return Values.TryGetValue(key, out var v) && v is T t ? t : fallback; }
        /// <summary>
        /// Every Set rewrites the whole file at once, while Unity keeps changes in memory until
        /// Save or a normal quit.
        /// </summary>
        static void Set(string key, object value) { Values[key] = value; Save(); }

        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }
        public static void Save() { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented)); }
    }

    /// Public fields only, as the engine's serializer writes them.
    public static class JsonUtility
    {
        class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // Only public instance fields that are neither readonly nor NonSerialized are
                // written; Unity also writes private fields marked SerializeField, which this stub
                // skips.
                return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly).Cast<MemberInfo>().ToList();
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            return JsonConvert.DeserializeObject<T>(json, settings);
        }
        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// No members at all, unlike Unity's SceneManager, which loads and queries scenes.
    /// </summary>
    public static class SceneManager { }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal MemoryStream buffer = new MemoryStream();
        public byte[] data { get { return buffer.ToArray(); } }
        public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
        internal virtual Stream Open() { return buffer; }
        internal virtual void Finish(bool ok) { }
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open() { return file = File.Create(path); }
        internal override void Finish(bool ok)
        {
            file?.Dispose();
            if (!ok && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// One HTTP request, run on a task; the operation is done when the answer is in.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        long total = -1;

        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public float downloadProgress { get { return total > 0 ? (float)downloadedBytes / total : 0f; } }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() }; }
        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                bool ok = false;
                try
                {
                    var msg = new HttpRequestMessage(new HttpMethod(method), url);
                    foreach (var h in headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    // A timeout of 0 gives up after ten minutes here, while Unity treats 0 as no
                    // timeout.
                    using (var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromMinutes(10)))
                    using (var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        total = resp.Content.Headers.ContentLength ?? -1;
                        var dh = downloadHandler ?? new DownloadHandlerBuffer();
                        var dst = dh.Open();
                        using (var src = await resp.Content.ReadAsStreamAsync(cts.Token))
                        {
                            var buf = new byte[65536]; int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0) { dst.Write(buf, 0, n); downloadedBytes += (ulong)n; }
                        }
                        if (resp.IsSuccessStatusCode) { result = Result.Success; ok = true; }
                        else { result = Result.ProtocolError; error = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase; }
                        dh.Finish(ok);
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e is OperationCanceledException ? "Request timeout" : e.InnerException?.Message ?? e.Message;
                    downloadHandler?.Finish(false);
                }
                op.progress = 1f;
                op.isDone = true;
            });
            return op;
        }

        public void Dispose() { }
    }
}
