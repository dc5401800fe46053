/*
 * Builds and directs a scripted scene on a ridge above an army camp, as part of the partial Game
 * class. RidgeBuild clears the shared scene collections, then fills hallRoot at pitOrigin with
 * terrain, props, lights, smoke emitters and named actors, registering them in hallCast,
 * hallModels, ridgeDuels and pitBraziers. RidgeEstablish flies the camera in through CineFor
 * phases and then hands control to HallHoldLoop, and RidgeWalkIn marches the actors in over the
 * ridge ground. While the script runs, RidgeDirector maps phrases in the dialogue text to beat
 * numbers, and RidgeBeat moves the held camera and starts that beat's coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
	public partial class Game : MonoBehaviour {
		/// <summary>
		/// Number of stair steps, each 1.2 deep starting at z 7, so the stair runs from z 7 to
		/// 28.6. The side posts use every third step, which gives 6 posts per side.
		/// </summary>
		const int StairSteps = 18;
		/// <summary>
		/// Last beat fired by RidgeDirector. 0 means none has fired yet, and RidgeBuild resets it.
		/// </summary>
		int ridgeBeat;

		private void RidgeBuild() {
			// The shared lists and maps are emptied first so that entries from an earlier build do
			// not carry into this scene.
			pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
			pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
			hallCast.Clear(); hallModels.Clear(); ridgeDuels.Clear();
			hallRoot = new GameObject("Ridge above the Kingshomer camp");
			hallRoot.transform.position = pitOrigin;
			Transform root = hallRoot.transform;
			Material stone = HallMat(ProceduralArt.Bricks(new Color(0.34f, 0.31f, 0.28f), 17), Color.white, 2f, 2f);
			Material walls = HallMat(null, new Color(0.14f, 0.12f, 0.11f));
			Material hide = HallMat(ProceduralArt.Foliage(new Color(0.33f, 0.27f, 0.16f), 21, true), Color.white, 1f, 1f, 0.04f);
			Material floor = HallMat(HallFloorTex(), new Color(0.6f, 0.56f, 0.5f), 4f, 3f, 0.1f);
			pitStoneMat = stone;
			PitBox(root, new Vector3(0f, -0.3f, -3.5f), new Vector3(30f, 0.6f, 23f), floor); // ledge
			foreach (float s in new float[] { -1f, 1f }) {
				PitBox(root, new Vector3(s * 22f, 4f, -2f), new Vector3(16f, 10f, 18f), stone); // outcrop
				PitBox(root, new Vector3(s * 15.5f, 2.5f, -9f), new Vector3(2.5f, 6f, 6f), stone); // buttress
				GameObject spire = PitObj("Rock spire", root,
					PitCone(5f, 1.2f, -4f, 14f, 9, true, false, 3f), stone);
				spire.transform.localPosition = new Vector3(s * 30f, 0f, 6f);
			}
			PitBox(root, new Vector3(0f, 5.5f, -9f), new Vector3(30f, 3f, 8f), stone); // overhang lip
			PitBox(root, new Vector3(0f, 2f, -14.5f), new Vector3(30f, 8f, 1f), walls); // dark back wall
			foreach (float s in new float[] { -1f, 1f }) { // rim posts
				PitBox(root, new Vector3(s * 12.5f, 0.35f, 7.4f), new Vector3(5f, 0.7f, 0.8f), stone);
			}
			// The ridge surface: a heightfield running out north over the plain.
			List<Vector3> rv = new List<Vector3>();
			List<Vector2> ru = new List<Vector2>();
			List<int> ri = new List<int>();
			// Heightfield grid of 37 rows by 55 columns, giving 2035 vertices. x spans -160 to 160
			// in steps of 320/54, and z spans 7 to 187 in steps of 5. UVs are position divided by
			// 9, so the texture repeats every 9 units.
			for (int a = 0; a <= 36; a++) {
				for (int b = 0; b <= 54; b++) {
					float px = -160f + b * (320f / 54f);
					float pz = 7f + a * 5f;
					rv.Add(new Vector3(px, RidgeH(px, pz), pz));
					ru.Add(new Vector2(px / 9f, pz / 9f));
				}
			}
			for (int a = 0; a < 36; a++) {
				for (int b = 0; b < 54; b++) {
					// Row stride is 55, so i2 is the vertex one row further in z. Each cell
					// becomes two triangles, for 36 × 54 × 2 = 3888 in all.
					int i0 = a * 55 + b, i1 = i0 + 1, i2 = i0 + 55, i3 = i2 + 1;
					ri.AddRange(new int[] { i0, i2, i1, i1, i2, i3 });
				}
			}
			PitObj("Hill", root, PitMesh(rv, ru, ri), hide);
			// The stair: a solid wedge of stone per step.
			for (int i = 0; i < StairSteps; i++) {
				// Step i is centred at z = 7.6 + 1.2i, so step 0 is at 7.6 and step 17 at 28.0.
				// The box height is top + 12 and its centre is (top − 12)/2, so it spans y −12 up
				// to top. For example, top −1 gives centre −6.5 and height 11.
				float z = 7f + 1.2f * i + 0.6f;
				float top = RidgeStairTop(z);
				PitBox(root, new Vector3(0f, (top - 12f) * 0.5f, z),
					new Vector3(6.8f, top + 12f, 1.2f), i % 2 == 0 ? floor : walls);
			}
			// The landing, then the posts and flames along both sides of the stair.
			float landTop = -3.6f;
			// Uses the same bottom-at-−12 trick as the stair. Centred at z 34.6 with a depth of
			// about 12, the landing starts near z 28.6, where the last step ends.
			PitBox(root, new Vector3(0f, (landTop - 12f) * 0.5f, 34.6f),
				new Vector3(7.8f, landTop + 12f, 11.999998f), floor);
			foreach (float s in new float[] { -1f, 1f }) {
				for (int i = 0; i < StairSteps; i += 3) {
					float z = 7f + 1.2f * i + 0.6f;
					// Posts sit on steps 0, 3, 6, 9, 12 and 15, 3.7 out from the centreline. The
					// post top is 1.3 above the step, and the flame sits 0.1 above that.
					Vector3 sw = new Vector3(s * 3.7f, RidgeStairTop(z) + 0.7f, z);
					float gtop = sw.y + 0.6f;
					PitBox(root, new Vector3(sw.x, (gtop - 12f) * 0.5f, sw.z),
						new Vector3(0.26f, gtop + 12f, 0.26f), walls);
					HallFlame(root, sw + Vector3.up * 0.7f, 1.3f);
				}
			}
			// Far hills fanned out behind, both sides.
			for (int i = 0; i < 14; i++) {
				// Spreads the angle from −π/2 to π/2 over 14 hills on an ellipse of x radius 230
				// and z radius 200 centred at z 60. i = 0 lands at x −230, z 60. Height cycles 22,
				// 30, 38 with i % 3, and i % 2 picks one of the two colours as Lerp t 0 or 1.
				float a = i / 13f * 3.1415927f - 1.5707964f;
				Vector3 far = new Vector3(Mathf.Sin(a) * 230f, -14f, 60f + Mathf.Cos(a) * 200f);
				GameObject hill = PitObj("Far hill", root, PitCone(70f, 6f, 0f,
					22f + (i % 3) * 8f, 10, true, false, 3f),
					HallMat(null, Color.Lerp(new Color(0.18f, 0.2f, 0.2f), new Color(0.24f, 0.2f, 0.2f), i % 2), 1f, 1f, 0f));
				hill.transform.localPosition = far;
			}
			// The camp: tents out on the plain and cookfires among them.
			System.Random rng = new System.Random(77);
			Material[] tents = new[] {
				HallMat(null, new Color(0.62f, 0.14f, 0.1f)),
				HallMat(null, new Color(0.62f, 0.54f, 0.36f)),
				HallMat(null, new Color(0.17f, 0.16f, 0.18f))
			};
			// 5 rows of 15 tents, 75 in all. Columns are 9 apart, rows run from z 82 to 130, and
			// each position is jittered by ±1.5.
			for (int ring = 0; ring < 5; ring++) {
				for (int k = -7; k <= 7; k++) {
					float x = k * 9f + ((float)rng.NextDouble() - 0.5f) * 3f, z = 82f + ring * 12f + ((float)rng.NextDouble() - 0.5f) * 3f;
					GameObject tent = PitObj("Tent", root, PitCone(2.6f, 0.05f, 0f, 3.2f + (float)rng.NextDouble() * 0.8f, 8, false, false, 1f), tents[rng.Next(3)]);
					tent.transform.localPosition = new Vector3(x, RidgeH(x, z), z);
					tent.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 45f, 0f);
				}
			}
			int litL = 0;
			// The camp has 18 cookfires.
			for (int i = 0; i < 18; i++) {
				// Cookfires fall within x ±65 and z 52 to 122.
				float x = ((float)rng.NextDouble() - 0.5f) * 130f, z = 52f + (float)rng.NextDouble() * 70f;
				Vector3 fp = new Vector3(x, RidgeH(x, z) + 0.1f, z);
				HallFlame(root, fp, 4.5f);
				// Only the first 7 fires get a point light. They go into pitBraziers along with
				// the burning and rim-torch lights below.
				if (litL++ < 7) { // a few real lights among them
					Light l = new GameObject("Cookfire light").AddComponent<Light>();
					l.transform.SetParent(root, false); l.transform.localPosition = fp + Vector3.up * 3f;
					l.type = LightType.Point; l.range = 26f; l.intensity = 2.6f; l.color = new Color(1f, 0.5f, 0.2f);
					pitBraziers.Add(l);
				}
			}
			// Palisade of 41 posts, every 4 units from x −80 to 80, each set on the ground height
			// at z 58.
			for (int x = -80; x <= 80; x += 4) {
				PitBox(root, new Vector3(x, RidgeH(x, 58f) + 1.2f, 58f), new Vector3(0.5f, 2.6f + (float)rng.NextDouble() * 0.6f, 0.5f), HallMat(null, new Color(0.3f, 0.2f, 0.1f), 1f, 1f, 0f));
			}
			// Four wooden frames at x −54, −18, 18 and 54 on z 70. Each has four 14-high corner
			// posts and platforms at heights 4, 9 and 13.5 above the local ground.
			for (int i = 0; i < 4; i++) {
				float x = -54f + i * 36f, z = 70f, gy = RidgeH(x, z);
				foreach (float s in new[] { -2f, 2f }) foreach (float s2 in new[] { -2f, 2f })
						PitBox(root, new Vector3(x + s, gy + 7f, z + s2), new Vector3(0.6f, 14f, 0.6f), HallMat(null, new Color(0.25f, 0.16f, 0.09f), 1f, 1f, 0f));
				foreach (float r in new[] { 4f, 9f, 13.5f }) PitBox(root, new Vector3(x, gy + r, z), new Vector3(5f, 0.5f, 5f), HallMat(null, new Color(0.3f, 0.2f, 0.1f), 1f, 1f, 0f));
			}
			// Standard-shader material switched by hand to cutout. _Mode alone does not
			// reconfigure the shader, so the RenderType tag, the alpha-test keyword, the 0.4
			// cutoff and the alpha-test render queue 2450 are set as well.
			Material banner = new Material(Shader.Find("Standard")) {
				mainTexture = HallBannerTex(new Color(0.6f, 0.07f, 0.07f), new Color(0.92f, 0.75f, 0.3f))
			};
			banner.SetFloat("_Glossiness", 0.05f); banner.SetFloat("_Mode", 1f);
			banner.SetOverrideTag("RenderType", "TransparentCutout"); banner.EnableKeyword("_ALPHATEST_ON");
			banner.SetFloat("_Cutoff", 0.4f); banner.renderQueue = 2450;
			for (int i = 0; i < 12; i++) { // a row of war banners
				// 12 banners from x −66 to 66, 12 apart, alternating between z 56 and 62.
				float x = -66f + i * 12f, z = 56f + (i % 2) * 6f, gy = RidgeH(x, z);
				PitBox(root, new Vector3(x, gy + 6f, z), new Vector3(0.25f, 12f, 0.25f), HallMat(null, new Color(0.2f, 0.14f, 0.08f), 1f, 1f, 0f));
				HallQuad(root, new Vector3(x + 1.2f, gy + 9.5f, z - 0.1f), Vector3.zero, new Vector2(2.4f, 4.8f), banner);
			}
			// The massed ranks, packed into one mesh per group, with spears above them.
			GameObject prim = GameObject.CreatePrimitive(PrimitiveType.Cube);
			// The primitive exists only to borrow Unity's built-in cube mesh; the GameObject
			// itself is discarded.
			Mesh cube = prim.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.Destroy(prim);
			List<CombineInstance> redR = new List<CombineInstance>(), whiteR = new List<CombineInstance>(), spears = new List<CombineInstance>();
			// 16 blocks in 2 rows of 8, spaced 28 in x and 34 in z, with each block 9 ranks by 12
			// files, or 108 figures. Blocks where line % 3 == 0 (0, 3, 6, 9, 12, 15) go dark,
			// leaving 10 red. Even blocks put a spear on every other file, 432 spears in all.
			for (int line = 0; line < 16; line++) {
				float cx = -105f + (line % 8) * 28f + ((float)rng.NextDouble() - 0.5f) * 6f;
				float cz = 62f + (line / 8) * 34f + ((float)rng.NextDouble() - 0.5f) * 8f;
				List<CombineInstance> bucket = (line % 3 == 0) ? whiteR : redR;
				bool withSpears = line % 2 == 0;
				for (int r = 0; r < 9; r++) {
					for (int c = 0; c < 12; c++) {
						float x = cx + c * 1.5f, z = cz + r * 1.7f;
						float gy = RidgeH(x, z);
						bucket.Add(new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(new Vector3(x, gy + 0.9f, z), Quaternion.identity, new Vector3(0.55f, 1.8f, 0.45f)) });
						if (withSpears && c % 2 == 0) spears.Add(new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(new Vector3(x + 0.3f, gy + 2.6f, z), Quaternion.identity, new Vector3(0.06f, 3.6f, 0.06f)) });
					}
				}
			}
			Material mRed = HallMat(null, new Color(0.5f, 0.1f, 0.09f), 1f, 1f, 0f), mDark = HallMat(null, new Color(0.14f, 0.12f, 0.13f), 1f, 1f, 0f), mSp = HallMat(null, new Color(0.22f, 0.18f, 0.14f), 1f, 1f, 0f);
			// Merges the instances into one mesh with one material under a new child object. An
			// empty list creates nothing.
			void CombineInto(Transform parent, List<CombineInstance> parts, Material m, string name) {
				if (parts.Count == 0) return;
				// 32-bit indices let the merged mesh go past 65,535 vertices. CombineMeshes merges
				// into a single submesh and applies each instance's matrix.
				Mesh mh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
				mh.CombineMeshes(parts.ToArray(), true, true);
				GameObject go = new GameObject(name); go.transform.SetParent(parent, false);
				go.AddComponent<MeshFilter>().sharedMesh = mh; go.AddComponent<MeshRenderer>().sharedMaterial = m;
			}
			CombineInto(root, redR, mRed, "Red ranks"); CombineInto(root, whiteR, mDark, "Dark ranks"); CombineInto(root, spears, mSp, "Spears");
			// The castle walls and towers off to the west.
			Material castle = HallMat(ProceduralArt.Bricks(new Color(0.56f, 0.52f, 0.46f), 29), Color.white, 14f, 3f);
			// Ground is sampled once here, so every castle wall and tower shares one base height.
			float hy = RidgeH(-120f, 110f);
			PitBox(root, new Vector3(-125f, hy + 7f, 118f), new Vector3(3.5f, 14f, 90f), castle);
			PitBox(root, new Vector3(-100f, hy + 7f, 162f), new Vector3(52f, 14f, 3.5f), castle);
			for (int i = 0; i < 6; i++) { // towers with flags
				// Tower i stands at z 89 + 18i, that is 89 to 179, offset 9 from its wall-top
				// block.
				float x = -125f, z = 80f + i * 18f;
				PitBox(root, new Vector3(x, hy + 15f, z), new Vector3(5f, 3f, 5f), castle); // wall top
				GameObject tower = PitObj("Tower", root, PitCone(5.2f, 4.6f, 0f, 20f, 14,
					true, false, 4f), castle);
				tower.transform.localPosition = new Vector3(x, hy, z + 9f);
				PitBox(root, new Vector3(x - 0.5f, hy + 11f, z + 9f), new Vector3(0.2f, 3f, 2f),
					PitSprite(Texture2D.whiteTexture, new Color(0.9f, 0.7f, 0.2f, 1f), 2500));
				HallQuad(root, new Vector3(x + 2.5f, hy + 13f, z + 9f), new Vector3(0f, 90f, 0f),
					new Vector2(2.2f, 4.4f), HallMat(null, new Color(0.15f, 0.25f, 0.7f), 1f, 1f, 0f));
			}
			// Smoke and fires in front of the castle.
			for (int i = 0; i < 5; i++) {
				// Smoke columns sit in front of the west wall at x −118 to −94 and z 66 to 146,
				// each with a flame and a point light.
				Vector3 sp = new Vector3(-118f + (float)rng.NextDouble() * 24f, hy, 66f + i * 20f);
				PitEmitter(root, sp + Vector3.up * 4f, 4f, 14f, new Vector2(9f, 18f), new Vector2(9f, 14f), 3.2f,
					PitGrad(new Color(0.3f, 0.26f, 0.24f), new Color(0.2f, 0.18f, 0.17f), new Color(0.1f, 0.1f, 0.1f), 0.55f), -0.02f, true);
				HallFlame(root, sp, 7f);
				Light l = new GameObject("Burning light").AddComponent<Light>();
				l.transform.SetParent(root, false); l.transform.localPosition = sp + Vector3.up * 6f;
				l.type = LightType.Point; l.range = 36f; l.intensity = 2.6f; l.color = new Color(1f, 0.42f, 0.14f);
				pitBraziers.Add(l);
			}
			// Smoke over the field.
			for (int i = 0; i < 6; i++) {
				// Field smoke from x −50 to 60, with z cycling 70, 84, 98.
				Vector3 sp = new Vector3(-50f + i * 22f, -11f, 70f + (i % 3) * 14f);
				PitEmitter(root, sp, 5f, 10f, new Vector2(10f, 22f), new Vector2(10f, 16f), 3f,
					PitGrad(new Color(0.34f, 0.3f, 0.28f), new Color(0.22f, 0.2f, 0.19f), new Color(0.1f, 0.1f, 0.1f), 0.4f), -0.02f, true);
			}
			// The rim torches.
			foreach (float s in new float[] { -1f, 1f }) {
				// Rim torches at x ±9. Each post runs from −12 up to 2.45.
				Vector3 pos = new Vector3(s * 9f, 2.3f, 6.7f);
				float ptop = pos.y + 0.15f;
				PitBox(root, new Vector3(pos.x, (ptop - 12f) * 0.5f, pos.z), new Vector3(0.28f, ptop + 12f, 0.28f), walls);
				HallFlame(root, pos + Vector3.up * 0.3f, 1.6f);
				Light l = new GameObject("Rim torch").AddComponent<Light>();
				l.transform.SetParent(root, false); l.transform.localPosition = pos + Vector3.up * 1.2f;
				l.type = LightType.Point; l.range = 16f; l.intensity = 1.6f; l.color = new Color(1f, 0.6f, 0.3f);
				pitBraziers.Add(l);
			}
			PitSky(false);
			RenderSettings.fogMode = FogMode.Exponential; RenderSettings.fogDensity = 0.0042f;
			RenderSettings.fogColor = new Color(0.34f, 0.24f, 0.2f);
			// The background colour below matches the fog colour, so distant geometry fades into
			// it.
			RenderSettings.ambientLight = new Color(0.34f, 0.28f, 0.27f);

			// The cast: Jordan, his escort, the red line, the engines and the duels.
			HallActor(root, "Jordan", "WK_Heavy_Infantry_B_purple", new Vector3(2.8f, 0f, 0.6f), 5f, 2.15f);
			// 12 allies in mirrored pairs. Even i goes left, and each pair (i/2) steps 1.9 farther
			// out and 0.35 farther back. For example, i = 5 gives x 9.3, z 0.3. The facing side ×
			// −12 turns each figure inward.
			string[] escortA = { "WK_Heavy_Infantry_A_blue", "WK_Spearman_A_blue", "WK_Light_Infantry_A_blue", "WK_Spearman_B_blue", "WK_Heavy_Infantry_A_blue", "WK_Archer_A_blue" };
			for (int i = 0; i < 12; i++) {
				float side = i % 2 == 0 ? -1f : 1f, depth = 1f - (i / 2) * 0.35f;
				HallActor(root, "Ally" + i, escortA[i % escortA.Length], new Vector3(side * (5.5f + (i / 2) * 1.9f), 0f, depth), side * -12f, 1.95f);
			}
			string[] redG = { "WK_Light_Infantry_A_red", "WK_Spearman_A_red", "WK_Heavy_Infantry_A_red", "WK_Spearman_B_red", "WK_Light_Infantry_B_red", "WK_Archer_B_red" };
			int rc = 0;
			for (int rank = 0; rank < 3; rank++) {
				for (int k = -4; k <= 4; k++) {
					// A random one slot in four is left empty, so the number of Rank actors
					// depends on the seed. rc numbers the actors consecutively regardless of the
					// gaps.
					if (rng.Next(4) == 0) continue;
					float x = k * 3.2f + ((float)rng.NextDouble() - 0.5f) * 1.2f, z = 56f + rank * 4.2f;
					HallActor(root, "Rank" + rc++, redG[rng.Next(redG.Length)], new Vector3(x, RidgeH(x, z), z), 180f + (float)(rng.NextDouble() - 0.5) * 12f, 1.9f);
				}
			}
			for (int i = 0; i < 5; i++) {
				HallActor(root, "Engine" + i, "WK_Catapult_red", new Vector3(-34f + i * 17f, RidgeH(-34f + i * 17f, 66f), 66f), 180f, 3.2f);
			}
			for (int i = 0; i < 7; i++) {
				// Duellists are spread along x from about −16 to 16, with z cycling 14, 19, 24.
				// Each B stands 1.3 to the right of its A and faces the opposite way (70 versus
				// −110).
				float x = -16f + i * 5.4f + ((float)rng.NextDouble() - 0.5f) * 2f, z = 14f + (i % 3) * 5f;
				HallActor(root, "DuelA" + i, i % 2 == 0 ? "WK_Heavy_Infantry_A_blue" : "WK_Spearman_A_blue", new Vector3(x, RidgeH(x, z), z), 70f, 1.9f);
				HallActor(root, "DuelB" + i, i % 2 == 0 ? "WK_Light_Infantry_B_red" : "WK_Heavy_Infantry_A_red", new Vector3(x + 1.3f, RidgeH(x + 1.3f, z), z), -110f, 1.9f);
				hallModels.TryGetValue("DuelA" + i, out FoeModel ma);
				hallModels.TryGetValue("DuelB" + i, out FoeModel mb);
				// A pair is recorded only when both models were found in hallModels.
				if (ma != null && mb != null) ridgeDuels.Add((ma, mb));
			}
			// Resets the beat here so a fresh build can fire beat 1 again.
			ridgeBeat = 0;
			HallActor(root, "Buck", "WK_Heavy_Infantry_B_black", new Vector3(0f, 0f, 6.2f), 180f, 2.75f);
			string[] cornerA = { "WK_Heavy_Infantry_A_red", "WK_Spearman_A_red", "WK_Heavy_Infantry_A_red", "WK_Spearman_B_red", "WK_Light_Infantry_A_red", "WK_Spearman_A_red" };
			Vector3[] spots = { new Vector3(-3.4f, 0f, 5.2f), new Vector3(-1.9f, 0f, 7f), new Vector3(1.9f, 0f, 7f), new Vector3(3.2f, 0f, 5.2f), new Vector3(-5.2f, 0f, 3.6f), new Vector3(5.2f, 0f, 3.6f) };
			for (int i = 0; i < cornerA.Length; i++) {
				HallActor(root, "Esc" + i, cornerA[i], spots[i], 180f + (i % 2 == 0 ? 14f : -14f), 1.95f);
			}
			hallSpeakers.Clear();
			HallPortrait("Jordan", "Prince Jordan", 1.85f);
			HallPortrait("Buck", "Buck Ironhead", 2.4f);
			// Buck and the six corner escorts are built up front but hidden. RidgeShow can turn
			// them on by name, and the null check covers entries whose object is gone.
			foreach (string h in new[] { "Buck", "Esc0", "Esc1", "Esc2", "Esc3", "Esc4", "Esc5" }) {
				if (hallCast.TryGetValue(h, out GameObject g))
					if (g != null) g.SetActive(false); // the escorts come later
			}
			cam.backgroundColor = new Color(0.34f, 0.24f, 0.2f);
		}

		/// <summary>
		/// Opening flight. It resets the cine state, places the camera relative to pitOrigin, then
		/// runs three CineFor phases: a push-in, a pan across the plain, and a settle on
		/// hallHoldPos and hallHoldLook. The push-in always runs; the other two are skipped once
		/// arenaSkip is set. Finally it switches to the held shot and starts HallHoldLoop.
		/// </summary>
		private IEnumerator RidgeEstablish() {
			// The opening flight over the ridge, ending on the held shot.
			arenaSkip = false;
			cineRotInit = false; cineRoll = 0f; cineShake = 0f; cineHovering = false;
			cineLookOverride = false; cineBody = null; cineFov = 66f; arenaBars = 0f;
			cineEnding = false;
			hallHoldPos = new Vector3(0.6f, 2.3f, -1f); hallHoldLook = new Vector3(0f, 6f, 60f);
			cineCamPos = new Vector3(0f, 1.6f, -13.2f);
			cineCamLook = new Vector3(0f, 1.8f, 12f);
			cam.transform.position = pitOrigin + cineCamPos;
			cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
			// cineRot is seeded from the placed camera, so the first CineFor frame starts from
			// this orientation.
			cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 66f;
			targetPos = pitOrigin + cineCamPos;
			cam.farClipPlane = 520f;
			yield return new WaitForSecondsRealtime(0.4f);
			Sfx.Play("whoosh", 0.5f, 0.4f);
			yield return CineFor(3.2f, t => {
				float e = Ease(t);
				cineCamPos = Vector3.Lerp(new Vector3(0f, 1.6f, -13.2f), new Vector3(0f, 1.7f, -2.5f), e);
				cineCamLook = Vector3.Lerp(new Vector3(0f, 1.8f, 12f), new Vector3(0f, 1.2f, 20f), e);
			});
			if (!arenaSkip) Sfx.Play("mroar", 0.55f, 0.45f);
			if (!arenaSkip) yield return CineFor(6f, t => {
				float e = Ease(t);
				// Pull back out and up, panning across the plain.
				cineCamPos = Vector3.Lerp(new Vector3(0f, 1.7f, -2.5f), new Vector3(0f, 4.2f, 5.2f), Ease(Mathf.Clamp01(t * 1.6f)));
				cineCamLook = new Vector3(Mathf.Lerp(-70f, 70f, e), Mathf.Lerp(4f, 6f, e), Mathf.Lerp(92f, 86f, e));
				// FOV follows a sine: 66 at both ends and 74 at t = 0.5, so it ends where the next
				// phase begins.
				cineFov = Mathf.Lerp(66f, 74f, Mathf.Sin(t * 3.1415927f));
			});
			// Then settle on the held shot.
			if (!arenaSkip) yield return CineFor(3.2f, t => {
				float e = Ease(t);
				cineCamPos = Vector3.Lerp(new Vector3(0f, 4.2f, 5.2f), hallHoldPos, e);
				// Starts from where the pan ended, with position (0, 4.2, 5.2) and look (70, 6,
				// 86), so the move has no jump when both phases run.
				cineCamLook = Vector3.Lerp(new Vector3(70f, 6f, 86f), hallHoldLook, e);
				cineFov = Mathf.Lerp(66f, 64f, e);
			});
			cineEnding = true;
			// Cleared again so a skip pressed during the flight does not carry into later
			// sequences.
			arenaSkip = false;
			targetPos = pitOrigin + new Vector3(0f, 1.7f, 3f);
			hallCine = false; hallHold = true;
			StartCoroutine(HallHoldLoop());
		}

		/// <summary>
		/// Sends every non-null actor walking 33 units along the camera's horizontal forward
		/// direction. It keeps busy set for up to 7 seconds, or until state leaves Combat.
		/// </summary>
		private IEnumerator RidgeWalkIn() {
			// The actors walk in along the ridge ground, with marching footsteps.
			busy = true;
			Vector3 dir = cam.transform.forward; dir.y = 0f; dir = dir.normalized * 33f;
			Vector3 hp = pitOrigin;
			foreach (FoeActor a in actors) {
				if (a == null) continue;
				// The lambda takes a world position, turns it into an offset from pitOrigin, and
				// adds pitOrigin's height back, so feet follow the ridge surface.
				a.walkGround = wp => hp.y + RidgeFootY(wp.x - hp.x, wp.z - hp.z);
				a.WalkIn(dir, 6.8f, 0f);
			}
			Sfx.Play("mroar", 0.7f, 0.55f);
			Sfx.Play("whoosh", 0.5f, 0.7f);
			float stepT = 0f;
			for (float t = 0f; t < 7f && state == State.Combat; t += Time.deltaTime) {
				stepT -= Time.deltaTime;
				// A footstep plays every 0.4 s. The second argument grows from 0.12 by 0.1 per
				// second, reaching 0.82 at 7 s.
				if (stepT <= 0f) { stepT = 0.4f; Sfx.Play("armorhit", Mathf.Clamp01(0.12f + t * 0.1f), 0.5f); }
				yield return null;
			}
			busy = false;
		}

		private void RidgeDirector() {
			if (state != State.Script || sh == null || hallCine) return;
			// The dialogue text picks the camera beat; each beat fires once.
			string snap = sh.Snapshot();
			// Later phrases are tested first, so when the snapshot holds several, the highest beat
			// wins. For example, text containing both "hiding place" and "take you away" yields 3.
			int beat = snap.Contains("Anything you wish is yours") ? 6
				: snap.Contains("Victory at last") ? 5
				: snap.Contains("final defeat of Jordan") ? 4
				: snap.Contains("take you away") ? 3
				: snap.Contains("cowering in the shadows") ? 2
				: snap.Contains("hiding place") ? 1
				: 0;
			// A beat fires only when it differs from the last one fired, so repeated frames with
			// the same text do nothing.
			if (beat == 0 || beat == ridgeBeat) return;
			ridgeBeat = beat;
			RidgeBeat(beat);
		}

		private void RidgeShow(string n, bool on) {
			// Toggles a cast member by name; unknown or destroyed names are ignored.
			if (hallCast.TryGetValue(n, out GameObject g) && g != null) g.SetActive(on);
		}

		/// <summary>
		/// Returns the model registered under n, or null when there is none.
		/// </summary>
		private FoeModel RidgeModel(string n) =>
			hallModels.TryGetValue(n, out FoeModel f) ? f : null;

		private void RidgeBeat(int beat) {
			// Restarts the hold loop if an earlier sequence stopped it, so the hallHoldPos and
			// hallHoldLook set below take effect.
			if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
			switch (beat) {
				case 1:
					hallHoldPos = new Vector3(-11.5f, 0.8f, 6f);
					hallHoldLook = new Vector3(-2f, 1.6f, 34f);
					cineFov = 58f;
					break;
				case 2: // Jordan's arrival
					// Setting hallCine makes RidgeDirector return early, so no further beat fires
					// until something clears it.
					hallCine = true; cineEnding = false;
					hallHoldPos = new Vector3(-11f, 3.2f, 2.5f);
					hallHoldLook = new Vector3(1.5f, -3f, 22f);
					cineFov = 66f;
					StartCoroutine(RidgeArrival());
					break;
				case 3: // the escorts crowd in
					hallHoldPos = new Vector3(0f, 1.7f, -3.6f);
					hallHoldLook = new Vector3(0f, 1.5f, 5f);
					cineFov = 56f;
					StartCoroutine(RidgeEscortsClose());
					break;
				case 4: // the defeat, up close
					hallHoldPos = new Vector3(0.6f, 1.6f, -2.6f);
					hallHoldLook = new Vector3(2.6f, 0.8f, 1.6f);
					cineFov = 48f;
					StartCoroutine(RidgeDefeat());
					break;
				case 5: // the cheer
					hallHoldPos = new Vector3(0.7f, 1.9f, -2.3f);
					hallHoldLook = new Vector3(2.7f, 1.7f, 1.5f);
					cineFov = 48f;
					StartCoroutine(RidgeCheer());
					break;
				case 6:
					hallHoldPos = new Vector3(0f, 7f, -4f);
					hallHoldLook = new Vector3(-55f, 7f, 90f);
					// The last beat looks out over the camp to the west at the default field of
					// view.
					cineFov = BaseFov;
					break;
			}
		}
	}
}
