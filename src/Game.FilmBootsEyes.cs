using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
public partial class Game : MonoBehaviour
{
    // --- The Yellow Mud Toad: the Priest tells the city how they sealed its leak, and the
    //     King's Boots are waiting in the idol's mouth -------------------------------------
    IEnumerator FilmBoots()
    {
        FilmBegin("boots", true, 1);

        var swamp = new Color(0.62f, 0.56f, 0.34f);
        RenderSettings.fogColor = swamp;
        RenderSettings.fogDensity = 0.012f;
        RenderSettings.ambientLight = new Color(0.56f, 0.52f, 0.4f);
        // The background is the fog colour, so the edge of the mud disc fades into the sky.
        cam.backgroundColor = swamp;
        var mud = FilmRock(new Color(0.62f, 0.5f, 0.2f), 6, 14f);
        mud.SetFloat("_Glossiness", 0.55f);
        var hut = FilmRock(new Color(0.72f, 0.6f, 0.3f), 9, 2f);
        var thatch = FilmRock(new Color(0.5f, 0.42f, 0.2f), 12, 3f);
        var stone = FilmStone(new Color(0.55f, 0.5f, 0.42f), 3, 10f, 3f);
        var idol = FilmRock(new Color(0.85f, 0.68f, 0.16f), 17, 5f);
        idol.SetFloat("_Glossiness", 0.45f);
        var dark = FilmMat(new Color(0.05f, 0.04f, 0.03f), 0.1f, 0f);
        var goldGlow = FilmGlow(new Color(1f, 0.8f, 0.25f), 0f);

        PitObj("Mud flats", FR, FilmDisc(160f, 0f, 40, 8f), mud);
        // golden morning light
        FilmSun(new Vector3(50f, 215f, 0f), new Color(1f, 0.92f, 0.7f), 1.0f);

        // reed huts strung out across the flat
        var rng = new System.Random(78);
        for (int i = 0; i < 11; i++)
        {
            // The half-step offset keeps any hut from sitting exactly on the axis. With 11 slots,
            // i = 0, 5 and 10 fall inside the road band (|sin| about 0.28, 0 and 0.28), leaving
            // eight huts.
            float ang = (i + 0.5f) / 11f * Mathf.PI * 2f;
            if (Mathf.Abs(Mathf.Sin(ang)) < 0.3f) continue; // keep the approach road clear
            // The generator is drawn from only for huts that are kept, so changing the skip rule
            // reshuffles every later hut. The fixed seed gives the same layout on every run.
            float dist = 15f + (float)rng.NextDouble() * 9f;
            float rad = 2.2f + (float)rng.NextDouble() * 1.2f;
            var at = new Vector3(Mathf.Sin(ang) * dist, 0f, 4f + Mathf.Cos(ang) * dist);
            PitObj("Hut", FR, PitCone(rad, rad * 0.92f, 0f, 2.4f, 14, false, false, 4f), hut).transform.localPosition = at;
            PitObj("Hut roof", FR, PitCone(rad * 1.35f, 0.1f, 2.2f, 4.6f, 14, true, false, 4f), thatch).transform.localPosition = at;
        }

        // The Yellow Mud Toad itself, behind the priest
        var toad = new GameObject("The Yellow Mud Toad").transform;
        toad.SetParent(FR, false);
        toad.localPosition = new Vector3(0f, 0f, 12f);
        FilmBox(new Vector3(0f, 0.4f, 0f), new Vector3(8f, 0.8f, 8.6f), stone, toad); // its plinth
        FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 3f, 0.6f), new Vector3(6f, 4.2f, 6.6f), idol, toad); // body
        FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 4.3f, -2.3f), new Vector3(4.4f, 2.8f, 3.6f), idol, toad); // head
        foreach (float side in new[] { -1f, 1f })
        {
            FilmPrim(PrimitiveType.Sphere, new Vector3(side * 1.45f, 5.5f, -2.9f), Vector3.one * 1.15f, idol, toad); // bulging eye
            FilmPrim(PrimitiveType.Sphere, new Vector3(side * 1.45f, 5.55f, -3.3f), new Vector3(0.7f, 0.5f, 0.4f), goldGlow, toad); // gold pupil
            FilmPrim(PrimitiveType.Sphere, new Vector3(side * 2.6f, 1.3f, -2.4f), new Vector3(1.7f, 1.5f, 2.6f), idol, toad); // front leg
            FilmPrim(PrimitiveType.Sphere, new Vector3(side * 3f, 1.6f, 1.8f), new Vector3(2.4f, 2.2f, 3.6f), idol, toad);  // hind leg
        }
        var mouth = FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 3.75f, -3.75f), new Vector3(3f, 0.22f, 0.9f), dark, toad);
        var toadLight = FilmLight(new Vector3(0f, 4.5f, 6.5f), new Color(1f, 0.8f, 0.3f), 22f, 0f);

        // the city wall, and the crack the swamp leaks in through
        FilmBox(new Vector3(-11f, 1.6f, 3f), new Vector3(1.2f, 3.2f, 20f), stone, null);
        // The wall's inner face is at x = -10.4, so this thin crack stands just proud of it.
        FilmBox(new Vector3(-10.38f, 0.9f, 3f), new Vector3(0.06f, 1.8f, 0.5f), dark, null);
        var leak = FilmMotes(new Vector3(-10.2f, 0.7f, 3f), new Color(0.5f, 0.38f, 0.12f), 260f, 0.30f, 4.5f, 0.5f, 0.9f, 1.4f);
        // Particle modules are struct handles that write through to the system. The lambda later
        // captures leakEm to throttle the flow.
        var leakEm = leak.emission;
        var leakShape = leak.shape;
        leakShape.shapeType = ParticleSystemShapeType.Cone;
        leakShape.angle = 22f;
        leakShape.rotation = new Vector3(-15f, 90f, 0f); // pouring inward, into the city
        leak.GetComponent<ParticleSystemRenderer>().sharedMaterial =
            PitSprite(PitGlowTex(), new Color(0.75f, 0.6f, 0.3f, 1f), 3090);
        var pool = PitObj("Mud pool", FR, FilmDisc(1f, 0f, 24, 0f), FilmMat(new Color(0.4f, 0.3f, 0.1f), 0.8f, 0f));
        pool.transform.localPosition = new Vector3(-8.6f, 0.03f, 3f);
        pool.transform.localScale = new Vector3(2.2f, 1f, 2.6f);
        // and the conjured wall: a translucent slab that rises out of the mud to plug the crack
        var slab = FilmBox(new Vector3(-10.25f, -2.2f, 3f), new Vector3(0.3f, 3f, 2.2f), PitSprite(Texture2D.whiteTexture, new Color(0.65f, 0.85f, 1f, 0.55f), 3080), null);

        // the Priest, before the idol, and five of his people from the flat: the crowd the
        // camera keeps cutting back to, cheering when it's over
        FilmActor("Priest", "BRB_Druid_A_tan", new Vector3(-3.2f, 0f, 5.4f), 240f, 1.85f);
        string[] folk = { "FolkA", "FolkB", "FolkC", "FolkD", "FolkE" };
        string[] mass = { "BRB_Worker_tan", "BRB_Worker_brown", "BRB_Worker_green", "BRB_Worker_tan", "BRB_Worker_white" };
        Vector3[] fpos = { new Vector3(-5.9f, 0f, 6.5f), new Vector3(-7.2f, 0f, 7.5f), new Vector3(-5.6f, 0f, 8.3f), new Vector3(-7.4f, 0f, 9.4f), new Vector3(-5.9f, 0f, 10.3f) };
        // Each villager turns 7° further than the last, and heights cycle through 1.7, 1.76 and
        // 1.82.
        for (int i = 0; i < 5; i++) FilmActor(folk[i], mass[i], fpos[i], 215f + i * 7f, 1.7f + (i % 3) * 0.06f);
        var heroes = FilmParty(new Vector3(-5.6f, 0f, 0.6f), -70f);

        FilmNote("The City of the Yellow Mud Toad is sinking: the swamp is coming in through its foundations.");
        yield return FilmDolly(6.5f, new Vector3(9f, 6f, -12f), new Vector3(-4f, 2f, 8f), new Vector3(-2f, 2.2f, -4.5f), new Vector3(-9.5f, 1f, 3f), 60f, 52f);
        FilmNote();
        FilmCam(new Vector3(-6.2f, 1.6f, -1.6f), new Vector3(-10.2f, 1.1f, 3f), 46f);
        yield return FilmSay(null, FilmHeroName() + " stands on the fissure, faces the flood, and speaks the words of Create Wall.");
        Sfx.Play("buff", 0.8f, 0.7f);
        FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.8f, 1.3f);
        yield return FilmRun(2.6f, k =>
        {
            float e = Ease(k);
            // It rises from -2.2 to 1.5, which leaves it spanning the ground up to 3. Its x span
            // (-10.4 to -10.1) covers both the crack and the leak emitter.
            slab.transform.localPosition = new Vector3(-10.25f, Mathf.Lerp(-2.2f, 1.5f, e), 3f);
            // This must start from the same 260 the emitter was created with, or the flow jumps
            // when the spell begins.
            leakEm.rateOverTime = 260f * (1f - e);
            // The shake fades linearly with k, not with the eased value.
            filmShake = 0.03f * (1f - k);
        });
        // the leak is sealed, and the city lets out its cheer
        filmWhite = 0.3f;
        Sfx.Play("levelup", 0.6f, 1.2f);
        // Folk whose model isn't found are skipped.
        foreach (var f in folk) { var fm = FilmModel(f); if (fm != null) fm.Cheer(true, UnityEngine.Random.value); }
        var cheer = FilmSound("CROWD_Cheer_On_01_mono_loop", 0.3f, 1.0f, true); // its own clip: the flat's crowd calling back
        FilmCam(new Vector3(-0.6f, 1.6f, 2.6f), new Vector3(-3.2f, 1.5f, 5.6f), 46f);
        yield return FilmSay("PRIEST OF THE MUD TOAD", "\"The leak is sealed, and the city stands. The Toad pays its debts, strangers. It has kept these since before the mud was yellow.\"");
        // The loop keeps playing at 40% for the rest of the scene. It may be null, hence the
        // check.
        if (cheer != null) cheer.volume *= 0.4f;

        // The King's Boots: a pair of golden boots, oversized against this camera's distance
        // so they read, and held aloft so they stay in frame for the flight that follows
        var boots = new GameObject("Golden Boots").transform;
        boots.SetParent(FR, false);
        var gold = FilmGlow(new Color(0.95f, 0.72f, 0.18f), 0.45f);
        gold.SetFloat("_Glossiness", 0.8f);
        gold.SetFloat("_Metallic", 0.8f);
        foreach (var side in new float[] { -1f, 1f })
        {
            FilmBox(new Vector3(side * 0.16f, 0.05f, 0.07f), new Vector3(0.15f, 0.1f, 0.34f), gold, boots);       // sole
            FilmBox(new Vector3(side * 0.16f, 0.26f, -0.04f), new Vector3(0.14f, 0.36f, 0.15f), gold, boots);     // ankle
            FilmBox(new Vector3(side * 0.16f, 0.45f, -0.04f), new Vector3(0.18f, 0.06f, 0.19f), gold, boots);     // upper rim
            FilmPrim(PrimitiveType.Sphere, new Vector3(side * 0.16f, 0.07f, 0.2f), new Vector3(0.16f, 0.13f, 0.2f), gold, boots); // toe cap
            FilmBox(new Vector3(side * 0.16f, -0.01f, 0.06f), new Vector3(0.17f, 0.03f, 0.4f), dark, boots);      // dark tread
        }
        // The light and aura are attached afterwards with local offsets, so their offsets are
        // scaled too: the light's 0.3 sits 0.45 above the boots' origin.
        boots.localScale = Vector3.one * 1.5f;
        // This stays hidden until lift-off. The light and aura are parented after this line and
        // inherit the inactive state, so they appear only when the boots do.
        boots.gameObject.SetActive(false);
        var bootLight = FilmLight(Vector3.zero, new Color(1f, 0.82f, 0.35f), 9f, 2.5f); // local space: travels with the boots
        bootLight.transform.SetParent(boots, false);
        bootLight.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        var aura = FilmMotes(Vector3.zero, new Color(1f, 0.85f, 0.4f), 60f, 0.25f, 0.6f, 0.07f, 1.2f, 0.1f);
        aura.transform.SetParent(boots, false);
        aura.transform.localPosition = Vector3.zero;

        FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.8f, 0.9f);
        Sfx.Play("sun", 0.7f, 0.7f);
        FilmCam(new Vector3(-2.4f, 1.3f, 3.6f), new Vector3(0f, 5f, 9.2f), 55f);
        yield return FilmRun(3f, k =>
        {
            float e = Ease(k);
            // goldGlow was created with no emission, so the pupils stay dark until this ramp
            // brings them to 4×.
            goldGlow.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.25f) * (4f * e));
            toadLight.intensity = 3.5f * e;
            // The mouth's height grows from 0.22 to 0.97 while its width and depth stay fixed.
            mouth.transform.localScale = new Vector3(3f, 0.22f + 0.75f * e, 0.9f);
            filmShake = 0.015f * e;
        });

        // lift-off: the boots rise from the idol's mouth in a spiral, and the camera cranes up
        // until the whole party is in frame under them
        boots.gameObject.SetActive(true);
        // The fallback repeats the FilmParty position above. Keep the two in step.
        Vector3 over = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : new Vector3(-5.6f, 0f, 0.6f);
        // The mouth sits at toad-local z -3.75, which is FR z 8.25, so the boots start 0.65 in
        // front of it. They end just above and beside the middle hero.
        Vector3 bS = new Vector3(0f, 3.75f, 7.6f), bE = over + new Vector3(0.5f, 1f, 0.9f);
        yield return FilmRun(5f, k =>
        {
            float e = Ease(k);
            // The sine arc adds up to 1.2 at the midpoint and is zero at both ends, so the path
            // still starts at bS and ends at bE.
            boots.localPosition = Vector3.Lerp(bS, bE, e) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
            // 540° is one and a half turns, so the boots finish facing the opposite way from where
            // they started.
            boots.localRotation = Quaternion.Euler(0f, k * 540f, 0f);
            filmLook = boots.localPosition;
            // The start point matches the FilmCam call before the glow, so the crane begins
            // without a cut.
            filmPos = Vector3.Lerp(new Vector3(-2.4f, 1.3f, 3.6f), new Vector3(-2.2f, 1.6f, -0.6f), e);
        });
        Sfx.Play("found", 0.9f, 1f);
        for (int i = 0; i < heroes.Count; i++) FilmFx("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow", heroes[i].transform.localPosition + Vector3.up * 0.1f, 0.5f, 4f);
        yield return FilmSay(null, "The Golden Boots. They carry their wearer over water as if it were stone, and somewhere there is a shore you could not reach before.");
        FilmEnd();
    }

    // --- the Dwarf Valley, where the Jade Eyes are used: a valley of stone people and a king of
    //     stone who has lost his eyes, a sealed door carved into a mountainside, and there and then --
    IEnumerator FilmEyes(bool arrivalOnly = false)
    {
        FilmBegin(arrivalOnly ? "valley" : "eyes", true, 1); // arrivalOnly: only the arrival, ending before the eyes are used

        var mist = new Color(0.62f, 0.7f, 0.78f);
        RenderSettings.fogColor = mist;
        RenderSettings.fogDensity = 0.008f;
        RenderSettings.ambientLight = new Color(0.5f, 0.54f, 0.58f);
        cam.backgroundColor = mist;
        var floor = FilmRock(new Color(0.36f, 0.46f, 0.28f), 6, 12f);
        var cliff = FilmRock(new Color(0.48f, 0.46f, 0.47f), 3, 18f);
        var king = FilmRock(new Color(0.78f, 0.78f, 0.8f), 12, 5f);
        var abyss = FilmMat(new Color(0.03f, 0.03f, 0.035f), 0.1f, 0f);
        var jade = FilmGlow(new Color(0.25f, 1f, 0.5f), 0.6f);

        PitObj("Valley floor", FR, FilmDisc(140f, 0f, 40, 8f), floor);
        FilmSun(new Vector3(46f, 160f, 0f), new Color(1f, 0.96f, 0.88f), 1.05f);

        // a wall of cliff behind the sealed door, and crags thrown around the floor
        FilmBox(new Vector3(-34f, 18f, 30f), new Vector3(52f, 36f, 10f), cliff, null);
        FilmBox(new Vector3(26f, 18f, 30f), new Vector3(52f, 36f, 10f), cliff, null);
        FilmBox(new Vector3(-4f, 23f, 30f), new Vector3(8f, 26f, 10f), cliff, null);
        FilmBox(new Vector3(-4f, 5f, 32f), new Vector3(8f, 10f, 5f), abyss, null); // the doorway: black stone within
        var doorL = FilmBox(new Vector3(-6f, 5f, 25.6f), new Vector3(4f, 10f, 1.4f), cliff, null);
        var doorR = FilmBox(new Vector3(-2f, 5f, 25.6f), new Vector3(4f, 10f, 1.4f), cliff, null);
        var tunnelLight = FilmLight(new Vector3(-4f, 3f, 28f), new Color(1f, 0.65f, 0.3f), 22f, 0f);

        // The crag layout repeats for a given seed.
        var rng = new System.Random(85);
        for (int i = 0; i < 14; i++)
        {
            float x = -60f + i * 9f + (float)rng.NextDouble() * 4f;
            // x is drawn before this test, so skipped crags still use up a random value. The gaps
            // keep clear the doorway at x = -4 and the king at x = 9, and every odd slot is
            // dropped.
            if (Mathf.Abs(x + 4f) < 9f || Mathf.Abs(x - 9f) < 7f || i % 2 == 1) continue;
            var c = PitObj("Crag", FR, PitCone(5f + (float)rng.NextDouble() * 4f, 1.5f + (float)rng.NextDouble() * 2f, -1f, 6f + (float)rng.NextDouble() * 8f, 6, false, false, 3f), cliff);
            c.transform.localPosition = new Vector3(x, 0f, 23f + (float)rng.NextDouble() * 2f);
            c.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 16f - 8f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 16f - 8f);
        }

        // The stone king: blocky chiton, himation draped across, head with staring empty sockets
        var kt = new GameObject("The stone king").transform;
        kt.SetParent(FR, false);
        kt.localPosition = new Vector3(9f, 0f, 20f);
        kt.localRotation = Quaternion.Euler(0f, 195f, 0f); // faces out across the valley
        FilmBox(new Vector3(0f, 0.5f, 0f), new Vector3(5f, 1f, 4f), king, kt);    // plinth
        FilmBox(new Vector3(0f, 3.2f, 0f), new Vector3(3.6f, 4.4f, 2.4f), king, kt); // torso
        FilmBox(new Vector3(0f, 5.7f, 0f), new Vector3(4.6f, 1f, 2.6f), king, kt);  // drapery over the shoulders
        foreach (var side in new float[] { -1f, 1f })
        {
            FilmBox(new Vector3(side * 2.4f, 4f, 0.2f), new Vector3(0.9f, 3.2f, 1f), king, kt) ;   // arm
            FilmBox(new Vector3(side * 0.9f, 1.6f, 0.2f), new Vector3(1.3f, 1.6f, 1.6f), king, kt); // thigh strut
        }
        FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 7.2f, 0f), new Vector3(2.7f, 2.7f, 2.5f), king, kt); // head
        FilmBox(new Vector3(0f, 8.6f, 0f), new Vector3(2.7f, 0.7f, 2.5f), king, kt);                        // beard/jaw band
        // the laurel crown
        PitObj("Crown", kt, PitCone(0.9f, 0.1f, 8.9f, 10.3f, 8, true, false, 1f), king);
        // The five leaves step out 0.42 apart. The centre leaf is the tallest at 2.6, and each
        // step out is 0.5 shorter and sits 0.3 lower.
        for (int f = 0; f < 5; f++) FilmBox(new Vector3((f - 2) * 0.42f, 5.5f - Mathf.Abs(f - 2) * 0.3f, 1.25f), new Vector3(0.38f, 2.6f - Mathf.Abs(f - 2) * 0.5f, 0.4f), king, kt); // leaves
        // his staff, with a banner hanging down its far side
        FilmBox(new Vector3(2.4f, 3.2f, 1.6f), new Vector3(0.3f, 6.4f, 0.3f), king, kt);
        FilmBox(new Vector3(2.4f, 6.2f, 1.9f), new Vector3(0.2f, 1.6f, 1.5f), king, kt);
        // the two empty sockets where the Jade Eyes will go
        var sockets = new Vector3[2];
        for (int e = 0; e < 2; e++)
        {
            var sock = FilmPrim(PrimitiveType.Sphere, new Vector3((e == 0 ? -1f : 1f) * 0.5f, 7.45f, 1.16f), new Vector3(0.36f, 0.28f, 0.3f), abyss, kt);
            // The king is turned 195°, so a socket's offset can't simply be added to kt's
            // position; going through world space gives the point in the same FR-local space the
            // eye orbs move in.
            sockets[e] = FR.InverseTransformPoint(sock.transform.position); // in the film root's space: the eyes fly here from wherever the party stands
        }

        // the valley itself: a crowd of dwarves turned to pale stone where they stood
        var statues = new List<FilmStatue>();
        string[] types = { "DWF_Heavy_Infantry_A_tan", "DWF_Spearman_A_brown", "DWF_Worker_A_red", "DWF_Light_Infantry_B_tan", "DWF_Priest_A_brown", "DWF_Archer_A_red", "DWF_Worker_B_tan", "DWF_Heavy_Infantry_B_brown" };
        for (int i = 0; i < 8; i++)
        {
            float a = -1.2f + i * 0.34f;
            var nm = "Stat" + i;
            // The angle runs from -1.2 to 1.18 radians. The radii vary with i % 3 and i % 2, so
            // the crowd is staggered rather than set on one ring.
            FilmActor(nm, types[i], new Vector3(Mathf.Sin(a) * (9f + (i % 3) * 2.5f) - 1f, 0f, 9f + Mathf.Cos(a) * (5f + (i % 2) * 3f)), 150f + i * 23f, 1.4f);
            statues.Add(FilmPetrify(nm, king));
        }
        Vector3[] guardPos = { new Vector3(4.2f, 0f, 21.6f), new Vector3(13.8f, 0f, 18.4f), new Vector3(17.6f, 0f, 21.8f) };
        float[] guardYaw = { 172f, 214f, 222f };
        string[] guardType = { "DWF_Heavy_Infantry_B_brown", "DWF_Spearman_A_brown", "DWF_Heavy_Infantry_A_tan" };
        for (int g = 0; g < guardPos.Length; g++)
        {
            // three larger guards, each turned to stone on a plinth of his own
            var plinth = FilmBox(guardPos[g] + new Vector3(0f, 1f, 0f), new Vector3(2.6f, 2f, 2.6f), king, null);
            plinth.transform.localRotation = Quaternion.Euler(0f, guardYaw[g], 0f);
            var nm = "Guard" + g;
            // The plinth is 2 tall and centred at y 1, so the guard stands on its top.
            FilmActor(nm, guardType[g], guardPos[g] + new Vector3(0f, 2f, 0f), guardYaw[g], 2.6f);
            statues.Add(FilmPetrify(nm, king));
        }
        var heroes = FilmParty(new Vector3(5f, 0f, -4f), 12f, 1.15f);

        // The start spots are taken before the walk, because FilmWalk moves the party from these
        // toward the goal as k runs.
        var from = FilmSpots(heroes);
        // the valley's wind: a low howl across the mist gap, held under the music from the moment
        // the party arrives to the very end
        FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.15f, 0.7f, true);
        FilmNote("The Dwarf Valley: a crowd that has not moved in an age, and a king of stone who has lost his eyes.");
        FilmCam(new Vector3(-14f, 9f, -16f), new Vector3(6f, 5f, 20f), 58f);
        yield return FilmRun(7f, k =>
        {
            float e = Ease(k);
            FilmWalk(heroes, from, new Vector3(2.2f, 0f, 14f), k, true);
            filmPos = Vector3.Lerp(new Vector3(-14f, 9f, -16f), new Vector3(-2f, 2.4f, 2f), e);
            filmLook = Vector3.Lerp(new Vector3(6f, 5f, 20f), new Vector3(9f, 6.5f, 20f), e);
        });
        FilmNote();
        if (arrivalOnly)
        {
            yield return FilmDolly(5f, new Vector3(-2f, 2.4f, 2f), new Vector3(9f, 6.5f, 20f), new Vector3(3f, 4.5f, 9f), new Vector3(9f, 7.2f, 20f), 58f, 44f);
            yield return FilmSay(null, "Every one of them is a dwarf, and every one is stone. Their king looks down from his plinth with two empty sockets where his eyes should be.");
            FilmEnd();
            // This stops here so the valley-only version never reaches the eyes or the door.
            yield break;
        }
        // push-in on the party before the sockets
        var lp = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : new Vector3(7f, 0f, 10f);
        FilmCam(lp + new Vector3(-2.6f, 1.6f, -3.2f), lp + new Vector3(0.6f, 1.9f, 1.5f), 46f);
        yield return FilmSay(null, FilmHeroName() + " holds up the Jade Eyes. In the stone face above, two empty sockets wait.");

        var eyes = new GameObject[2];
        var eyeLights = new Light[2];
        for (int e = 0; e < 2; e++)
        {
            // The two orbs start 0.3 apart, at x -0.15 and +0.15 from lp.
            eyes[e] = FilmPrim(PrimitiveType.Sphere, lp + new Vector3(e * 0.3f - 0.15f, 1.5f, 0.5f), Vector3.one * 0.3f, jade);
            eyeLights[e] = FilmLight(Vector3.zero, new Color(0.3f, 1f, 0.5f), 8f, 1.2f); // local space: it travels with the orb, so it has to be child-relative
            eyeLights[e].transform.SetParent(eyes[e].transform, false);
        }
        Sfx.Play("buff", 0.6f, 1.3f);
        yield return FilmRun(4.2f, k =>
        {
            float e = Ease(k);
            for (int i = 0; i < 2; i++)
            {
                // The sideways wobble and the upward arc are both scaled by (1 - e), so they die
                // out and each orb lands exactly on its socket at k = 1.
                eyes[i].transform.localPosition = Vector3.Lerp(lp + new Vector3(i * 0.3f - 0.15f, 1.5f, 0.5f), sockets[i], e)
                    + new Vector3(Mathf.Sin(k * 9f + i * 3.1f) * 0.5f, Mathf.Sin(k * Mathf.PI) * 1.5f, 0f) * (1f - e);
                // The orbs grow from 0.3 to 0.5 as they arrive.
                eyes[i].transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 0.5f, e);
            }
            // The camera looks at the midpoint of the orbs on every frame, so the shot follows
            // their flight.
            filmLook = (eyes[0].transform.localPosition + eyes[1].transform.localPosition) * 0.5f;
            filmPos = Vector3.Lerp(lp + new Vector3(-2.6f, 1.6f, -3.2f), new Vector3(5.4f, 5.6f, 12.6f), e);
            filmFov = Mathf.Lerp(46f, 40f, e); // settles in tighter
        });
        // fit: the jade snaps into place, and the king's eyes light up for the first time in an age
        Sfx.Play("found", 1f, 0.7f);
        filmWhite = 0.35f;
        filmShake = 0.05f;
        // The emission jumps straight to 5× here at the fit, with no ramp.
        jade.SetColor("_EmissionColor", new Color(0.25f, 1f, 0.5f) * 5f);
        for (int i = 0; i < 2; i++) { eyeLights[i].intensity = 5f; eyeLights[i].range = 16f; }
        FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.9f, 0.9f);
        yield return FilmWait(1.3f);
        // then the door's seal cracks open at last
        FilmCam(new Vector3(8f, 2.2f, 4f), new Vector3(-3f, 5f, 25f), 58f);
        // The beams run from each socket to points 1.2 either side of the door's centre line at x
        // = -4.
        for (int i = 0; i < 2; i++) FilmBeam(sockets[i], new Vector3(-4f + (i == 0 ? -1.2f : 1.2f), 6f, 24.8f), new Color(0.35f, 1f, 0.55f), 0.3f, 7f);
        FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 1f, 0.7f);
        FilmSound("DESTRUCTION_Rocks_01_mono", 0.8f, 0.8f);
        FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.7f, 0.8f);
        var dust = PitEmitter(FR, new Vector3(-4f, 0.2f, 24.6f), 3.5f, 90f, new Vector2(1.2f, 2.6f), new Vector2(1.5f, 3f), 1.8f,
            PitGrad(new Color(0.8f, 0.78f, 0.74f), new Color(0.65f, 0.63f, 0.6f), new Color(0.5f, 0.48f, 0.46f), 0.5f), 0.02f, true);
        var dustEm = dust.emission;
        var rubble = FilmBurst(new Vector3(-4f, 9.5f, 24.6f), new Color(0.55f, 0.53f, 0.5f), 4f, 0.4f, 1.6f, 1.6f);
        yield return FilmRun(6.5f, k =>
        {
            float e = Ease(k);
            // the doors grind apart, sand-stone and all
            doorL.transform.localPosition = new Vector3(-6f - 3.7f * e, 5f, 25.6f + 0.8f * e);
            // Each door slides 3.7 outward and 0.8 back, ending centred at x -9.7 and 1.7.
            doorR.transform.localPosition = new Vector3(-2f + 3.7f * e, 5f, 25.6f + 0.8f * e);
            // The shake is zero at both ends and peaks halfway through the grind.
            filmShake = 0.07f * Mathf.Sin(k * Mathf.PI);
            tunnelLight.intensity = 4f * e;
            // Dust falls from 90 to 27 over the run. The line after the run then drops it to a
            // trickle of 6 that keeps going.
            dustEm.rateOverTime = 90f * (1f - k * 0.7f);
            // Rubble fires on every frame that lands in the first 7% of each of 14 slices of the
            // run. A slice lasts about 0.46 s, so the number of bursts per slice follows the frame
            // rate.
            if (Mathf.Repeat(k * 14f, 1f) < 0.07f) rubble.Emit(8);
            filmPos = Vector3.Lerp(new Vector3(8f, 2.2f, 4f), new Vector3(0f, 2f, 11f), e);
            filmLook = Vector3.Lerp(new Vector3(-3f, 5f, 25f), new Vector3(-4f, 3.5f, 27f), e);
        });
        dustEm.rateOverTime = 6f;
        Sfx.Play("levelup", 0.8f, 1f);
        yield return FilmSay(null, "The stone king sees again, and the mountain opens for him. Beyond the wall lies the Clanhall, and the clan that sleeps in it.");
        FilmEnd();
    }
}
}
