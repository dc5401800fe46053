/*
 * Builds the prison-cell scene and plays its two cutscenes. CellBuild clears the shared pit and
 * hall lists, then rebuilds the room, the corridor, the lights and the actors under a new root
 * placed at pitOrigin. It stores the door pivot and the corridor lights in fields. CellEstablish
 * reads those fields: when cellMode is 1 it runs PrisonEstablish instead, and otherwise it moves
 * the camera, fades the corridor lights in, swings the door and walks Myrilla and the guards in
 * before handing control to the step script. If CellBuild has not run first, the null checks leave
 * the door and lights unanimated.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
	public partial class Game : MonoBehaviour {
		/// <summary>
		/// Corridor braziers and guard torches, all created at intensity 0; CellEstablish fades
		/// them in and uses each light's name to pick its peak.
		/// </summary>
		Light[] cellCorridorLights;
		Transform cellDoor;
		/// <summary>
		/// A value of 1 makes CellBuild hide Myrilla and the guards, and makes CellEstablish play
		/// the prison captions instead.
		/// </summary>
		int cellMode;
		/// <summary>
		/// Camera look point as an offset from pitOrigin, in the same frame as cineCamPos.
		/// </summary>
		Vector3 cineCamLook;
		/// <summary>
		/// Camera position as an offset from pitOrigin, as the direct placement
		/// cam.transform.position = pitOrigin + cineCamPos shows.
		/// </summary>
		Vector3 cineCamPos;

		// Myrilla's cell under Byzanople: barred door, guards with torches in
		// the corridor, a barred window of moonlight.

		void CellBuild() {
			// These lists and dictionaries are shared with other hall and pit scenes, so they are
			// emptied first to drop entries from an earlier build.
			pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear();
			pitFolkPos.Clear(); pitAssetFx.Clear(); hallCast.Clear(); hallModels.Clear();
			hallRoot = new GameObject("Cell under Byzanople");
			hallRoot.transform.position = pitOrigin;
			Transform root = hallRoot.transform;
			Material brick = HallMat(ProceduralArt.Bricks(new Color(0.36f, 0.34f, 0.31f), 14), Color.white, 2, 1.5f, 0.05f);
			Material bigBrick = HallMat(ProceduralArt.Bricks(new Color(0.3f, 0.28f, 0.26f), 6), Color.white, 1, 1, 0.05f);
			Material floorM = HallMat(HallFloorTex(), new Color(0.5f, 0.48f, 0.46f), 2, 2, 0.1f);
			Material wood = HallMat(null, new Color(0.24f, 0.15f, 0.08f), 1, 1, 0.2f);
			Material iron = HallMat(null, new Color(0.1f, 0.1f, 0.11f), 1, 1, 0.4f);
			Material gold = HallMat(null, new Color(0.55f, 0.46f, 0.22f), 1, 1, 0.05f);
			pitStoneMat = bigBrick;
			// Room: 4.4m square, 3m high, walled on all four sides.
			PitBox(root, new Vector3(0, -0.15f, 0), new Vector3(4.4f, 0.3f, 4.4f), floorM);
			PitBox(root, new Vector3(0, 3.15f, 0), new Vector3(4.4f, 0.3f, 4.4f), bigBrick);
			// The side walls are centred at ±2.2 and are 0.4 thick, so their inner faces sit at
			// ±2.0; their 4.8 length overlaps the corners.
			PitBox(root, new Vector3(-2.2f, 1.5f, 0), new Vector3(0.4f, 3, 4.8f), brick);
			PitBox(root, new Vector3(2.2f, 1.5f, 0), new Vector3(0.4f, 3, 4.8f), brick);
			PitBox(root, new Vector3(0, 1.5f, -2.2f), new Vector3(4.8f, 3, 0.4f), brick);
			// Front: piers and lintel around the door.
			PitBox(root, new Vector3(-1.55f, 1.5f, 2.2f), new Vector3(1.7f, 3, 0.4f), brick);
			PitBox(root, new Vector3(1.55f, 1.5f, 2.2f), new Vector3(1.7f, 3, 0.4f), brick);
			// The lintel spans heights 2.3 to 3.0, directly above the 2.3 m door.
			PitBox(root, new Vector3(0, 2.65f, 2.2f), new Vector3(1.4f, 0.7f, 0.4f), brick);
			// Door: barred panel and a small hatch at eye level, hinged at
			// its left so it can swing open into the corridor.
			GameObject door = new GameObject("Cell door");
			door.transform.SetParent(root, false);
			// The pivot sits at x -0.7, the left edge of the opening, and the panel is offset +0.7
			// inside it, so rotating the pivot swings the panel about that edge.
			door.transform.localPosition = new Vector3(-0.7f, 0, 2.15f);
			PitBox(door.transform, new Vector3(0.7f, 1.15f, 0), new Vector3(1.4f, 2.3f, 0.12f), wood);
			foreach (float y in new float[] {0.35f, 1.1f, 1.95f})
				PitBox(door.transform, new Vector3(0.7f, y, -0.07f), new Vector3(1.36f, 0.1f, 0.05f), iron);
			PitBox(door.transform, new Vector3(0.7f, 1.7f, -0.075f), new Vector3(0.34f, 0.24f, 0.04f),
				HallMat(null, Color.black, 1, 1, 0));
			// CellEstablish rotates this pivot to -105° about Y.
			cellDoor = door.transform;
			// Window, high on the left wall: iron bars over a blue opening,
			// moonlight falling through it.
			HallQuad(root, new Vector3(-1.99f, 2.2f, 0.5f), new Vector3(0, -90, 0), new Vector2(0.9f, 0.7f),
				 PitSprite(Texture2D.whiteTexture, new Color(0.2f, 0.3f, 0.6f, 1), 2500));
			// The bars land at z 0.2, 0.4, 0.6 and 0.8, across the 0.9 m opening centred at z 0.5.
			foreach (float x in new float[] {-0.3f, -0.1f, 0.1f, 0.3f})
				PitBox(root, new Vector3(-1.95f, 2.2f, 0.5f + x), new Vector3(0.05f, 0.75f, 0.04f), iron);
			HallQuad(root, new Vector3(-0.9f, 1.15f, 0.5f), new Vector3(0, 0, 38), new Vector2(1.1f, 3.2f),
				PitSprite(HallShaftTex(), new Color(0.65f, 0.78f, 1, 0.32f), 3050));
			Light moon = new GameObject("Moon").AddComponent<Light>();
			moon.transform.SetParent(root, false);
			moon.transform.localPosition = new Vector3(-1.5f, 2.3f, 0.5f);
			moon.type = LightType.Point; moon.range = 6; moon.intensity = 0.9f;
			moon.color = new Color(0.55f, 0.65f, 1);
			pitBraziers.Add(moon);
			// Bed: low berth by the back left wall.
			PitBox(root, new Vector3(-1.25f, 0.06f, -1.2f), new Vector3(1.3f, 0.12f, 0.9f), gold);
			PitBox(root, new Vector3(-0.9f, 0.14f, -1.4f), new Vector3(0.7f, 0.1f, 0.5f), gold);
			// Bench by the back right wall, and a water jug.
			PitBox(root, new Vector3(1.4f, 0.22f, -1.4f), new Vector3(1.4f, 0.12f, 0.5f), wood);
			// The bench legs go at x 0.8 and 2.0, under the ends of the 1.4 m seat.
			foreach (float ls in new float[] {-0.6f, 0.6f}) PitBox(root, new Vector3(1.4f + ls, 0.1f, -1.4f), new Vector3(0.1f, 0.2f, 0.4f), wood);
			{
				GameObject jug = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
				// The jug is a primitive, so its default collider is removed and only the mesh and
				// renderer remain.
				Destroy(jug.GetComponent<Collider>());
				jug.transform.SetParent(root, false);
				jug.transform.localPosition = new Vector3(1.55f, 0.17f, 1.3f);
				jug.transform.localScale = new Vector3(0.36f, 0.17f, 0.36f);
				jug.GetComponent<Renderer>().sharedMaterial = iron;
			}
			// Fetter bolts on the right wall at arm height.
			foreach (float ws in new float[] {-0.9f, -0.5f}) {
				PitBox(root, new Vector3(2, 2, ws), new Vector3(0.06f, 1, 0.04f), iron);
				PitBox(root, new Vector3(2, 1.45f, ws), new Vector3(0.1f, 0.12f, 0.12f), iron);
			}
			// Corridor beyond the door, closed off by a dark wall at its end.
			PitBox(root, new Vector3(0, -0.15f, 8.3f), new Vector3(2.8f, 0.3f, 12), floorM);
			PitBox(root, new Vector3(0, 3.15f, 8.3f), new Vector3(2.8f, 0.3f, 12), bigBrick);
			foreach (float s in new float[] {-1, 1})
				PitBox(root, new Vector3(s * 1.5f, 1.5f, 8.3f), new Vector3(0.3f, 3, 12), brick);
			PitBox(root, new Vector3(0, 1.5f, 14.4f), new Vector3(3.2f, 3, 0.3f),
				HallMat(null, new Color(0.01f, 0.01f, 0.01f), 1, 1, 0));
			var corridorLights = new List<Light>();
			// Wall braziers along the corridor, unlit until the guards come.
			foreach (float z in new float[] {6.5f, 10.5f})
				foreach (float s in new float[] {-1, 1}) {
					Vector3 bp = new Vector3(s * 1.3f, 2.3f, z);
					PitBox(root, bp, new Vector3(0.2f, 0.34f, 0.2f), iron);
					HallFlame(root, bp + Vector3.up * 0.25f, 0.9f);
					Light br = new GameObject("Passage torch").AddComponent<Light>();
					br.transform.SetParent(root, false);
					br.transform.localPosition = bp + new Vector3(-s * 0.6f, 0.5f, 0);
					// The light starts dark; the only place it is lit is the reveal step in
					// CellEstablish.
					br.type = LightType.Point; br.range = 6; br.intensity = 0;
					br.color = new Color(1, 0.62f, 0.3f);
					corridorLights.Add(br);
					pitBraziers.Add(br);
				}
			// This snapshot is taken again in the guard loop each time a torch is added.
			cellCorridorLights = corridorLights.ToArray();
			RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
			RenderSettings.ambientLight = new Color(0.07f, 0.07f, 0.09f);
			RenderSettings.fog = true;
			RenderSettings.fogMode = FogMode.Exponential;
			RenderSettings.fogDensity = 0.05f;
			RenderSettings.fogColor = new Color(0.02f, 0.02f, 0.03f);
			cam.backgroundColor = Color.black;
			// Myrilla, out in the corridor.
			HallActor(root, "Myrilla", "Assassin_4", new Vector3(0, 0, 3.6f), 180, 1.8f);
			// Four guards in the corridor, two a side, each with a torch.
			Vector3[] gp = {
				new Vector3(-0.6f, 0, 4.6f), new Vector3(0.6f, 0, 4.6f),
				new Vector3(-0.6f, 0, 5.9f), new Vector3(0.6f, 0, 5.9f) };
			string[] gk = { "WK_Spearman_A_blue", "WK_Spearman_B_blue",
				"WK_Heavy_Infantry_A_blue", "WK_Heavy_Infantry_A_blue" };
			for (int gi = 0; gi < 4; gi++) {
				GameObject g = HallActor(root, "CG" + gi, gk[gi], gp[gi], 180, 1.9f);
				// When a guard model fails to load, its torch and light are skipped, so
				// cellCorridorLights can hold as few as the four braziers.
				if (g == null) continue;
				// The torch is pushed outward on the guard's side: even indices stand at x -0.6
				// and go to -1.1, odd indices go from 0.6 to 1.1; guard 0's torch sits at (-1.1,
				// 1.55, 4.6).
				Vector3 tp = gp[gi] + new Vector3(gi % 2 == 0 ? -0.5f : 0.5f, 1.55f, 0);
				HallFlame(root, tp, 0.8f);
				Light tl = new GameObject("Guard torch").AddComponent<Light>();
				tl.transform.SetParent(root, false);
				tl.transform.localPosition = tp + new Vector3(0, 0.4f, -0.3f);
				tl.type = LightType.Point; tl.range = 5; tl.intensity = 0;
				tl.color = new Color(1, 0.6f, 0.3f);
				// Guard torches light up together with the corridor's.
				pitBraziers.Add(tl);
				corridorLights.Add(tl);
				// The array is rebuilt after each addition so that it includes this torch.
				cellCorridorLights = corridorLights.ToArray();
			}
			hallSpeakers.Clear();
			// HallActor may not have registered "Myrilla" if her model failed to load.
			GameObject mya; hallCast.TryGetValue("Myrilla", out mya);
			if (mya != null) {
				// Myrilla is placed at her in-cell spot (z 0.9) while HallPortrait runs, then
				// returned to z 3.6, where the cutscene starts her walk.
				mya.transform.localPosition = new Vector3(0, 0, 0.9f);
				HallPortrait("Myrilla", "Princess Myrilla", 1.62f);
				mya.transform.localPosition = new Vector3(0, 0, 3.6f);
			}
			// Mode 1 deactivates these actors but leaves them registered in hallCast.
			if (cellMode == 1) {
				// The prison is another place.
				foreach (string prisonGone in new string[] { "Myrilla", "CG0", "CG1", "CG2", "CG3" }) {
					GameObject g;
					if (hallCast.TryGetValue(prisonGone, out g) && g != null) g.SetActive(false);
				}
			}
		}

		// Cell mode 1: Buck Ironhead's dungeons, as a captioned interlude.

		IEnumerator PrisonEstablish() {
			arenaSkip = false;
			cineRotInit = false; cineRoll = 0; cineShake = 0;
			cineHovering = false; cineLookOverride = false; cineBody = null;
			cineFov = 64; arenaBars = 0; cineEnding = false;
			cineCamPos = new Vector3(0.4f, 0.75f, -1.3f); cineCamLook = new Vector3(0.2f, 0.7f, 1.6f);
			cam.transform.position = pitOrigin + cineCamPos;
			cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
			cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 64;
			targetPos = pitOrigin + cineCamPos;
			// The fade value starts at 1, is eased down to 0.3 and then 0.12, and is raised back
			// to 1 before the scene ends.
			cineDark = 1;
			cineTextColor = new Color(0.92f, 0.88f, 0.8f);
			cineName = "";
			string[] lines = {
				"The heroes are marched in chains through the burning streets of Byzanople.",
				"Behind them, the banners of Kingshome rise over the walls.",
				"Buck Ironhead's dungeons." };
			foreach (string ln in lines) {
				cineText = ln; cineStart = Time.unscaledTime;
				// Each caption holds for 3.2 s of unscaled time, or until CineSkipKey reports a
				// skip, which breaks out of the current caption only.
				for (float w = 0; w < 3.2f && !CineSkipKey(); w += Time.unscaledDeltaTime) {
					// Repeat(w·2.2, 1) drops below one frame's step only on the frame where it
					// wraps, so this fires about 2.2 times a second; at 60 fps the step is about
					// 0.037.
					if (Mathf.Repeat(w * 2.2f, 1) < Time.unscaledDeltaTime * 2.2f)
						Sfx.Play("armorhit", 0.18f, 0.35f + 0.05f * Random.value);
					yield return null;
				}
			}
			cineText = null;
			Sfx.Play("armorhit", 0.9f, 0.3f); Sfx.Play("whoosh", 0.8f, 0.35f);
			yield return CineFor(1.6f, t => {
				cineDark = Mathf.Lerp(1, 0.3f, Ease(t));
				cineCamPos = new Vector3(0.4f, 0.75f, -1.3f);
				cineCamLook = new Vector3(0.2f, 0.9f, 1.6f);
			});
			cineText = "Days pass in the dark...";
			cineStart = Time.unscaledTime;
			yield return CineFor(3.2f, t => {
				cineDark = Mathf.Lerp(0.3f, 0.12f, t);
				cineCamPos = new Vector3(0.4f, Mathf.Lerp(0.75f, 1.35f, Ease(t)), -1.3f);
				cineCamLook = new Vector3(0, 1.2f, 1.6f);
			});
			cineText = null;
			yield return CineFor(1.3f, t => { cineDark = Mathf.Lerp(0.12f, 1, t); });
			cineText = null;
			// The fade is cleared and hallCine is switched off before LeaveArena.
			cineEnding = true; cineDark = 0; hallCine = false;
			LeaveArena();
		}
		IEnumerator CellEstablish() {
			if (cellMode == 1) { yield return PrisonEstablish(); yield break; }
			arenaSkip = false;
			cineRotInit = false; cineRoll = 0; cineShake = 0;
			cineHovering = false; cineLookOverride = false; cineBody = null;
			cineFov = 64; arenaBars = 0; cineEnding = false;
			hallHoldPos = new Vector3(0.1f, 1.55f, -1.2f);
			hallHoldLook = new Vector3(0, 1.4f, 1.1f);
			cineCamPos = new Vector3(0.4f, 0.75f, -1.3f);
			cineCamLook = new Vector3(0.2f, 0.5f, 1.6f);
			cam.transform.position = pitOrigin + cineCamPos;
			cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
			cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 64;
			targetPos = pitOrigin + cineCamPos;
			// This can be null if Myrilla's model failed to load; every later use checks for that.
			GameObject my; hallCast.TryGetValue("Myrilla", out my);
			cineName = "";
			cineText = "Hours pass in the dark...";
			cineStart = Time.unscaledTime;
			cineJitter = 0;
			cineTextColor = new Color(0.9f, 0.88f, 0.82f);
			yield return CineFor(3.6f, t => {
				float e = Ease(t);
				// A slow sine sway of a few centimetres gives a handheld feel while the caption
				// shows.
				cineCamPos = new Vector3(0.4f + Mathf.Sin(Time.unscaledTime * 0.5f) * 0.04f,
					0.75f + Mathf.Sin(Time.unscaledTime * 0.7f) * 0.02f, -1.3f);
				cineCamLook = Vector3.Lerp(new Vector3(0.2f, 0.5f, 1.6f), new Vector3(-0.6f, 1.6f, 0.5f), e * 0.4f);
			});
			cineText = null;
			// The guards come down the corridor and the torches light up.
			if (!arenaSkip) yield return CineFor(4.2f, t => {
				cineCamPos = new Vector3(0.4f, Mathf.Lerp(0.75f, 1.2f, Ease(t)), -1.3f);
				cineCamLook = Vector3.Lerp(new Vector3(-0.2f, 1.1f, 0.9f), new Vector3(0, 1.4f, 2.2f), Ease(t));
				// Zero until t = 0.15, reaching 1 at about t = 0.86; squaring it gives a slow
				// start, so t = 0.5 gives 0.49, squared to 0.24.
				float reveal = Mathf.Clamp01((t - 0.15f) * 1.4f);
				if (cellCorridorLights != null)
					foreach (Light bl in cellCorridorLights)
						if (bl != null) bl.intensity = (bl.name.StartsWith("Guard") ? 1.1f : 1.4f) * reveal * reveal
							* (0.8f + 0.2f * Mathf.PerlinNoise(Time.unscaledTime * 5f, 2f));
				// Footsteps, louder as they approach.
				if (Mathf.Repeat(t * 7f, 1) < Time.unscaledDeltaTime * 7f) Sfx.Play("armorhit", 0.08f + 0.18f * t, 0.45f);
			});
			if (!arenaSkip) { Sfx.Play("armorhit", 0.5f, 0.35f);
			yield return new WaitForSecondsRealtime(0.7f); Sfx.Play("whoosh", 0.8f, 0.4f); }
			yield return CineFor(1.6f, t => {
				float e = Ease(t);
				if (cellDoor != null) cellDoor.localRotation = Quaternion.Euler(0, -105 * e, 0);
				cineCamPos = new Vector3(0.3f, Mathf.Lerp(1.2f, 1.5f, e), -1.3f);
				cineCamLook = new Vector3(0, 1.5f, 2.6f);
			});
			// The final angle is set explicitly so the door ends fully open whatever the last t
			// was.
			if (cellDoor != null) cellDoor.localRotation = Quaternion.Euler(0, -105, 0);
			// Myrilla is brought into the cell while the guards close in on
			// the door behind her.
			List<Transform> guards = new List<Transform>();
			// Only guards that loaded are gathered, so list indices can differ from the CG
			// numbers.
			for (int gi = 0; gi < 4; gi++) {
				GameObject g;
				if (hallCast.TryGetValue("CG" + gi, out g) && g != null) guards.Add(g.transform);
			}
			yield return CineFor(2.4f, t => {
				float e = Ease(t);
				if (my != null) my.transform.localPosition = new Vector3(0,
					Mathf.Abs(Mathf.Sin(t * 14)) * 0.03f * (1 - t), Mathf.Lerp(3.6f, 0.9f, e));
				for (int gi = 0; gi < guards.Count; gi++) {
					Vector3 from = guards[gi].localPosition;
					// The first two list entries move from z 4.6 to 2.7 and the rest from 5.9 to
					// 4.0; x is kept and y is pinned to 0.
					guards[gi].localPosition = new Vector3(from.x, 0,
						Mathf.Lerp(gi < 2 ? 4.6f : 5.9f, gi < 2 ? 2.7f : 4f, e));
				}
				cineCamPos = Vector3.Lerp(new Vector3(0.3f, 1.5f, -1.3f), hallHoldPos, e);
				cineCamLook = Vector3.Lerp(new Vector3(0, 1.5f, 2.6f), new Vector3(0, 1.5f, 0.9f), e);
			});
			// Her final spot is set explicitly, matching the end of the lerp.
			if (my != null) my.transform.localPosition = new Vector3(0, 0, 0.9f);
			cineEnding = true; arenaSkip = false;
			targetPos = pitOrigin + new Vector3(0, 1.55f, -1.2f);
			hallCine = false;
			// Hold the view on the cell from here.
			hallHoldPos = new Vector3(0.1f, 1.75f, -1.75f);
			hallHoldLook = new Vector3(0, 0.45f, 1.0f);
			// HallHoldLoop runs as its own coroutine from here on.
			hallHold = true; StartCoroutine(HallHoldLoop());
			yield return new WaitForSecondsRealtime(0.5f);
			// Hand over to the map's step script for the escort.
			vm.R[187] = 1;
			cellEscort = true;
			RunStepScript(gx, gy, dir);
		}
	}
}
