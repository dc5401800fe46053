/*
 * Builds a summoned creature from primitives (or, for the dragon warrior, an instantiated rigged
 * model). Each frame it places the creature at a fixed point of the party camera's view projected
 * onto the ground, and draws it through a second camera so world geometry cannot hide it. Create
 * builds the body, moves every part onto layer 30 and sets up the shared overlay camera before the
 * first placement. Update then keeps the overlay in step, places, scales and turns the body, and
 * runs the per-kind animation, emission pulse and light flicker. Strike starts a 0.45-second lunge
 * that Place plays out, and a static count of live summons decides when the shared overlay camera
 * is destroyed.
 */
using UnityEngine;

namespace DragonWars {
  /// <summary>The creature a successful summon conjures into the party overlay.
  ///
  /// This builds a stylised creature on the PARTY overlay camera so it stands in the lower-LEFT
  /// beside the heroes, faces the party, idles, and lunges at the target when it strikes. Kinds
  /// track the classic names: Air Elemental, Earth Elemental, Fire Elemental, Salamander, Water
  /// Elemental, Wild Beast, Wood Spirit, Friendly Spirit, Dragon Warrior.</summary>
  public class SummonBody : MonoBehaviour {
    /// <summary>
    /// The party camera. Placement, scaling and facing are all computed from it, and when it is
    /// destroyed the summon destroys itself in Update.
    /// </summary>
    private Camera cam;
    /// <summary>
    /// Cell centre given to Create. It is read only by Rest's fallback, when the viewport ray does
    /// not meet the ground.
    /// </summary>
    private Vector3 baseCell;
    private float lateral = 0.55f;
    /// <summary>
    /// Set by Create from its lateral argument. It selects the viewport x in Rest (0.07 or 0.15)
    /// and the sideways offset in Rest's fallback (2.8 or 2.2).
    /// </summary>
    private int slot;                 // 0 = first column on the left; !0 = second column
    private float fwd = 3f;
    /// <summary>
    /// Added to Time.time for the bob, the pulse, the flicker and the per-kind animation clock.
    /// </summary>
    private float phase;
    /// <summary>
    /// Set per kind in Build. FitScale divides the target on-screen height by it, so a larger value
    /// gives a smaller scale.
    /// </summary>
    private float designHeight = 2f;  // metres, at design scale — fitted to the screen each frame
    /// <summary>
    /// Lunge progress from 0 to 1, and negative while idle. Strike sets it to 0, and Place advances
    /// it and resets it to -1 when the lunge is done.
    /// </summary>
    private float lungeT = -1f;
    private Vector3 lungeTarget;
    /// <summary>
    /// Smoothed facing that Place eases towards its target rotation; rotInit makes the first Place
    /// take the target directly.
    /// </summary>
    private Quaternion curRot = Quaternion.identity;
    private bool rotInit;
    // kind animators
    private Light glow;
    /// <summary>
    /// Intensity given to Glow, around which Update's flicker varies.
    /// </summary>
    private float glowBase;
    /// <summary>
    /// Emissive materials whose emission Update modulates each frame; pulseColor holds each one's
    /// full emission at the same index.
    /// </summary>
    private Material[] pulse;
    private Color[] pulseColor;
    /// <summary>
    /// Lower-case kind name, compared as a string in Build, Place, Rest, Strike and Update; a name
    /// no case matches gets the default wisp body.
    /// </summary>
    private string kind;
    /// <summary>
    /// Per-kind animation set by Build and called every Update with the clock time; it closes over
    /// the parts it moves and stays null for kinds with no moving parts.
    /// </summary>
    private System.Action<float> anim;
    // rig of the rigged Dragon Warrior model
    private FoeModel fm;

    private const float Lunge = 0.45f;       // seconds for the lunge, out and back
    private const float BodyScale = 0.7f;
    /// <summary>
    /// Layer the summon's objects are moved to. The overlay camera draws only this layer, and the
    /// party camera is made to skip it.
    /// </summary>
    private const int OverlayLayer = 30;
    /// <summary>The PARTY overlay camera, and how many live summons are sharing it. The summon
    /// renders ON TOP of a transparent clone of the party camera so it can never be hidden by
    /// the terrain/props drawn in between.</summary>
    private static Camera overlay;
    /// <summary>
    /// Count of summons created and not yet destroyed; OnDestroy removes the overlay when it
    /// reaches zero.
    /// </summary>
    private static int alive;

    /// <summary>Screen height of the standing point as a fraction of the viewport, measured from
    /// the bottom.</summary>
    private const float ScreenY = 0.27f;
    private const float HeightFrac = 0.26f;

    /// <summary>
    /// Recurses through every descendant, so all parts added during Build, including the
    /// instantiated dragon model's hierarchy, move onto the overlay layer.
    /// </summary>
    private static void SetLayer(Transform t) {
      t.gameObject.layer = OverlayLayer;
      foreach (Transform c in t) SetLayer(c);
    }

    /// <summary>Keep a transparent copy of the party camera rendering only Layer30, on top.</summary>
    private static void SyncOverlay(Camera main) {
      // A new overlay is made when none exists or when the existing one hangs under a different
      // camera, so a change of party camera moves the overlay with it.
      if (overlay == null || overlay.transform.parent != main.transform) {
        if (overlay != null) Destroy(overlay.gameObject);
        var g = new GameObject("Summon overlay");
        // Parenting with worldPositionStays false leaves it at zero local position and rotation,
        // so it follows the party camera's pose without copying it each frame.
        g.transform.SetParent(main.transform, false);
        overlay = g.AddComponent<Camera>();
        // Clearing only depth keeps the party camera's image underneath, and the depth one higher
        // makes this camera render after it, so the summon draws over everything.
        overlay.clearFlags = CameraClearFlags.Depth;
        overlay.cullingMask = 1 << OverlayLayer;
        overlay.depth = main.depth + 1f;
        overlay.nearClipPlane = 0.1f;
        overlay.farClipPlane = 80f;
      }
      // Exactly the party camera's view (position, FOV, rect) so screen placement is unchanged.
      overlay.fieldOfView = main.fieldOfView;
      overlay.rect = main.rect;
      // Removing the layer from the party camera stops the summon being drawn a second time in the
      // world view, where walls could cover it.
      main.cullingMask &= ~(1 << OverlayLayer);
    }

    private void OnDestroy() {
      // The last summon to go destroys the shared camera, and alive is set back to zero so the
      // count cannot stay negative.
      if (--alive <= 0 && overlay != null) {
        Destroy(overlay.gameObject);
        overlay = null;
        alive = 0;
      }
    }

