using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
	/// <summary>
	/// Wilderness chart for map 70, toggled with T while exploring: terrain
	/// tints over parchment, ragged coastlines, and mountain and forest
	/// stamps on explored cells.
	/// </summary>
	public partial class Game : MonoBehaviour {
		Texture2D chartTex;

		bool ChartAvailable {
			get { return map != null && map.id == 70 && state == State.Explore; }
		}

		void ChartInput() {
			// The chart is forced closed whenever it is unavailable, so leaving map 70 or Explore
			// closes it.
			if (!ChartAvailable) { chartOpen = false; return; }
			if (Input.GetKeyDown(KeyCode.T)) {
				chartOpen = !chartOpen;
				// The chart is rebuilt on every open so newly explored cells appear.
				if (chartOpen) BuildChart();
			} else if (chartOpen && Input.GetKeyDown(KeyCode.Escape)) chartOpen = false;
		}

		void BuildChart() {
			int w = map.width, h = map.height;
			const int ppc = 8;
			// Each cell is 8x8 pixels; a 64x64 map gives a 512x512 texture.
			int W = w * ppc, H = h * ppc;
			if (chartTex != null) Destroy(chartTex);
			chartTex = new Texture2D(W, H, TextureFormat.RGBA32, false);
			chartTex.filterMode = FilterMode.Bilinear;
			chartTex.wrapMode = TextureWrapMode.Clamp;
			Color32[] px = new Color32[W * H];
			// Tints per terrain type; index 0 is water.
			Color[] tint = { new Color(0.55f, 0.66f, 0.72f), new Color(0.62f, 0.68f, 0.38f),
				new Color(0.74f, 0.60f, 0.36f), new Color(0.50f, 0.60f, 0.34f), new Color(0.42f, 0.52f, 0.30f),
				new Color(0.62f, 0.60f, 0.55f), new Color(0.72f, 0.68f, 0.58f), new Color(0.80f, 0.78f, 0.70f) };
			Color paper = new Color(0.90f, 0.82f, 0.62f), line = new Color(0.22f, 0.13f, 0.07f);
			// Terrain type per cell; outside the map counts as water.
			Func<int, int, int> cellFt = (cx, cy) =>
				cx < 0 || cy < 0 || cx >= w || cy >= h ? 0 : (map.Byte1(cx, cy) >> 4) & 7;
			Func<float, float, float> noise = (a, b) =>
				Mathf.PerlinNoise(a * 0.11f + 7.3f, b * 0.11f + 1.9f);
			// Land test with a noise displacement, so the coastline is ragged
			// rather than following the cell grid.
			Func<float, float, bool> landAt = (fx, fy) => {
				// Each axis is displaced by at most ±4.5 px, just over half a cell.
				float dx = (noise(fx, fy) - 0.5f) * 9f;
				float dy = (noise(fx + 50, fy + 20) - 0.5f) * 9f;
				return cellFt(Mathf.FloorToInt((fx + dx) / ppc), Mathf.FloorToInt((fy + dy) / ppc)) != 0;
			};
			for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) {
				// Texture row 0 is the bottom but map row 0 is the top, so rows are flipped here
				// and in StampChart.
				int cx = x / ppc, cy = (H - 1 - y) / ppc;
				float mfy = (H - 1 - y);
				bool land = landAt(x, mfy);
				int ft = cellFt(cx, cy);
				bool seen = cx < w && cy < h && explored[cx, cy];
				// The combined shade stays within ±0.13; blue gets 80% of it.
				float shade = (noise(x * 1.7f, mfy * 1.7f) - 0.5f) * 0.10f
					+ (noise(x * 0.18f, mfy * 0.18f) - 0.5f) * 0.16f;
				Color c;
				if (!land) {
					// Water: tinted parchment with scattered darker strokes.
					c = Color.Lerp(paper, tint[0], 0.50f);
					int hseg = x / 5 + (int)mfy / 3;
					if (hseg % 9 == 0 && noise(x * 0.5f, mfy * 0.5f) > 0.5f)
						c = Color.Lerp(c, line, 0.12f);
				} else {
					// Unexplored land shows plain pale paper whatever its terrain.
					c = seen ? Color.Lerp(paper, tint[ft], 0.62f) : Color.Lerp(paper, new Color(0.96f, 0.90f, 0.74f), 0.50f);
				}
				// Ink the coastline where a nearby sample falls on the other side.
				float bd = 0f;
				// This samples 2 px left, right, up and down. The land side is inked at 0.8 and
				// the water side at only 0.12, so the coastline reads on the land edge.
				for (int k = 0; k < 4; k++) {
					float ox = k == 0 ? 2 : k == 1 ? -2 : 0;
					float oy = k == 2 ? 2 : k == 3 ? -2 : 0;
					if (landAt(x + ox, mfy + oy) != land) bd = 1f;
				}
				if (bd > 0f) c = Color.Lerp(c, line, land ? 0.80f : 0.12f);
				c = new Color(Mathf.Clamp01(c.r + shade), Mathf.Clamp01(c.g + shade), Mathf.Clamp01(c.b + shade * 0.8f), 1f);
				px[y * W + x] = c;
			}
			StampChart(px, W, H, ppc, w, h, line);
			chartTex.SetPixels32(px);
			chartTex.Apply();
		}

		/// <summary>Loads a symbol mask from Resources and downsamples its
		/// alpha to size x size, cached per (name, size). Null when the
		/// texture is missing or not readable.</summary>
		static readonly Dictionary<string, float[]> stampCache =
			new Dictionary<string, float[]>();
		static float[] ChartStamp(string name, int size) {
			string key = name + size;
			float[] m;
			if (stampCache.TryGetValue(key, out m)) return m;
			Texture2D t = Resources.Load<Texture2D>("DragonWars/chart/" + name);
			if (t != null && t.isReadable) {
				Color32[] px = t.GetPixels32();
				// Each box is f by f source pixels, and width is used for both axes. The source is
				// expected square and at least size wide.
				int f = t.width / size;
				m = new float[size * size];
				for (int y = 0; y < size; y++)
					for (int x = 0; x < size; x++) {
						float a = 0;
						for (int fy = 0; fy < f; fy++)
							for (int fx = 0; fx < f; fx++)
								a += px[(y * f + fy) * t.width + x * f + fx].a;
						// The alpha is multiplied by 4, so a box a quarter covered already gives
						// full ink.
						m[y * size + x] = Mathf.Clamp01(a / (f * f * 255f) * 4f);
					}
			}
			// A null result is cached too, so a missing or unreadable texture is not loaded again.
			return stampCache[key] = m;
		}

		void StampChart(Color32[] px, int W, int H, int Z, int w, int h, Color ink) {
			string[] mountKinds = { "mount1", "mount2", "mount3", "mount4" };
			string[] forestKinds = { "tree1", "tree2", "tree3", "tree4" };
			for (int cy = 0; cy < h; cy++)
				for (int cx = 0; cx < w; cx++) {
					if (!explored[cx, cy]) continue;
					int ft = (map.Byte1(cx, cy) >> 4) & 7;
					if (ft == 0) continue;   // water
					// The coordinate hash makes a cell's stamp choice, size and jitter the same on
					// every rebuild.
					int seed = cx * 73856093 ^ cy * 19349663;
					// The top bit is masked so every % below is non-negative.
					seed = (seed ^ (seed >> 13)) & 0x7fffffff;
					// Types 2 and 5-7 get mountains; every other land type gets forest.
					bool mountain = ft == 2 || ft >= 5;
					// About 26% of mountain cells get a stamp, while forest cells use 10 as
					// the percentage.
					if (seed % 100 >= (mountain ? 26 : 10)) continue;
					int size = mountain ? 40 : 24;
					float[] m = ChartStamp((mountain ? mountKinds : forestKinds)[(seed >> 8) % 4], size);
					if (m == null || m.Length == 0) continue;
					// Stamps of 24 or 40 px are centred on an 8 px cell, so they spill into
					// neighbours. Jitter is -3..+3 px per axis.
					int dx0 = cx * Z + Z / 2 - size / 2 + ((seed >> 4) % 7) - 3;
					int dy0 = (h - 1 - cy) * Z + Z / 2 - size / 2 + ((seed >> 11) % 7) - 3;
					for (int sy = 0; sy < size; sy++)
						for (int sx = 0; sx < size; sx++) {
							// Mask rows are bottom-up like the chart rows
							// (sy 0 is the bottom of the cell).
							float a = m[sy * size + sx] * 0.85f;
							if (a <= 0) continue;
							int px2 = dx0 + sx, py2 = dy0 + sy;
							if (px2 < 0 || py2 < 0 || px2 >= W || py2 >= H) continue;
							Color32 c = px[py2 * W + px2];
							px[py2 * W + px2] = new Color32(
								(byte)Mathf.Lerp(c.r, ink.r * 255f, a),
								(byte)Mathf.Lerp(c.g, ink.g * 255f, a),
								(byte)Mathf.Lerp(c.b, ink.b * 255f, a), 255);
						}
				}
		}

		static void ChartLabel(Rect r, string t, GUIStyle ink, GUIStyle halo) {
			// Halo drawn at one-pixel offsets, then the ink on top.
			Color c = GUI.color;
			foreach (Vector2 o in new Vector2[] {
				new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1),
				new Vector2(-1, -1), new Vector2(1, 1) })
				GUI.Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), t, halo);
			GUI.Label(r, t, ink);
			GUI.color = c;
		}
	}
}
