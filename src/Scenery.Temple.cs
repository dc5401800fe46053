/*
 * Builds the temple's set dressing out of Unity primitives, each piece parented under a named
 * holder object so it moves and rotates as one. Temple78 builds the dais and the mud leak first
 * and then sculpts the toad. Scattered detail such as warts, rubble and mud lobes comes from
 * System.Random with fixed seeds, so every build lays them out the same way. Pilgrims74 walks the
 * map breadth-first from a fixed cell to line figures along the road. LanskDragon keeps its holder
 * only if a statue model could be made, and DimHive later turns hive lights down by matching child
 * names.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
	public static partial class Scenery
	{
		// ===================================================================
		// Temple scenery: the Yellow Mud Toad in his shrine, the broken
		// dais, the mud leak, the pilgrims on the road, the great double
		// doors, and Lansk's dragon.
		// ===================================================================
		private static void Temple78(Transform p, MapData m)
		{
			// The dais and the mud leak each get their own holder under p and share no state with
			// the toad, so these two calls only add objects beside it.
			Dais78(p);
			MudPuddle78(p);
			// The toad sits 0.55 toward +z inside cell (4,3).
			Vector3 toad = DungeonBuilder.CellCenter(4, 3) + new Vector3(0f, 0f, 0.55f);
			// Every local offset and size below is multiplied by scale, so the toad shrinks or
			// grows about its root; for example the body centre sits at 0.62 × 0.85 ≈ 0.53 up.
			float scale = 0.85f;
			Material skin = Lit(new Color(0.86f, 0.74f, 0.14f), 0.4f);
			Material warts = Lit(new Color(0.7f, 0.58f, 0.1f), 0.3f);
			Material darkSkin = Lit(new Color(0.95f, 0.88f, 0.45f), 0.3f);
			Material mud = Lit(new Color(0.27f, 0.19f, 0.11f), 0.5f);
			Material toothDark = Lit(new Color(0.06f, 0.05f, 0.03f), 0.2f);
			Material eyeGlow = Lit(new Color(0.9f, 0.55f, 0.1f), 0.6f);
			// All toad parts hang under this root, so the single rotation set next turns the whole
			// figure.
			var t = new GameObject("Yellow Mud Toad").transform;
			t.SetParent(p, false); t.position = toad;
			// Faces the door.
			t.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, -1f));
			Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.62f * scale, 0), new Vector3(1.7f, 1.2f, 1.6f) * scale, skin, "Body");
			// Head mostly swallowed into the shoulders, and turned to face you.
			Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.55f * scale, -0.7f * scale), new Vector3(1.1f, 0.8f, 0.9f) * scale, skin, "Head");
			Prim(PrimitiveType.Cube, t, new Vector3(0, 0.5f * scale, -1.12f * scale), new Vector3(0.95f, 0.05f, 0.1f) * scale, toothDark, "Mouth");
			Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.32f * scale, -1f * scale), new Vector3(0.8f, 0.3f, 0.35f) * scale, darkSkin, "Throat");
			// Eyes bulging on top of the head, looking at you.
			for (int side = -1; side <= 1; side += 2)
			{
				// side takes −1 and +1 to mirror x; bulge, eye and pupil step forward through z
				// −0.8, −0.98 and −1.06, so each one shows in front of the last.
				Prim(PrimitiveType.Sphere, t, new Vector3(0.3f * side * scale, 1.02f * scale, -0.8f * scale), new Vector3(0.38f, 0.38f, 0.38f) * scale, skin, "Eye bulge");
				Prim(PrimitiveType.Sphere, t, new Vector3(0.3f * side * scale, 1.03f * scale, -0.98f * scale), new Vector3(0.22f, 0.22f, 0.16f) * scale, eyeGlow, "Eye");
				Prim(PrimitiveType.Sphere, t, new Vector3(0.3f * side * scale, 1.03f * scale, -1.06f * scale), new Vector3(0.1f, 0.14f, 0.05f) * scale, toothDark, "Pupil");
				// Sunk so deep his hind legs and forelegs only show a knobby top.
				Prim(PrimitiveType.Sphere, t, new Vector3(0.8f * side * scale, 0.42f * scale, 0.35f * scale), new Vector3(0.7f, 0.5f, 1f) * scale, skin, "Hind leg");
				Prim(PrimitiveType.Sphere, t, new Vector3(0.62f * side * scale, 0.2f * scale, -0.62f * scale), new Vector3(0.28f, 0.26f, 0.62f) * scale, skin, "Foreleg");
			}
			// The fixed seed repeats the same warts every build; any extra NextDouble call added
			// here would shift every wart drawn after it.
			var wr = new System.Random(78);
			for (int i = 0; i < 16; i++)
			{
				float a = (float)wr.NextDouble() * Mathf.PI * 2f;
				// Warts land on an ellipse of radius 0.45 to 0.9, squashed to 0.9 in z and shifted
				// +0.1 toward the back, at a height of 0.85 to 1.15 before scaling.
				float rr = 0.45f + (float)wr.NextDouble() * 0.45f;
				Prim(PrimitiveType.Sphere, t, new Vector3(Mathf.Cos(a) * rr * scale, (0.85f + (float)wr.NextDouble() * 0.3f) * scale, Mathf.Sin(a) * rr * scale * 0.9f + 0.1f * scale), new Vector3(0.14f, 0.1f, 0.14f) * scale, warts, "Wart");
			}
			// Mud heaped up around the body instead of a little puddle.
			Prim(PrimitiveType.Cylinder, t, new Vector3(0, 0.19f * scale, 0), new Vector3(2.9f, 0.09f, 2.9f) * scale, mud, "Mud");
			// Nine heaps spaced 40° apart on an ellipse of 1.15 in x and 1.0 in z ring the body.
			for (int mshell = 0; mshell < 9; mshell++)
			{
				float a = mshell / 9f * Mathf.PI * 2f;
				Prim(PrimitiveType.Sphere, t, new Vector3(Mathf.Cos(a) * 1.15f * scale, 0.2f * scale, Mathf.Sin(a) * 1.0f * scale), new Vector3(0.7f, 0.22f, 0.6f) * scale, mud, "Mud heap");
			}
			// The point is taken from t.position, so it depends on the position set just after the
			// root was created.
			Stream(t, t.position + Vector3.up * 0.3f, new Color(0.4f, 0.3f, 0.18f, 0.5f), 2f, new Vector2(0.06f, 0.14f), new Vector2(1.5f, 2.5f), 0.1f, 0.9f, 0f);
		}

		private static void Dais78(Transform p)
		{
			Material stone = Lit(new Color(0.55f, 0.54f, 0.5f), 0.15f);
			Material darkStone = Lit(new Color(0.4f, 0.39f, 0.37f), 0.15f);
			Material plaque = Lit(new Color(0.62f, 0.45f, 0.16f), 0.6f);
			Material brokenStone = Lit(new Color(0.46f, 0.45f, 0.42f), 0.1f);
			Vector3 dais = DungeonBuilder.CellCenter(7, 6) + new Vector3(0f, 0f, -0.75f);
			var t = new GameObject("Lanac'toor's dais").transform;
			t.SetParent(p, false); t.position = dais;
			// A Unity cylinder is two units tall at scale 1, so a y scale of 0.15 centred at 0.15
			// spans 0 to 0.3, the dais body spans 0 to 1.2, and the rim at 1.21 caps it.
			Prim(PrimitiveType.Cylinder, t, new Vector3(0, 0.15f, 0), new Vector3(1.6f, 0.15f, 1.6f), darkStone, "Dais step");
			Prim(PrimitiveType.Cylinder, t, new Vector3(0, 0.6f, 0), new Vector3(1.25f, 0.6f, 1.25f), stone, "Dais");
			Prim(PrimitiveType.Cylinder, t, new Vector3(0, 1.21f, 0), new Vector3(1.3f, 0.02f, 1.3f), darkStone, "Dais rim");
			// The bronze plaque facing the room.
			Prim(PrimitiveType.Cube, t, new Vector3(0, 0.55f, 0.66f), new Vector3(0.6f, 0.34f, 0.03f), plaque, "Plaque");
			Prim(PrimitiveType.Cube, t, new Vector3(0, 0.55f, 0.65f), new Vector3(0.66f, 0.4f, 0.02f), darkStone, "Plaque frame");
			// The statue's feet, all that is left of it: swollen feet with
			// stubby toes, each broken off cleanly at the ankle.
			var rng = new System.Random(7806);
			for (int side = -1; side <= 1; side += 2)
			{
				// The feet rest on the dais top at about 1.21 and are turned 12° outward per side.
				var foot = Prim(PrimitiveType.Sphere, t, new Vector3(0.3f * side, 1.34f, 0.05f), new Vector3(0.42f, 0.26f, 0.7f), stone, "Swollen foot");
				foot.transform.localRotation = Quaternion.Euler(0, 12f * side, 0);
				for (int toe = 0; toe < 4; toe++)
				{
					// Toe x offsets run from −0.135 to +0.135 about each foot, and the outer two
					// toes are pulled back 0.02 to round the tip.
					Prim(PrimitiveType.Sphere, t, new Vector3(0.3f * side + (toe - 1.5f) * 0.09f, 1.3f, 0.36f + (toe == 0 || toe == 3 ? -0.02f : 0f)), new Vector3(0.10f, 0.09f, 0.12f), stone, "Toe");
				}
				Prim(PrimitiveType.Cylinder, t, new Vector3(0.3f * side, 1.52f, -0.08f), new Vector3(0.22f, 0.1f, 0.22f), stone, "Ankle stump");
				// The stump spans 1.42 to 1.62, so this thin pale disc sits just on its top face;
				// a new material is made for each side.
				Prim(PrimitiveType.Cylinder, t, new Vector3(0.3f * side, 1.625f, -0.08f), new Vector3(0.2f, 0.005f, 0.2f), Lit(new Color(0.82f, 0.8f, 0.74f), 0.1f), "Clean break");
			}
			// Rubble falls at radius 1.0 to 1.5, outside the step's 0.8 radius, so it lies on the
			// floor around the dais.
			for (int i = 0; i < 9; i++)
			{
				float ra = (float)rng.NextDouble() * Mathf.PI * 2f;
				float rr = 1.0f + (float)rng.NextDouble() * 0.5f;
				var r = Prim(PrimitiveType.Cube, t, new Vector3(Mathf.Cos(ra) * rr, 0.1f, Mathf.Sin(ra) * rr), new Vector3(0.25f + (float)rng.NextDouble() * 0.3f, 0.2f + (float)rng.NextDouble() * 0.2f, 0.25f + (float)rng.NextDouble() * 0.25f), brokenStone, "Rubble");
				r.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 20f, (float)rng.NextDouble() * 180f, (float)rng.NextDouble() * 20f);
			}
		}

		/// <summary>
		/// Great double doors: two tall iron-strapped leaves in a stone
		/// frame, lit by lanterns either side of the opening.
		/// </summary>
		private static void BigDoubleDoors(Transform parent, int cx, int cy, int side)
		{
			// Big enough to walk through: room scale, floor to lintel.
			Transform door = EdgeHolder(parent, cx, cy, side, 0.03f, "Great double doors");
			Material iron = Lit(new Color(0.48f, 0.46f, 0.43f), 0.15f);
			Material wood = Lit(new Color(0.34f, 0.2f, 0.1f), 0.08f);
			Material woodDark = Lit(new Color(0.22f, 0.13f, 0.07f), 0.05f);
			Material ring = Lit(new Color(0.12f, 0.12f, 0.14f), 0.5f);
			// Sprites/Default is an unlit shader, so the lanterns keep this colour whatever light
			// reaches them.
			var lanternMat = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.8f, 0.4f, 1f) };
			// Stone jambs, lintel, keystone.
			foreach (float sx in new[] { -1f, 1f })
			{
				// Jambs at x ±1 have outer edges at ±1.11, inside the 2.3-wide lintel that spans
				// both.
				Prim(PrimitiveType.Cube, door, new Vector3(sx, 1.2f, 0.1f), new Vector3(0.22f, 2.4f, 0.3f), iron, "Jamb");
			}
			Prim(PrimitiveType.Cube, door, new Vector3(0f, 2.45f, 0.1f), new Vector3(2.3f, 0.3f, 0.34f), iron, "Lintel");
			Prim(PrimitiveType.Cube, door, new Vector3(0f, 2.7f, 0.1f), new Vector3(0.5f, 0.3f, 0.32f), iron, "Keystone");
			Prim(PrimitiveType.Cube, door, new Vector3(0f, 0.04f, 0.28f), new Vector3(2.0f, 0.08f, 0.4f), iron, "Threshold");
			// The two leaves.
			for (int s = -1; s <= 1; s += 2)
			{
				// Each leaf has its own transform centred at x ±0.5; at 0.94 wide the two leaves
				// leave a 0.06 gap at the centre.
				var leaf = new GameObject("Door leaf").transform;
				leaf.SetParent(door, false);
				leaf.localPosition = new Vector3(0.5f * s, 0f, 0.04f);
				Prim(PrimitiveType.Cube, leaf, new Vector3(0f, 1.1f, 0f), new Vector3(0.94f, 2.2f, 0.09f), wood, "Leaf");
				// Plank seams and iron straps.
				for (int plank = 0; plank < 5; plank++)
				{
					// Five seams are spaced 0.19 apart from −0.38 to +0.38 across the leaf face.
					Prim(PrimitiveType.Cube, leaf, new Vector3(-0.38f + plank * 0.19f, 1.1f, 0.055f), new Vector3(0.012f, 2.15f, 0.01f), woodDark, "Plank seam");
				}
				foreach (float sy in new[] { 0.4f, 1.1f, 1.8f })
				{
					Prim(PrimitiveType.Cube, leaf, new Vector3(0f, sy, 0.06f), new Vector3(0.9f, 0.07f, 0.03f), ring, "Iron strap");
				}
				// The fitted iron ring.
				Prim(PrimitiveType.Sphere, leaf, new Vector3(-0.12f * s, 1.05f, 0.08f), new Vector3(0.22f, 0.22f, 0.04f), ring, "Door ring");
				Prim(PrimitiveType.Sphere, leaf, new Vector3(-0.12f * s, 1.05f, 0.09f), new Vector3(0.14f, 0.14f, 0.03f), wood, "Door ring hole");
			}
			// Sconces and warm light either side of the opening.
			for (int s = -1; s <= 1; s += 2)
			{
				Prim(PrimitiveType.Cube, door, new Vector3(1.25f * s, 2.0f, 0.2f), new Vector3(0.06f, 0.05f, 0.3f), ring, "Lantern bracket");
				Prim(PrimitiveType.Sphere, door, new Vector3(1.25f * s, 1.85f, 0.34f), new Vector3(0.24f, 0.32f, 0.24f), lanternMat, "Lantern");
			}
			// One point light 0.7 in front of the opening serves both lanterns.
			var lampLight = new GameObject("Door light").AddComponent<Light>();
			lampLight.transform.SetParent(door, false);
			lampLight.transform.localPosition = new Vector3(0, 1.9f, 0.7f);
			lampLight.type = LightType.Point;
			lampLight.range = 6f;
			lampLight.intensity = 1.0f;
			lampLight.color = new Color(1f, 0.78f, 0.45f);
			lampLight.gameObject.AddComponent<NearOnly>();
		}

		private static void MudPuddle78(Transform p)
		{
			// Real mud, not a dark floor stain: layered pigment/wet/dry discs
			// with sloppy puddle edges and a trickle running up to it from
			// the fissure.
			Material mud = Lit(new Color(0.3f, 0.21f, 0.11f), 0.65f);
			Material wetMud = Lit(new Color(0.2f, 0.14f, 0.07f), 0.8f);
			Material stain = Lit(new Color(0.42f, 0.31f, 0.18f), 0.1f);
			var local = new GameObject("Mud leak").transform;
			local.SetParent(p, false);
			// The well cell (5,4) and the puddle cell (6,4) are neighbours along x, and the well
			// spot is shifted 0.45 toward the puddle.
			Vector3 wellSpot = DungeonBuilder.CellCenter(5, 4) + new Vector3(0.45f, 0f, 0f);
			Vector3 puddle = DungeonBuilder.CellCenter(6, 4);
			Prim(PrimitiveType.Cube, local, wellSpot + new Vector3(0, 0.012f, 0), new Vector3(0.14f, 0.02f, 1f), Lit(new Color(0.04f, 0.03f, 0.02f), 0.2f), "Fissure").transform.localRotation = Quaternion.Euler(0, 12f, 0);
			Prim(PrimitiveType.Sphere, local, wellSpot + new Vector3(0, 0.03f, 0), new Vector3(0.3f, 0.07f, 0.9f), wetMud, "Welling mud");
			// The lobe loop draws from this generator before the clod loop, so reordering them
			// would change both layouts.
			var rng = new System.Random(7804);
			// The puddle: a staining disc, a wet center, and sloppy lobes
			// and clods around the edge like a real spill.
			Prim(PrimitiveType.Cylinder, local, puddle + new Vector3(0, 0.004f, 0), new Vector3(1.9f, 0.004f, 1.7f), stain, "Puddle stain");
			Prim(PrimitiveType.Cylinder, local, puddle + new Vector3(0, 0.008f, 0), new Vector3(1.5f, 0.006f, 1.35f), mud, "Mud puddle");
			for (int i = 0; i < 6; i++)
			{
				float a = (float)rng.NextDouble() * Mathf.PI * 2f;
				float rr = 0.30f + (float)rng.NextDouble() * 0.45f;
				float w = 0.5f + (float)rng.NextDouble() * 0.6f;
				// Lobes alternate between wet and plain mud on even and odd i, with radii of 0.5
				// to 1.1.
				Prim(PrimitiveType.Cylinder, local, puddle + new Vector3(Mathf.Cos(a) * rr, 0.012f, Mathf.Sin(a) * rr), new Vector3(w, 0.006f, w * 0.85f), i % 2 == 0 ? wetMud : mud, "Mud lobe");
			}
			// The trickle is centred halfway between the well and the puddle, nudged 0.1 toward
			// −x.
			Prim(PrimitiveType.Cube, local, (wellSpot + puddle) * 0.5f + new Vector3(-0.1f, 0.01f, 0), new Vector3(0.8f, 0.01f, 0.22f), mud, "Mud trickle");
			for (int i = 0; i < 8; i++)
			{
				// Clods scatter over a 1.8 by 1.5 rectangle centred on the puddle.
				Prim(PrimitiveType.Sphere, local, puddle + new Vector3((float)(rng.NextDouble() - 0.5) * 1.8f, 0.03f, (float)(rng.NextDouble() - 0.5) * 1.5f), new Vector3(0.1f, 0.06f, 0.09f), stain, "Mud clod");
			}
			// Two sources, one at the puddle and one at the well, both 0.05 above the floor.
			Stream(local, puddle + new Vector3(0f, 0.05f, 0f), new Color(0.5f, 0.38f, 0.2f, 0.85f), 4f, new Vector2(0.05f, 0.11f), new Vector2(0.6f, 1.2f), 0.12f, 0.55f, 0f);
			Stream(local, wellSpot + new Vector3(0f, 0.05f, 0f), new Color(0.5f, 0.38f, 0.2f, 0.85f), 5f, new Vector2(0.05f, 0.1f), new Vector2(0.6f, 1.0f), 0.15f, 0.2f, 0f);
		}

		/// <summary>
		/// The pilgrims on the road: a line of figures along the open
		/// cells reached from the start cell. Breadth-first shortest paths,
		/// so the line really is walking the road rather than just grouped
		/// on it.
		/// </summary>
		private static void Pilgrims74(Transform p, MapData m)
		{
			// road collects cells in breadth-first order, nearest first, and came records each
			// cell's predecessor on its shortest path from start.
			var road = new List<Vector2Int>();
			var came = new Dictionary<Vector2Int, Vector2Int>();
			var seen = new HashSet<Vector2Int>();
			Vector2Int start = new Vector2Int(13, 4);
			seen.Add(start);
			var queue = new Queue<Vector2Int>();
			queue.Enqueue(start);
			var dist = new Dictionary<Vector2Int, int>();
			dist[start] = 0;
			// The offsets are indexed by the same dir passed to EdgeType, so direction 0 steps to
			// y−1, 1 to x+1, 2 to y+1 and 3 to x−1.
			int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
			// The cap of nine is checked only between dequeued cells, so one cell's neighbours can
			// push road past nine.
			while (queue.Count > 0 && road.Count < 9)
			{
				Vector2Int c = queue.Dequeue();
				for (int dir = 0; dir < 4; dir++)
				{
					int e = DungeonBuilder.EdgeType(m, c.x, c.y, dir);
					// Only the open way counts as road.
					if (e != 0 && e != 2) continue;
					Vector2Int n = new Vector2Int(c.x + dx[dir], c.y + dy[dir]);
					if (n.x < 0 || n.y < 0 || n.x >= m.width || n.y >= m.height) continue;
					// HashSet.Add returns false for a cell already queued, which keeps each cell's
					// first, shortest predecessor.
					if (!seen.Add(n)) continue;
					came[n] = c;
					queue.Enqueue(n);
					dist[n] = dist[c] + 1;
					// Requiring dist ≥ 2 keeps figures off the start cell and its direct
					// neighbours; cells whose Byte2 value is nonzero are walked through but not
					// used.
					if (m.Byte2(n.x, n.y) == 0 && dist[n] >= 2) road.Add(n);
				}
			}
			int k = 0;
			foreach (Vector2Int r in road)
			{
				Vector2Int from = came[r];
				Vector3 spot = DungeonBuilder.CellCenter(r.x, r.y);
				// This vector points from the cell back to its predecessor, toward the start, and
				// the yaw passed to Person below follows it.
				Vector3 awayDir = DungeonBuilder.CellCenter(from.x, from.y) - spot;
				awayDir.y = 0;
				Vector3 side = Vector3.Cross(Vector3.up, awayDir.normalized);
				// k alternates sides at ±0.62 and cycles −0.25, 0 and +0.25 along the path; for
				// example k=0 gives (+0.62, −0.25), k=1 gives (−0.62, 0), and k=2 gives (+0.62,
				// +0.25).
				Vector3 place = spot + side * (k % 2 == 0 ? 0.62f : -0.62f)
					+ awayDir.normalized * ((k % 3) - 1) * 0.25f;
				var person = Person(p, place, Mathf.Atan2(awayDir.x, awayDir.z) * Mathf.Rad2Deg,
					40 + k * 7, Role.Priest, "pilgrim");
				// Person can return null; k still advances, so the pilgrims that are made keep
				// their place in the numbering.
				if (person != null) person.name = "Pilgrim " + (k + 1);
				k++;
			}
		}

		private static void LanskDragon(Transform p, MapData m)
		{
			Vector3 dragon = DungeonBuilder.CellCenter(7, 7);
			var t = new GameObject("Lansk's dragon").transform;
			t.SetParent(p, false);
			// The statue stands 0.55 toward +z in cell (7,7).
			t.position = dragon + new Vector3(0f, 0f, 0.55f);
			var stone = StoneStatue.Make(t, Vector3.zero, 180f,
				new[] { "Dragon_SoulEater_Grey", "Dragon_Nightmare_Albino", "Dragon_Nightmare_Green" },
				Vector3.one * 0.17f, false);
			// Without a model the empty holder is removed, so no bare "Lansk's dragon" object
			// remains.
			if (stone == null)
			{
				Object.Destroy(t.gameObject);
				return;
			}
			stone.Freeze();
			// The dragon is chained to two stakes.
			Material chain = Lit(new Color(0.15f, 0.15f, 0.17f), 0.5f);
			foreach (float cx in new[] { -0.8f, 0.8f })
			{
				Prim(PrimitiveType.Cylinder, t, new Vector3(cx, 0.2f, -0.2f), new Vector3(0.12f, 0.2f, 0.12f), chain, "Chain stake");
				for (int link = 0; link < 6; link++)
				{
					// For the stake at 0.8, links step x inward from 0.8 to 0.32 and z from −0.2
					// to +0.2, and their z rotation alternates between 0° and 90°.
					Prim(PrimitiveType.Sphere, t, new Vector3(cx * (1f - link * 0.12f), 0.08f, -0.2f + link * 0.08f), new Vector3(0.08f, 0.04f, 0.08f), chain, "Chain link")
						.transform.localRotation = Quaternion.Euler(0, 0f, (link & 1) * 90);
				}
			}
		}

		/// <summary>
		/// Dims the hive effect: the glow and spill lights drop to a low
		/// intensity, the blaze and shaft children are switched off.
		/// </summary>
		public static void DimHive(Transform root)
		{
			if (root == null) return;
			// Passing true includes inactive children, so already hidden parts are still found;
			// names must match exactly.
			foreach (var t in root.GetComponentsInChildren<Transform>(true))
			{
				if (t.name == "Hive glow" || t.name == "Hive spill")
				{
					var light = t.GetComponent<Light>();
					if (light != null) light.intensity = 0.15f;
				}
				else if (t.name == "Hive blaze" || t.name == "Hive shaft")
				{
					// Calling this again does no harm, because it only sets fixed values.
					t.gameObject.SetActive(false);
				}
			}
		}
	}
}