    /// <summary>
    /// Builds the body first, then counts it, moves its whole hierarchy onto the overlay layer,
    /// syncs the overlay camera and snaps to the first position and facing, so the summon is
    /// correct on the frame it appears. Example: lateral 1.0 gives slot 0; the default 0.55 gives
    /// slot 1.
    /// </summary>
    public static SummonBody Create(string kind, Camera cam, Vector3 cellCentre, float lateral=0.55f) {
      var go = new GameObject("Summoned " + kind);
      var b = go.AddComponent<SummonBody>();
      b.cam = cam;
      b.baseCell = cellCentre;
      b.kind = kind;
      // A wide lateral offset keeps the first column; anything nearer takes the second.
      b.slot = lateral > 0.8f ? 0 : 1;
      // Build must run before SetLayer, which only reaches children that already exist. It also
      // runs while the root is still at unit scale, which BuildDragonModel relies on.
      b.Build();
      alive++;
      SetLayer(go.transform);
      SyncOverlay(cam);
      // Snap sets the rotation outright instead of easing from identity.
      b.Place(true);
      return b;
    }

    /// <summary>Lunge at a cell, out and back.</summary>
    public void Strike(Vector3 target) {
      // Setting lungeT to 0 starts the lunge that Place plays out. A second Strike mid-lunge
      // restarts it from the beginning towards the new target.
      lungeTarget = target;
      lungeT = 0f;
      if (fm != null) fm.Attack();
      if (kind == "wild beast") Sfx.Play("mroar", 0.6f, 1.3f);
    }

    /// <summary>One point, projected onto the ground — where it stands this frame.</summary>
    private Vector3 Rest() {
      // Project a fixed viewport point onto the ground.
      float x = slot == 0 ? 0.07f : 0.15f;
      // the long salamander sits a little further left
      if (kind == "salamander") x -= 0.05f;
      // Slot 0 uses viewport x 0.07 and slot 1 uses 0.15; for the salamander these become 0.02 and
      // 0.10.
      var ray = cam.ViewportPointToRay(new Vector3(x, ScreenY, 0f));
      // Only a ray pointing down by more than 0.03 is intersected. A flatter ray would meet the
      // ground very far away, and one pointing up would never meet it in front of the camera.
      if (ray.direction.y < -0.03f) {
        // Intersection with the plane y = 0. With the camera at height 1.5 and direction.y at
        // -0.3, tt is 5, so the hit is five units along the ray.
        float tt = -ray.origin.y / ray.direction.y;
        Vector3 hit = ray.origin + ray.direction * tt;
        hit.y = 0f;
        return hit;
      }
      // Degenerate aim: put it in FRONT of the party and to the left, not behind it.
      Vector3 fd = cam.transform.forward;
      fd.y = 0f;
      if (fd.sqrMagnitude < 0.01f) fd = Vector3.forward;
      fd.Normalize();
      // rt2 is fd turned 90 degrees to the right about the vertical, so subtracting it moves left;
      // for fd = (0,0,1) it is (1,0,0).
      Vector3 rt2 = new Vector3(fd.z, 0f, -fd.x);
      // The fallback stands 4.2 units ahead of the cell and 2.8 (slot 0) or 2.2 (slot 1) units to
      // the left.
      return new Vector3(baseCell.x, 0f, baseCell.z) + fd * 4.2f - rt2 * (slot == 0 ? 2.8f : 2.2f);
    }

    /// <summary>Scale with the visible height at its distance — it must look the same size from
    /// anywhere in the room.</summary>
    private void FitScale(Vector3 at) {
      // Depth along the camera's view axis, not straight-line distance, sets apparent size. It is
      // kept at least 1, so a point at or behind the camera still gives a positive size.
      float dist = Mathf.Max(1f, Vector3.Dot(at - cam.transform.position, cam.transform.forward));
      // The visible half-height at that depth is dist times tan(fov/2), so half is 26% of the full
      // visible height. Example: dist 5 and fov 60 give 0.52 × 5 × 0.577 ≈ 1.50.
      float half = 0.52f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
      // Dividing by designHeight gives the scale at which the body is that tall, so 1.50 / 2 =
      // 0.75. The clamp to 0.3–1.1 limits the scale at extreme distances.
      transform.localScale = Vector3.one * Mathf.Clamp(half / designHeight, 0.3f, 1.1f);
    }

    private void Place(bool snap) {
      // Horizontal camera forward; when the camera looks almost straight up or down it falls back
      // to world forward.
      Vector3 f = cam.transform.forward;
      f.y = 0f;
      if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
      f.Normalize();

      // Scale is fitted to the rest point before any lunge offset, so the body keeps its size
      // while lunging.
      Vector3 rest = Rest();
      FitScale(rest);

      // A 0.03 idle bob for every kind, plus a hover between 0.2 and 0.4 for the friendly spirit
      // and the air elemental.
      float bob = Mathf.Sin(Time.time * 2.2f + phase) * 0.03f
                + ((kind == "friendly spirit" || kind == "air elemental")
                   ? 0.3f + Mathf.Sin(Time.time * 1.6f + phase) * 0.1f : 0f);

      // The body first faces back towards the camera, then is yawed 80° (salamander), 70° (wild
      // beast) or 68° (others) about its vertical axis, so it is seen turned rather than head-on.
      Quaternion fc = Quaternion.LookRotation(-f) * Quaternion.Euler(0f, kind == "salamander" ? -80f : (kind == "wild beast" ? -70f : -68f), 0f);
      if (lungeT >= 0f) {
        // lungeT reaches 1 after Lunge seconds, 0.45 s, whatever the frame rate.
        lungeT += Time.deltaTime / Lunge;
        // k rises from 0 to 1 at the halfway point (0.225 s) and falls back to 0.
        float k = Mathf.Sin(Mathf.Clamp01(lungeT) * Mathf.PI);   // out and back
        Vector3 dir = new Vector3(lungeTarget.x, 0f, lungeTarget.z) - rest;
        dir.y = 0f;
        // Below 0.05 units the direction is too short to normalise, so the position and facing are
        // left unchanged.
        float d = dir.magnitude;
        // lunge towards the target, stopping a short way in front of it
        if (d > 0.05f) {
          // Travel is the distance minus 1.1, times k. Example: a target 4 units away gives 2.9
          // units at the peak; a target within 1.1 units gives no movement, though the body still
          // turns to face it.
          rest += dir.normalized * Mathf.Max(0f, d - 1.1f) * k;
          fc = Quaternion.LookRotation(dir.normalized);
        }
        // The body also rises by up to 0.15 at the peak of the lunge.
        bob += k * 0.15f;
        // The final frame uses k of about 0, so the body is back at rest when it returns to idle.
        if (lungeT >= 1f) lungeT = -1f;
      }
      if (!rotInit || snap) { curRot = fc; rotInit = true; }
      else curRot = Quaternion.Slerp(curRot, fc, 1f - Mathf.Exp(-9f * Time.deltaTime));
      transform.position = rest + Vector3.up * bob;
      transform.rotation = curRot;
    }

    private void Update() {
      // Losing the camera destroys the summon, and OnDestroy then updates the shared count.
      if (cam == null) { Destroy(gameObject); return; }
      // Synced every frame so that changes to the field of view or viewport, or a new party
      // camera, are followed.
      SyncOverlay(cam);
      Place(false);
      if (pulse != null)
        for (int i = 0; i < pulse.Length; i++) {
          // k swings between 0.5 and 1.0, at nine radians per second for the fire elemental and
          // salamander and three for the rest; adding i offsets each material so they do not pulse
          // together.
          float k = 0.75f + 0.25f * Mathf.Sin(Time.time * (kind == "fire elemental" || kind == "salamander" ? 9f : 3f) + i + phase);
          // The emission is rebuilt from pulseColor each frame rather than scaled in place, so it
          // never drifts. Every part using the material pulses with it, because Part assigns
          // sharedMaterial.
          pulse[i].SetColor("_EmissionColor", pulseColor[i] * k);
        }
      // Perlin noise gives a smooth, random-looking flicker of roughly 0.85 to 1.15 times the base
      // intensity.
      if (glow != null) glow.intensity = glowBase * (0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 6f, phase));
      if (anim != null) anim(Time.time + phase);
    }

    /// <summary>A lit material of its own, glowing when the emission colour is not black.</summary>
    private Material Mat(Color c, Color emis, float gloss = 0.15f) {
      var m = Scenery.LitUnique(c, gloss);
      // Emission is switched on only when its brightest channel exceeds 0.01, so passing black
      // gives a plain lit material. Several kinds use channels above 1.
      if (emis.maxColorComponent > 0.01f) {
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", emis);
      }
      return m;
    }

    /// <summary>
    /// Each call makes a new material on the built-in Sprites/Default shader, which shows the
    /// colour's alpha as transparency without lighting.
    /// </summary>
    private static Material Ghostly(Color c) { return new Material(Shader.Find("Sprites/Default")) { color = c }; }

    private Transform Part(PrimitiveType t, Vector3 pos, Vector3 scale, Material m,
                           Vector3? euler = null, Transform parent = null) {
      // The primitive comes with a collider, which is destroyed so that parts do not collide or
      // take raycasts.
      var p = GameObject.CreatePrimitive(t);
      Destroy(p.GetComponent<Collider>());
      // The parent defaults to the summon root, and false keeps the given position, scale and
      // rotation local to that parent.
      p.transform.SetParent(parent != null ? parent : transform, false);
      p.transform.localPosition = pos;
      p.transform.localScale = scale;
      if (euler.HasValue) p.transform.localRotation = Quaternion.Euler(euler.Value);
      // sharedMaterial uses the material as given, so parts that share one change together when
      // Update alters its emission.
      p.GetComponent<Renderer>().sharedMaterial = m;
      return p.transform;
    }

    /// <summary>
    /// Adds a point light 0.3 ahead of the root at height y and records it for the flicker. Each
    /// primitive body calls this once, since a second call would replace the recorded light.
    /// </summary>
    private void Glow(Color c, float intensity, float range, float y = 1f) {
      var L = new GameObject("Glow").AddComponent<Light>();
      L.transform.SetParent(transform, false);
      L.transform.localPosition = new Vector3(0f, y, 0.3f);
      L.type = LightType.Point;
      L.color = c;
      L.range = range;
      glowBase = L.intensity = intensity;
      glow = L;
    }

    private void Build() {
      var black = Color.black;
      switch (kind) {
        // Design heights for FitScale; the default covers the friendly spirit and any kind not
        // listed.
        case "air elemental":   designHeight = 2.0f; break;
        case "earth elemental": designHeight = 1.85f; break;
        case "water elemental": designHeight = 1.95f; break;
        case "fire elemental":  designHeight = 2.1f; break;
        case "wood spirit":     designHeight = 2.3f; break;
        case "salamander":      designHeight = 2.3f; break;
        case "wild beast":      designHeight = 2.2f; break;
        case "dragon warrior":  designHeight = 1.4f; break;
        default:                designHeight = 2.1f; break;
      }
      // If the dragon model cannot be loaded, execution continues to the second switch. That
      // switch has no dragon warrior case, so the default wisp is built, while keeping the 1.4
      // design height.
      if (kind == "dragon warrior" && BuildDragonModel()) return;
      switch (kind) {
        // ---- Air Elemental: a tall spiral of pale wind, no limbs at all ------------------
        case "air elemental": {
          // Translucent flattened spheres spiral upward, and two emissive white spheres near the
          // top are the only solid parts.
          var mat = Ghostly(new Color(0.82f, 0.93f, 1f, 0.6f));
          var core = Mat(Color.white, new Color(2.5f, 2.5f, 3f));
          var bits = new Transform[34];
          for (int i = 0; i < bits.Length; i++)
            bits[i] = Part(PrimitiveType.Sphere, Vector3.zero, new Vector3(0.2f, 0.06f, 0.2f), mat);
          Part(PrimitiveType.Sphere, new Vector3(-0.12f, 1.72f, 0.3f), Vector3.one * 0.09f, core);
          Part(PrimitiveType.Sphere, new Vector3(0.12f, 1.72f, 0.3f), Vector3.one * 0.09f, core);
          anim = t => {
            for (int i = 0; i < 34; i++) {
              // Each bit rises on a 2.5-second cycle, and i/34 spreads the bits evenly along it,
              // so the column always looks full.
              float k = Mathf.Repeat(t * 0.4f + i / 34f, 1f);            // rises and fades
              float a = i * 2.4f + t * 7f + k * 4f;                     // corkscrew
              // The radius widens from 0.1 to 0.8 as a bit rises, so the spiral flares towards the
              // top.
              float r = 0.1f + k * 0.7f;
              bits[i].localPosition = new Vector3(Mathf.Cos(a) * r, 0.08f + k * 1.85f, Mathf.Sin(a) * r);
              // Example: at k = 0.5 a bit is at height 1.005 and radius 0.45, with width
              // (0.24)(0.8) = 0.192.
              float s = (0.14f + k * 0.2f) * (1f - 0.4f * k);
              bits[i].localScale = new Vector3(s, 0.045f, s);
              bits[i].localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
            }
          };
          Glow(new Color(0.8f, 0.92f, 1f), 0.8f, 5f, 1.2f);
          return;
        }
        // ---- Earth Elemental: a squat crushing naked rock man ---------------------------
        case "earth elemental": {
          // Five lit materials; only the two magma ones are emissive and pulse.
          var rock = Mat(new Color(0.36f, 0.31f, 0.27f), black, 0.05f);
          var crack = Mat(new Color(0.25f, 0.22f, 0.2f), black, 0.05f);
          var bodyM = Mat(new Color(0.45f, 0.38f, 0.31f), black, 0.05f);
          var magma = Mat(new Color(0.9f, 0.45f, 0.1f), new Color(1.6f, 0.65f, 0.1f), 0.2f);
          var magmaGold = Mat(new Color(1f, 0.8f, 0.3f), new Color(2.4f, 1.4f, 0.2f));
          // Legs come first, then the torso block, chest, shoulders, arms and fists in mirrored
          // pairs, each tilted a little so the rock looks uneven.
          Part(PrimitiveType.Cube, new Vector3(-0.3f, 0.3f, 0f), new Vector3(0.4f, 0.6f, 0.4f), crack,
               euler: new Vector3(0, 12, 4));
          Part(PrimitiveType.Cube, new Vector3(0.3f, 0.3f, 0f), new Vector3(0.4f, 0.6f, 0.4f), crack,
               euler: new Vector3(0, -10, -4));
          Part(PrimitiveType.Cube, new Vector3(0f, 0.95f, 0f), new Vector3(0.95f, 0.75f, 0.62f), rock,
               euler: new Vector3(0, 6, 0));
          Part(PrimitiveType.Cube, new Vector3(0f, 1.2f, -0.05f), new Vector3(0.7f, 0.4f, 0.55f), bodyM,
               euler: new Vector3(8, -12, 0));
          Part(PrimitiveType.Cube, new Vector3(-0.68f, 1.25f, 0f), new Vector3(0.5f, 0.42f, 0.5f), bodyM,
               euler: new Vector3(10, 30, 15));
          Part(PrimitiveType.Cube, new Vector3(0.68f, 1.25f, 0f), new Vector3(0.5f, 0.42f, 0.5f), bodyM,
               euler: new Vector3(-10, -30, -15));
          Part(PrimitiveType.Cube, new Vector3(-0.74f, 0.72f, 0.05f), new Vector3(0.3f, 0.7f, 0.3f), crack,
               euler: new Vector3(8, 0, 6));
          Part(PrimitiveType.Cube, new Vector3(0.74f, 0.72f, 0.05f), new Vector3(0.3f, 0.7f, 0.3f), crack,
               euler: new Vector3(8, 0, -6));
          Part(PrimitiveType.Cube, new Vector3(-0.78f, 0.3f, 0.12f), new Vector3(0.46f, 0.42f, 0.46f), rock,
               euler: new Vector3(20, 25, 0));
          Part(PrimitiveType.Cube, new Vector3(0.78f, 0.3f, 0.12f), new Vector3(0.46f, 0.42f, 0.46f), rock,
               euler: new Vector3(20, -25, 0));
          // The head comes next, then two gold slits on its front face and three magma cracks on
          // the chest.
          Part(PrimitiveType.Cube, new Vector3(0f, 1.66f, 0.06f), new Vector3(0.42f, 0.36f, 0.4f), rock,
               euler: new Vector3(-6, 8, 0));
          Part(PrimitiveType.Cube, new Vector3(-0.1f, 1.7f, 0.27f), new Vector3(0.1f, 0.05f, 0.04f), magmaGold);
          Part(PrimitiveType.Cube, new Vector3(0.1f, 1.7f, 0.27f), new Vector3(0.1f, 0.05f, 0.04f), magmaGold);
          Part(PrimitiveType.Cube, new Vector3(0f, 0.95f, 0.32f), new Vector3(0.22f, 0.22f, 0.06f), magma,
               euler: new Vector3(0, 0, 45));
          Part(PrimitiveType.Cube, new Vector3(-0.3f, 1.1f, 0.32f), new Vector3(0.04f, 0.5f, 0.03f), magma,
               euler: new Vector3(0, 0, 20));
          Part(PrimitiveType.Cube, new Vector3(0.32f, 0.8f, 0.32f), new Vector3(0.04f, 0.45f, 0.03f), magma,
               euler: new Vector3(0, 0, -25));
          // pulseColor must hold each material's emission from its Mat call at the same index,
          // since Update overwrites the emission with pulseColor times k.
          pulse = new[] { magma, magmaGold };
          pulseColor = new[] { new Color(1.6f, 0.65f, 0.1f), new Color(2.4f, 1.4f, 0.2f) };
          Glow(new Color(1f, 0.55f, 0.15f), 0.9f, 4f, 1f);
          return;
        }
        // ---- Water Elemental: an oval of blue with a face and stubby arms ---------------
        case "water elemental": {
          // Two translucent sphere stacks form the body, with the emissive eyeB sphere sitting
          // inside them at (0, 1, 0).
          var oval = Ghostly(new Color(0.2f, 0.62f, 0.85f, 0.62f));
          var glossB = Ghostly(new Color(0.75f, 0.92f, 1f, 0.75f));
          var eyeB = Mat(new Color(0.1f, 0.35f, 0.9f), new Color(0.2f, 0.6f, 2f), 0.6f);
          var sparkB = Mat(Color.white, new Color(2.5f, 3f, 3f));
          var body = Part(PrimitiveType.Sphere, new Vector3(0f, 0.55f, 0f), new Vector3(1.05f, 1f, 1.05f), oval);
          var mid = Part(PrimitiveType.Sphere, new Vector3(0f, 1.15f, 0f), new Vector3(0.8f, 0.8f, 0.7f), oval);
          Part(PrimitiveType.Sphere, new Vector3(0f, 1.7f, 0.05f), new Vector3(0.5f, 0.52f, 0.5f), glossB);
          var armL = Part(PrimitiveType.Sphere, new Vector3(-0.62f, 1.1f, 0.1f), new Vector3(0.3f, 0.7f, 0.3f), oval,
                          euler: new Vector3(0, 0, 25));
          var armR = Part(PrimitiveType.Sphere, new Vector3(0.62f, 1.1f, 0.1f), new Vector3(0.3f, 0.7f, 0.3f), oval,
                          euler: new Vector3(0, 0, -25));
          Part(PrimitiveType.Sphere, new Vector3(0f, 1f, 0f), new Vector3(0.38f, 0.38f, 0.38f), eyeB);
          Part(PrimitiveType.Sphere, new Vector3(-0.1f, 1.74f, 0.24f), Vector3.one * 0.08f, sparkB);
          Part(PrimitiveType.Sphere, new Vector3(0.1f, 1.74f, 0.24f), Vector3.one * 0.08f, sparkB);
          // Two flat discs on the ground act as ripples; the first animation frame replaces their
          // scales.
          var ring1 = Part(PrimitiveType.Cylinder, new Vector3(0f, 0.03f, 0f), new Vector3(1.6f, 0.012f, 1.6f), glossB);
          var ring2 = Part(PrimitiveType.Cylinder, new Vector3(0f, 0.025f, 0f), new Vector3(1.2f, 0.012f, 1.2f), glossB);
          var drops = new Transform[9];
          for (int i = 0; i < 9; i++) drops[i] = Part(PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.1f, glossB);
          anim = t => {
            // The body and the middle sphere swell at different rates, so they do not move in
            // step.
            body.localScale = new Vector3(1.05f + 0.06f * Mathf.Sin(t * 2.5f), 1f + 0.08f * Mathf.Sin(t * 3.1f + 1f),
                                          1.05f + 0.06f * Mathf.Sin(t * 2.5f + 2f));
            mid.localScale = new Vector3(0.8f, 0.8f + 0.06f * Mathf.Sin(t * 3.7f), 0.7f);
            armL.localRotation = Quaternion.Euler(0f, 0f, 25f + Mathf.Sin(t * 2f) * 10f);
            armR.localRotation = Quaternion.Euler(0f, 0f, -25f - Mathf.Sin(t * 2.2f) * 10f);
            // Each ripple grows from 0.6 to 1.6 over 2 seconds and then jumps back; the half-cycle
            // offset keeps one ripple large while the other is small.
            float g = 0.6f + Mathf.Repeat(t * 0.5f, 1f) * 1.0f;
            float g2 = 0.6f + Mathf.Repeat(t * 0.5f + 0.5f, 1f) * 1.0f;
            ring1.localScale = new Vector3(g, 0.012f, g);
            ring2.localScale = new Vector3(g2, 0.012f, g2);
            for (int i = 0; i < 9; i++) {
              // Nine drops orbit at radius 0.85, each 0.7 rad behind the last, bobbing between
              // heights 0.35 and 1.05.
              float a = t * 2.2f + i * 0.7f;
              drops[i].localPosition = new Vector3(Mathf.Cos(a) * 0.85f, 0.7f + 0.35f * Mathf.Sin(t * 1.3f + i),
                                                   Mathf.Sin(a) * 0.85f);
            }
          };
          pulse = new[] { eyeB };
          pulseColor = new[] { new Color(0.2f, 0.6f, 2f) };
          Glow(new Color(0.3f, 0.65f, 1f), 1f, 4.5f, 1f);
          return;
        }
        // ---- Fire Elemental: a flame spirit ringed by flickering blades -----------------
        case "fire elemental": {
          // Four emissive materials; three of them pulse at the fast fire rate in Update, while
          // the eye material stays steady.
          var orange = Mat(new Color(1f, 0.5f, 0.06f), new Color(1.8f, 0.7f, 0.08f), 0.3f);
          var flame = Mat(new Color(1f, 0.72f, 0.2f), new Color(2.2f, 1.2f, 0.25f), 0.3f);
          var dark = Mat(new Color(0.5f, 0.08f, 0.02f), new Color(0.9f, 0.14f, 0.02f), 0.3f);
          var eyeF = Mat(new Color(0.9f, 0.05f, 0.03f), new Color(3.2f, 0.12f, 0.05f), 0.15f);
          // dark body under an orange mantle
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.8f, 0f), new Vector3(0.85f, 1f, 0.72f), dark);   // torso
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.95f, 0.02f), new Vector3(0.66f, 0.85f, 0.56f), orange);
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.9f, 0.14f), new Vector3(0.36f, 0.5f, 0.3f), flame);  // flame core
          Part(PrimitiveType.Sphere, new Vector3(0f, 1.62f, 0.03f), new Vector3(0.46f, 0.46f, 0.44f), orange);
          Part(PrimitiveType.Sphere, new Vector3(-0.1f, 1.66f, 0.2f), new Vector3(0.1f, 0.07f, 0.05f), eyeF);
          Part(PrimitiveType.Sphere, new Vector3(0.1f, 1.66f, 0.2f), new Vector3(0.1f, 0.07f, 0.05f), eyeF);
          Part(PrimitiveType.Cube, new Vector3(0f, 1.5f, 0.21f), new Vector3(0.2f, 0.035f, 0.04f), eyeF);
          // arms and flaming fists
          Part(PrimitiveType.Sphere, new Vector3(-0.55f, 0.95f, 0.05f), new Vector3(0.22f, 0.7f, 0.22f), orange,
               euler: new Vector3(0, 0, 25));
          Part(PrimitiveType.Sphere, new Vector3(0.55f, 0.95f, 0.05f), new Vector3(0.22f, 0.7f, 0.22f), orange,
               euler: new Vector3(0, 0, -25));
          Part(PrimitiveType.Sphere, new Vector3(-0.72f, 0.58f, 0.08f), Vector3.one * 0.26f, flame);      // fist
          Part(PrimitiveType.Sphere, new Vector3(0.72f, 0.58f, 0.08f), Vector3.one * 0.26f, flame);       // fist
          // blades and baseY stay parallel: baseY holds each flame's rest y-scale, which the
          // animation multiplies.
          var blades = new System.Collections.Generic.List<Transform>();
          var baseY = new System.Collections.Generic.List<float>();
          for (int i = 0; i < 12; i++) {
            // Twelve blades spaced 0.52 rad apart, the last at 5.72 rad, reach almost all the way
            // round an ellipse 0.4 wide by 0.34 deep.
            float a = i * 0.52f;
            // Heights cycle through 0.8, 1.05 and 1.3 with base heights 0.75, 0.97 and 1.19, in
            // alternating orange and dark.
            float h = 0.8f + 0.25f * (i % 3);
            // blades lean outward
            var b = Part(PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * 0.4f, 0.75f + (i % 3) * 0.22f,
                                                          Mathf.Sin(a) * 0.34f),
                         new Vector3(0.14f, h, 0.05f), i % 2 == 0 ? orange : dark,
                         euler: new Vector3(-Mathf.Sin(a) * 28f, a * Mathf.Rad2Deg,
                                            -Mathf.Cos(a) * 28f));
            blades.Add(b); baseY.Add(h);
          }
          // three flame tongues on top of the head
          for (int i = 0; i < 3; i++) {
            // Tongues stand at x -0.15, 0 and 0.15 with heights 0.38, 0.5 and 0.38, the outer ones
            // tilted ±20°; adding them to the lists makes them flicker with the blades.
            var b = Part(PrimitiveType.Cube, new Vector3((i - 1) * 0.15f, 2f, 0f),
                         new Vector3(0.1f, 0.5f - Mathf.Abs(i - 1) * 0.12f, 0.05f), orange,
                         euler: new Vector3(0f, 0f, (1 - i) * 20f));
            blades.Add(b); baseY.Add(0.5f - Mathf.Abs(i - 1) * 0.12f);
          }
          var embers = new Transform[10];
          for (int i = 0; i < 10; i++) embers[i] = Part(PrimitiveType.Sphere, Vector3.zero,
                                               Vector3.one * 0.06f, flame);
          anim = t => {
            for (int i = 0; i < blades.Count; i++) {
              var lp = blades[i].localScale;
              // Each flame's height swings between 0.8 and 1.2 of its rest value at ten radians
              // per second, offset per index.
              blades[i].localScale = new Vector3(lp.x,
                                                 baseY[i] * (0.8f + 0.4f * Mathf.Sin(t * 10f + i * 1.9f)), lp.z);
            }
            for (int i = 0; i < 10; i++) {
              // Each ember rises from 0.6 to 2.3 over about 1.67 s and shrinks from 0.07 to
              // nothing, then restarts at the bottom.
              float k = Mathf.Repeat(t * 0.6f + i * 0.37f, 1f);
              embers[i].localPosition = new Vector3(Mathf.Sin(i * 3.1f + t) * (0.3f + k * 0.2f),
                                                    0.6f + k * 1.7f, Mathf.Cos(i * 2.3f + t) * 0.25f);
              embers[i].localScale = Vector3.one * 0.07f * (1f - k);
            }
          };
          pulse = new[] { orange, flame, dark };
          pulseColor = new[] { new Color(1.8f, 0.7f, 0.08f), new Color(2.2f, 1.2f, 0.25f), new Color(0.9f, 0.14f, 0.02f) };
          Glow(new Color(1f, 0.5f, 0.15f), 1.8f, 6f, 1.1f);
          return;
        }
        // ---- Salamander: a red segmented lizard with a flame tail -----------------------
        case "salamander": {
          // Eight spheres run from z 0.7 back to -1.26 in alternating body and tail materials,
          // followed by the head, eyes, legs, a ridge of fins and a tail tip.
          var lizard = Mat(new Color(0.7f, 0.2f, 0.06f), new Color(0.45f, 0.1f, 0.02f), 0.4f);
          var tailMat = Mat(new Color(1f, 0.6f, 0.15f), new Color(1.2f, 0.5f, 0.05f), 0.3f);
          var eyeS = Mat(new Color(1f, 1f, 0.6f), new Color(2.5f, 2.5f, 1f), 0.15f);
          var seg = new Transform[8];
          for (int i = 0; i < 8; i++) {
            // The widths taper: 0.55 for the first segment, then 0.455 down to 0.185 for the
            // eighth.
            float w = i == 0 ? 0.55f : 0.5f - i * 0.045f;
            seg[i] = Part(PrimitiveType.Sphere, new Vector3(0f, 0.3f, 0.7f - i * 0.28f),
                          new Vector3(w * 0.95f, w * 0.7f, w * 1.1f), i % 2 == 0 ? lizard : tailMat);
          }
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.34f, 1f), new Vector3(0.4f, 0.3f, 0.5f), lizard);
          Part(PrimitiveType.Sphere, new Vector3(-0.12f, 0.44f, 1.18f), Vector3.one * 0.08f, eyeS);
          Part(PrimitiveType.Sphere, new Vector3(0.12f, 0.44f, 1.18f), Vector3.one * 0.08f, eyeS);
          // Four legs: the outer loop picks the side and the inner loop picks the front or back
          // position, each tilted 40° about z.
          foreach (float s in new[] { -1f, 1f }) foreach (float z in new[] { 0.45f, -0.35f })
            Part(PrimitiveType.Capsule, new Vector3(s * 0.34f, 0.14f, z), new Vector3(0.12f, 0.2f, 0.12f), lizard,
                 euler: new Vector3(0, 0, s * 40f));
          for (int i = 0; i < 6; i++)
            Part(PrimitiveType.Cube, new Vector3(0f, 0.55f, 0.6f - i * 0.3f), new Vector3(0.04f, 0.16f, 0.1f), tailMat,
                 euler: new Vector3(20, 0, 0));
          var tip = Part(PrimitiveType.Sphere, new Vector3(0f, 0.3f, -1.6f), new Vector3(0.22f, 0.3f, 0.22f), tailMat);
          anim = t => {
            // writhing: each body segment rolls side to side with the next
            for (int i = 1; i < 8; i++) {
              var p = seg[i].localPosition;
              seg[i].localPosition = new Vector3(Mathf.Sin(t * 4f + i * 0.8f) * 0.035f * i, p.y, p.z);
            }
            // The tip continues the wave as index 8 and flickers in height and scale; the
            // animation sets its z to -1.7.
            tip.localPosition = new Vector3(Mathf.Sin(t * 4f + 8 * 0.8f) * 0.035f * 8f,
                                            0.34f + 0.06f * Mathf.Sin(t * 10f), -1.7f);
            tip.localScale = new Vector3(0.22f, 0.3f + 0.1f * Mathf.Sin(t * 12f), 0.22f);
          };
          pulse = new[] { lizard, tailMat };
          pulseColor = new[] { new Color(0.45f, 0.1f, 0.02f), new Color(1.2f, 0.5f, 0.05f) };
          Glow(new Color(1f, 0.5f, 0.2f), 1f, 4f, 0.5f);
          return;
        }
        // ---- Wild Beast: dark beast with pale fangs and a spined back -------------------
        case "wild beast": {
          // Only the eye material is emissive, and no pulse list is set, so only the light
          // flickers.
          var fur = Mat(new Color(0.2f, 0.14f, 0.11f), black, 0.05f);
          var fang = Mat(new Color(0.5f, 0.2f, 0.08f), black, 0.05f);
          var facem = Mat(new Color(0.1f, 0.07f, 0.06f), black, 0.05f);
          var whiteEye = Mat(new Color(1f, 0.2f, 0.1f), new Color(2.5f, 0.3f, 0.1f), 0.15f);
          var heart = Mat(new Color(0.95f, 0.92f, 0.8f), black, 0.3f);
          // Body, chest and head run forward along positive z, followed by a muzzle, two small
          // cubes in the heart material below it, two ears and two eyes.
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.75f, -0.1f), new Vector3(0.62f, 0.62f, 1.25f), fur);   // body
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.85f, 0.5f), new Vector3(0.7f, 0.74f, 0.7f), fur);  // chest
          Part(PrimitiveType.Sphere, new Vector3(0f, 1.1f, 0.88f), new Vector3(0.48f, 0.46f, 0.55f), fur);
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.98f, 1.25f), new Vector3(0.24f, 0.2f, 0.4f), facem);
          Part(PrimitiveType.Cube, new Vector3(-0.07f, 0.84f, 1.38f), new Vector3(0.04f, 0.14f, 0.04f), heart);
          Part(PrimitiveType.Cube, new Vector3(0.07f, 0.84f, 1.38f), new Vector3(0.04f, 0.14f, 0.04f), heart);
          Part(PrimitiveType.Cube, new Vector3(-0.17f, 1.4f, 0.8f), new Vector3(0.1f, 0.26f, 0.08f), facem,
               euler: new Vector3(0, 0, 15));
          Part(PrimitiveType.Cube, new Vector3(0.17f, 1.4f, 0.8f), new Vector3(0.1f, 0.26f, 0.08f), facem,
               euler: new Vector3(0, 0, -15));
          Part(PrimitiveType.Sphere, new Vector3(-0.13f, 1.18f, 1.12f), Vector3.one * 0.07f, whiteEye);
          Part(PrimitiveType.Sphere, new Vector3(0.13f, 1.18f, 1.12f), Vector3.one * 0.07f, whiteEye);
          // spines down the back
          for (int i = 0; i < 7; i++)
            Part(PrimitiveType.Cube, new Vector3(0f, 1.2f - i * 0.05f, 0.7f - i * 0.28f),
                 new Vector3(0.08f, 0.3f - i * 0.02f, 0.14f), fang,
                 euler: new Vector3(-25f + i * 8f, 0, 0));
          // four quadruped legs
          foreach (float s in new[] { -1f, 1f })
            foreach (float z in new[] { -0.55f, 0.55f }) {
              // Each leg is a capsule, with a flattened sphere just ahead of it as a paw.
              Part(PrimitiveType.Capsule, new Vector3(s * 0.26f, 0.3f, z), new Vector3(0.17f, 0.32f, 0.17f), facem);
              Part(PrimitiveType.Sphere, new Vector3(s * 0.26f, 0.03f, z + 0.06f), new Vector3(0.2f, 0.1f, 0.26f), facem);
            }
          // a three-part tail behind
          var tail = new Transform[3];
          // Three tail capsules climb and trail back, each thinner than the last and pitched
          // further up.
          for (int i = 0; i < 3; i++) {
            tail[i] = Part(PrimitiveType.Capsule, new Vector3(0f, 0.95f + i * 0.12f, -0.8f - i * 0.22f),
                           new Vector3(0.12f - i * 0.02f, 0.26f, 0.12f - i * 0.02f), fur,
                           euler: new Vector3(60 + i * 12f, 0, 0));
          }
          anim = t => {
            for (int i = 0; i < 3; i++) {
              // The sway grows with each section, 0.1, 0.2 and 0.3, so the tip swings most.
              tail[i].localPosition = new Vector3(Mathf.Sin(t * 3f + i) * 0.1f * (i + 1), 0.95f + i * 0.12f,
                                                  -0.8f - i * 0.22f);
            }
          };
          Glow(new Color(1f, 0.25f, 0.1f), 0.6f, 3.5f, 1f);
          return;
        }
        // ---- Wood Spirit: a bark trunk and head, thin wooden arms, green glowing eyes
        // and a crown of leaves -----------------------------------------------------------
        case "wood spirit": {
          // Lit bark and leaf materials, with only the eyes strongly emissive; no pulse list is
          // set.
          var bark = Mat(new Color(0.32f, 0.21f, 0.13f), black, 0.05f);
          var woodenArm = Mat(new Color(0.22f, 0.15f, 0.1f), black, 0.05f);
          var shadow = Mat(new Color(0.28f, 0.62f, 0.22f), new Color(0.04f, 0.2f, 0.03f), 0.2f);
          var eyeW = Mat(new Color(0.8f, 1f, 0.5f), new Color(1.8f, 2.6f, 0.8f), 0.15f);
          // four wooden roots splayed at the base
          for (int i = 0; i < 4; i++) {
            // Roots sit at 0.5 rad plus quarter turns, each tipped 50° from vertical.
            float a = i * 1.57f + 0.5f;
            Part(PrimitiveType.Capsule, new Vector3(Mathf.Cos(a) * 0.3f, 0.1f, Mathf.Sin(a) * 0.3f),
                 new Vector3(0.14f, 0.3f, 0.14f), woodenArm,
                 euler: new Vector3(Mathf.Sin(a) * 50f, 0, -Mathf.Cos(a) * 50f));
          }
          // the trunk, then a small head
          Part(PrimitiveType.Cylinder, new Vector3(0f, 0.5f, 0f), new Vector3(0.62f, 0.38f, 0.58f), bark);
          Part(PrimitiveType.Cylinder, new Vector3(0f, 1.1f, 0f), new Vector3(0.5f, 0.38f, 0.46f), woodenArm,
               euler: new Vector3(0, 20, 0));
          var head = Part(PrimitiveType.Sphere, new Vector3(0f, 1.7f, 0.05f), new Vector3(0.55f, 0.5f, 0.5f), bark);
          // glowing eyes and a wooden mouth
          Part(PrimitiveType.Sphere, new Vector3(-0.12f, 1.74f, 0.27f), new Vector3(0.1f, 0.07f, 0.05f), eyeW);
          Part(PrimitiveType.Sphere, new Vector3(0.12f, 1.74f, 0.27f), new Vector3(0.1f, 0.07f, 0.05f), eyeW);
          Part(PrimitiveType.Cube, new Vector3(0f, 1.58f, 0.27f), new Vector3(0.2f, 0.04f, 0.04f), woodenArm);
          // thin bark arms
          var armL = Part(PrimitiveType.Cylinder, new Vector3(-0.55f, 1.2f, 0.1f), new Vector3(0.1f, 0.4f, 0.1f), bark,
                          euler: new Vector3(0, 0, 55));
          var armR = Part(PrimitiveType.Cylinder, new Vector3(0.55f, 1.2f, 0.1f), new Vector3(0.1f, 0.4f, 0.1f), bark,
                          euler: new Vector3(0, 0, -55));
          // leafy tufts at the hands
          Part(PrimitiveType.Sphere, new Vector3(-0.92f, 1.5f, 0.1f), Vector3.one * 0.3f, shadow);
          Part(PrimitiveType.Sphere, new Vector3(0.92f, 1.5f, 0.1f), Vector3.one * 0.3f, shadow);
          for (int i = 0; i < 7; i++) {
            float a = i * 0.9f;                                            // crown of leaves above the head
            Part(PrimitiveType.Sphere, new Vector3(Mathf.Cos(a) * 0.3f, 2.05f + (i % 2) * 0.1f, Mathf.Sin(a) * 0.3f),
                 Vector3.one * (0.28f + (i % 3) * 0.04f), shadow);
          }
          anim = t => {
            // The arms swing ±12° at slightly different rates, and the head turns ±12° slowly.
            armL.localRotation = Quaternion.Euler(0f, 0f, 55f + Mathf.Sin(t * 1.8f) * 12f);
            armR.localRotation = Quaternion.Euler(0f, 0f, -55f - Mathf.Sin(t * 1.5f) * 12f);
            head.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * 0.9f) * 12f, 0f);
          };
          Glow(new Color(0.5f, 1f, 0.4f), 0.7f, 4f, 1.4f);
          return;
        }
        // ---- Friendly Spirit (and any other kind): a pale wisp with a gold halo and
        // circling orbs -------------------------------------------------------------------
        default: {
          // This body is also built for the dragon warrior when its model cannot be loaded.
          var wispM = Ghostly(new Color(0.82f, 0.9f, 1f, 0.8f));
          var bandM = Mat(new Color(0.8f, 0.88f, 1f), new Color(0.35f, 0.45f, 0.7f), 0.5f);
          var faceM = Mat(new Color(0.08f, 0.08f, 0.18f), black, 0.1f);
          var button = Mat(new Color(1f, 0.9f, 0.5f), new Color(2f, 1.6f, 0.5f), 0.4f);
          Part(PrimitiveType.Sphere, new Vector3(0f, 1.55f, 0f), new Vector3(0.75f, 0.7f, 0.7f), bandM);   // head
          var skirt = new Transform[7];
          Part(PrimitiveType.Sphere, new Vector3(0f, 0.95f, 0f), new Vector3(0.95f, 1f, 0.85f), wispM);    // body
          // the wisp tail hangs in drifting tongues
          for (int i = 0; i < 7; i++) {
            // Seven tongues spaced 2π/7 apart on an ellipse 0.42 by 0.38.
            float a = i / 7f * 6.28f;
            skirt[i] = Part(PrimitiveType.Sphere, new Vector3(Mathf.Cos(a) * 0.42f, 0.4f, Mathf.Sin(a) * 0.38f),
                            new Vector3(0.34f, 0.55f, 0.34f), wispM);
          }
          // dark eyes and mouth
          Part(PrimitiveType.Sphere, new Vector3(-0.17f, 1.6f, 0.3f), new Vector3(0.1f, 0.15f, 0.06f), faceM);
          Part(PrimitiveType.Sphere, new Vector3(0.17f, 1.6f, 0.3f), new Vector3(0.1f, 0.15f, 0.06f), faceM);
          Part(PrimitiveType.Sphere, new Vector3(0f, 1.42f, 0.33f), new Vector3(0.18f, 0.06f, 0.05f), faceM);
          var armL = Part(PrimitiveType.Capsule, new Vector3(-0.55f, 1.1f, 0.1f), new Vector3(0.16f, 0.32f, 0.16f), wispM,
                          euler: new Vector3(0, 0, 50));
          var armR = Part(PrimitiveType.Capsule, new Vector3(0.55f, 1.1f, 0.1f), new Vector3(0.16f, 0.32f, 0.16f), wispM,
                          euler: new Vector3(0, 0, -50));
          var ring = Part(PrimitiveType.Cylinder, new Vector3(0f, 2.05f, 0f), new Vector3(0.55f, 0.025f, 0.55f), button);  // halo
          // Five orbs 1.26 rad apart, about a fifth of a turn.
          var orbs = new Transform[5];
          for (int i = 0; i < 5; i++)
            orbs[i] = Part(PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.09f, button);
          anim = t => {
            for (int i = 0; i < 7; i++) {       // the tail drifts
              var p = skirt[i].localPosition;
              skirt[i].localPosition = new Vector3(p.x, 0.4f + Mathf.Sin(t * 3f + i) * 0.1f, p.z);
            }
            armL.localRotation = Quaternion.Euler(0f, 0f, 50f + Mathf.Sin(t * 2.4f) * 14f);
            armR.localRotation = Quaternion.Euler(0f, 0f, -50f - Mathf.Sin(t * 2.1f) * 14f);
            ring.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.5f) * 8f, 0f, 0f);
            for (int i = 0; i < 5; i++) {       // orbs circle the spirit
              // The orbs circle at radius 0.8 and rise and fall between heights 0.5 and 1.5.
              float a = t * 1.6f + i * 1.26f;
              orbs[i].localPosition = new Vector3(Mathf.Cos(a) * 0.8f, 1f + Mathf.Sin(t + i) * 0.5f, Mathf.Sin(a) * 0.8f);
            }
          };
          pulse = new[] { bandM, button };
          pulseColor = new[] { new Color(0.35f, 0.45f, 0.7f), new Color(2f, 1.6f, 0.5f) };
          Glow(new Color(0.7f, 0.8f, 1f), 0.9f, 4.5f, 1.2f);
          return;
        }
      }
    }

    /// <summary>Build the Dragon Warrior from the rigged foe model, scaled to a fixed size and
    /// set down with its lowest vertex on the ground.</summary>
    bool BuildDragonModel() {
      // Tries the three catalogue keys in order and keeps the first entry that has a prefab; with
      // no catalogue, every lookup gives null.
      var cat = FoeModels.Get();
      FoeModels.Entry e = null;
      foreach (string key in new[] {
        "Dragon_Usurper_Red", "Dragon_Usurper_Purple", "Dragon_TerrorBringer_Red"}) {
        e = cat != null ? cat.Find(key) : null;
        if (e != null && e.prefab != null) break;
        e = null;
      }
      // Fall back to the bestiary's own model for the Dragon Warrior.
      if (e == null) { float _h; e = Foe3D.ModelFor(Bestiary.DragonWarrior, out _h); }
      // Returning false makes Build go on to its default body.
      if (e == null || e.prefab == null) return false;
      var go = Object.Instantiate(e.prefab, transform);
      // Position, rotation and scale are reset so that the bounds below are measured with the
      // model at the root and at unit scale.
      go.transform.localPosition = Vector3.zero;
      go.transform.localRotation = Quaternion.identity;
      go.transform.localScale = Vector3.one;
      FoeModels.FixShaders(go, e);
      fm = FoeModel.Attach(go, e, Random.value * 2f);
      // Bounds are taken after Pose, so they are those of the posed model.
      fm.Pose();

      bool any = false;
      var b = default(Bounds);
      // The union of every renderer's world bounds; with no renderers, the model keeps unit scale
      // at the root.
      foreach (var r in go.GetComponentsInChildren<Renderer>()) {
        if (!any) { b = r.bounds; any = true; }
        else b.Encapsulate(r.bounds);
      }
      if (any) {
        float size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // A near-zero size is treated as 1.8 to avoid dividing by almost nothing.
        if (size < 0.01f) size = 1.8f;
        // The largest extent is fitted to 2.6 units, so a model 5.2 units across gets scale 0.5.
        float fitScale = 2.6f / size;
        // Lowest vertex height relative to the root, measured at unit model scale.
        float lowestY = FoeActor.LowestVertexY(go, b.min.y, false) - transform.position.y;
        // During Create this runs before Place, so the root scale is still 1; the clamp keeps the
        // division finite.
        float parentScale = Mathf.Max(0.01f, transform.localScale.y);
        go.transform.localScale = Vector3.one * fitScale;
        // Scaling about the pivot moves the lowest point to lowestY × fitScale, so lifting by the
        // negative of that puts it at ground level. For example, lowestY -0.4 with scale 0.5 lifts
        // the model by 0.2.
        go.transform.localPosition = new Vector3(0f, -lowestY * fitScale / parentScale, 0f);
      }
      return true;
    }
  }
}
