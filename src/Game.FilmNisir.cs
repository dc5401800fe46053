using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DragonWars {
public partial class Game : MonoBehaviour {
    string filmHero;
    float filmShake;

    // rough lit stone for the human-scale world (wide tiling detail, not the PolyArt pixel grain)
    static Material FilmRock (Color c, int seed, float tile) {
        Material m = new Material(Shader.Find("Standard")) { mainTexture = PitRockTex(seed), color = c, mainTextureScale = new Vector2(tile, tile) };
        m.SetFloat("_Glossiness", 0.08f);
        return m;
    }
    void FilmFlickerSet (Light l, float v) {
        int i = filmFlicker.IndexOf(l);
        // A light in the flicker list gets its base level changed, so the flicker keeps running
        // around the new value; writing intensity directly would be overwritten. Any other light
        // is set directly, and a null or destroyed one is skipped.
        if (i >= 0) filmFlickerBase[i] = v; else if (l) l.intensity = v;
    }
    // a quick burst of motes from a point (stone shatter, a stroke's halo)
    ParticleSystem FilmBurst (Vector3 pos, Color c, float speed, float size, float life, float gravity) {
        ParticleSystem ps = FilmMotes(pos, c, 0f, 0.08f, speed, size, life, gravity);
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Hemisphere; sh.rotation = new Vector3(-90, 0, 0);
        return ps;
    }
    // the sword's own aura at sword scale: soft teal bloom along the blade with a stream of motes.
    FilmSwordAura FilmSwordShimmer (GameObject sword, float len, float rate = 70f) {
        Color c = new Color(0.62f, 0.82f, 1f);
        GameObject hg = FilmHalo(Vector3.zero, new Vector2(1.5f * len, 3.3f * len), new Color(c.r, c.g, c.b, 0f), Vector3.zero);
        ParticleSystem ps = FilmMotes(Vector3.zero, new Color(0.85f, 0.93f, 1f), rate, 0.28f * len, 1.1f, 0.07f, 0.9f, -0.04f);
        FilmSwordAura a = sword.AddComponent<FilmSwordAura>();
        a.cam = cam; a.halo = hg.transform; a.motes = ps.transform; a.mat = hg.GetComponent<Renderer>().material; a.c = c; a.len = len; a.ps = ps; a.rate = rate;
        return a;
    }
    // a tall faceless god of light with a ring of halos behind its head, shoulders and hands over the chest.
    Transform FilmColossus (Vector3 p, float s, Material m, Material haloMat, out Vector3 headAt) {
        Transform root = new GameObject("The faceless god").transform; root.SetParent(FR, false); root.localPosition = p;
        // platform, robe, broad shoulders, thin neck, faceless head
        FilmBox(new Vector3(0, 0.6f * s, 0), new Vector3(7f * s, 1.2f * s, 6f * s), m, root);
        FilmBox(new Vector3(0, 0.2f * s, -0.6f * s), new Vector3(9f * s, 0.4f * s, 8.4f * s), m, root);
        PitObj("Robe", root, PitCone(2.7f * s, 1.5f * s, 1.2f * s, 9f * s, 16, true, false, 4f), m);
        FilmPrim(PrimitiveType.Sphere, new Vector3(0, 8.9f * s, 0), new Vector3(5.6f * s, 3.0f * s, 3.0f * s), m, root); // shoulders
        foreach (float d in new[] { -1f, 1f }) {
            FilmPrim(PrimitiveType.Capsule, new Vector3(d * 2.5f * s, 7.9f * s, -0.5f * s), new Vector3(1.1f * s, 1.6f * s, 1.1f * s), m, root).transform.localRotation = Quaternion.Euler(28, 0, d * -8f); // big arm
            FilmPrim(PrimitiveType.Capsule, new Vector3(d * 2.7f * s, 6.6f * s, -2.2f * s), new Vector3(0.95f * s, 1.5f * s, 0.95f * s), m, root).transform.localRotation = Quaternion.Euler(82, 0, 0); // hand over the chest
            FilmPrim(PrimitiveType.Sphere, new Vector3(d * 2.7f * s, 6.75f * s, -3.9f * s), new Vector3(1.7f * s, 0.5f * s, 1.9f * s), m, root); // holy hand
        }
        FilmPrim(PrimitiveType.Capsule, new Vector3(0, 10.4f * s, 0), new Vector3(1.2f * s, 0.8f * s, 1.2f * s), m, root);
        FilmPrim(PrimitiveType.Sphere, new Vector3(0, 11.8f * s, 0), new Vector3(2.2f * s, 2.7f * s, 2.3f * s), m, root); // head
        FilmPrim(PrimitiveType.Sphere, new Vector3(0, 11.9f * s, 0.5f * s), new Vector3(3.0f * s, 3.3f * s, 2.6f * s), m, root); // great halo around it
        GameObject halo = PitObj("Halo", root, PitRing(2.5f * s, 3.0f * s, 0f, 56), haloMat); halo.transform.localPosition = new Vector3(0, 11.9f * s, 0.9f * s); halo.transform.localRotation = Quaternion.Euler(90, 0, 0);
        // A second ring faces the other way, 0.02·s farther back, so the two don't share a plane.
        GameObject halo2 = PitObj("Halo back", root, PitRing(2.5f * s, 3.0f * s, 0f, 56), haloMat); halo2.transform.localPosition = new Vector3(0, 11.9f * s, 0.92f * s); halo2.transform.localRotation = Quaternion.Euler(-90, 0, 0);
        // This is in the same space as p. With p = (0,0,15) and s = 1.55, it gives (0, 18.135,
        // 15).
        headAt = p + new Vector3(0, 11.7f * s, 0);
        return root;
    }
    IEnumerator FilmNisir () {
        FilmBegin("nisir", true, 2, false);
        Color night = new Color(0.13f, 0.15f, 0.21f);
        RenderSettings.fogColor = night; RenderSettings.fogDensity = 0.0055f;
        RenderSettings.ambientLight = new Color(0.27f, 0.30f, 0.40f);
        cam.backgroundColor = night;
        Material rock = FilmRock(new Color(0.5f, 0.52f, 0.60f), 7, 3f), darkRock = FilmRock(new Color(0.3f, 0.31f, 0.38f), 3, 3f), white = FilmRock(new Color(0.82f, 0.84f, 0.9f), 12, 5f);
        Material haloMat = FilmGlow(new Color(0.75f, 0.85f, 1f), 0.15f);

        // ----- the summit of the world -----
        PitObj("Summit", FR, FilmDisc(26f, 0f, 40, 5f), rock);
        PitObj("Summit side", FR, PitCone(19f, 26f, -44f, 0f, 40, false, false, 8f), darkRock); // tapers to a ring ending ~44 high
        HallQuad(FR, new Vector3(0, -17f, 0), new Vector3(90, 0, 0), new Vector2(1000f, 1000f), PitSprite(PitCloudTex(), new Color(0.62f, 0.66f, 0.78f, 0.95f), 2990)); // the clouds far below
        HallQuad(FR, new Vector3(60, -22f, 40), new Vector3(90, 40, 0), new Vector2(900f, 900f), PitSprite(PitCloudTex(), new Color(0.40f, 0.43f, 0.55f, 0.9f), 2989));
        // the last path up to the god's ring
        for (int i = 0; i < 24; i++) FilmBox(new Vector3(0, -0.25f - i * 0.5f, -26.4f - i * 0.9f), new Vector3(5.5f, 0.5f, 1f), darkRock);
        // The fixed seed gives the same spire layout on every showing.
        var pr = new System.Random(74);
        for (int i = 0; i < 16; i++) { // broken spires and tumbled stones around the summit
            // Each spire gets one of 16 equal slices, shifted at most 60% into it so neighbours
            // keep their order. Radius 21–25 keeps them inside the 26 summit edge.
            float a = (i + (float)pr.NextDouble() * 0.6f) / 16f * Mathf.PI * 2f, rd = 21f + (float)pr.NextDouble() * 4f;
            // Angles near the z axis are skipped on both sides (|sin| under about 0.3), which
            // keeps the path at -z and the god's side at +z free of spires.
            if (Mathf.Abs(Mathf.Sin(a)) < 0.3f && Mathf.Cos(a) < 0) continue; if (Mathf.Abs(Mathf.Sin(a)) < 0.35f && Mathf.Cos(a) > 0) continue; // keep the two front paths open
            GameObject f = PitObj("Spire", FR, PitCone(2.2f + (float)pr.NextDouble() * 2.2f, 0.5f + (float)pr.NextDouble() * 0.9f, -2f, 5f + (float)pr.NextDouble() * 8f, 5, false, false, 2f), darkRock);
            f.transform.localPosition = new Vector3(Mathf.Sin(a) * rd, 0, Mathf.Cos(a) * rd); f.transform.localRotation = Quaternion.Euler((float)pr.NextDouble() * 12f - 6f, (float)pr.NextDouble() * 360f, (float)pr.NextDouble() * 12f - 6f);
        }
        // a shrine ring of white standing stones around the god, with a bright ring of light on the summit
        for (int i = 0; i < 10; i++) { float a = i / 10f * Mathf.PI * 2f; FilmBox(new Vector3(Mathf.Sin(a) * 9f, 0.9f, 2f + Mathf.Cos(a) * 9f), new Vector3(0.9f, 1.8f, 0.6f), white).transform.localRotation = Quaternion.Euler(0, a * 57.29578f, 0); }
        // The ring is centred at z 2, the same as the standing stones, and lifted 0.04 clear of
        // the summit disc.
        GameObject ring = PitObj("Shrine ring", FR, PitRing(8.4f, 8.7f, 0f, 64), haloMat); ring.transform.localPosition = new Vector3(0, 0.04f, 2); ring.transform.localRotation = Quaternion.Euler(180, 0, 0);
        Vector3 head;
        FilmColossus(new Vector3(0, 0, 15), 1.55f, white, haloMat, out head);
        FilmSun(new Vector3(38, 200, 0), new Color(0.55f, 0.62f, 0.85f), 0.55f); // cold moon light above the clouds
        Light godLight = FilmLight(new Vector3(0, 9f, 6f), new Color(0.6f, 0.72f, 1f), 40f, 0.5f, false); // the god's own glow, through the haze
        AudioSource wind = FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.4f, 0.9f, true);
        List<GameObject> heroes = FilmParty(new Vector3(0, 0, -23), 0f, 1.15f); // up the last path, in a loose line
        List<Vector3> from = FilmSpots(heroes);

        // 1) up above the clouds, across to the god
        FilmNote("Nisir. The last steps of the mountain, above the clouds.");
        FilmCam(new Vector3(2.2f, -1.6f, -34f), new Vector3(0f, 9f, 12f), 58f); FilmSound("THUNDER_Clap_Rumble_03_stereo", 0.30f, 0.6f);
        yield return FilmRun(6.5f, (k) => { FilmWalk(heroes, from, new Vector3(0, 0, 9), k); filmPos = Vector3.Lerp(new Vector3(2.2f, -1.6f, -34f), new Vector3(1.2f, 1.5f, -27.5f), Ease(k)); });
        // The next walk measures its offset from here, so positions are taken again after each
        // leg.
        from = FilmSpots(heroes);

        // 2) the god appears at the ring
        FilmNote("At the summit the Universal God waits, as it has always waited: without a face, and with open hands.");
        FilmCam(new Vector3(-15f, 3f, -12f), new Vector3(0f, 6f, 13f), 50f);
        yield return FilmRun(7.5f, (k) => { float e = Ease(k); FilmWalk(heroes, from, new Vector3(0, 0, 11), k); filmPos = Vector3.Lerp(new Vector3(-15f, 3f, -12f), new Vector3(-9f, 13f, -2f), e); filmLook = Vector3.Lerp(new Vector3(0f, 6f, 13f), head, e); });
        FilmNote(null);

        // 3) the sword is drawn — a sword of light grows in the ritualist's hand while the god charges it
        int who = heroes.Count / 2; Vector3 lp = heroes.Count > 0 ? heroes[who].transform.localPosition : new Vector3(0, 0, -3f);
        FilmCam(new Vector3(lp.x + 2.6f, 1.5f, lp.z - 4.2f), lp + new Vector3(0f, 2.2f, 1f), 48f);
        yield return FilmSay(null, FilmHeroName() + " draws the Sword of Freedom and lifts it before the faceless god.");
        GameObject kata = MakeRitualSword(FR);
        Transform st = kata.transform; st.localScale = Vector3.one * 1.5f;
        Light swordLight = kata.GetComponentInChildren<Light>(); swordLight.range = 12;
        ParticleSystem smotes = FilmMotes(lp + new Vector3(0, 3.4f, 0.6f), new Color(0.75f, 0.88f, 1f), 0f, 0.25f, 2.4f, 0.09f, 0.9f, 0f);
        // The emission module writes through to the particle system, so the ramps below can set
        // the rate. It starts at zero, so no motes show until the sword rises.
        var sem = smotes.emission;
        FilmSound("THUNDER_Clap_Rumble_01_stereo", 0.35f, 0.55f);
        yield return FilmRun(3.2f, (k) => { float e = Ease(k); st.localPosition = Vector3.Lerp(lp + new Vector3(0.1f, 1.3f, 0.35f), lp + new Vector3(0, 3.1f, 0.6f), e); st.localRotation = Quaternion.Euler(0, k * 200f, 0); swordLight.intensity = 0.6f + 2.4f * e; filmShake = 0.004f + 0.01f * e; sem.rateOverTime = 120f * e; filmPos = Vector3.Lerp(new Vector3(lp.x + 2.6f, 1.5f, lp.z - 4.2f), new Vector3(lp.x + 1.8f, 1.2f, lp.z - 5.4f), e); filmLook = st.localPosition + Vector3.up * 0.6f; });

        // 4) the god's lightning strikes around the summit three times, then charges the blade
        for (int s = 0; s < 3 && !filmSkipAll; s++) {
            float a = s * 2.1f + 0.7f, d = 30f - s * 6f;
            Vector3 pos = new Vector3(Mathf.Sin(a) * d, 0, Mathf.Cos(a) * d);
            FilmBolt(pos + new Vector3(4f, 95f, -6f), pos, 0.5f + 0.2f * s, 6f, 0.3f, 8f + 5f * s, true);
            filmWhite = Mathf.Max(filmWhite, 0.2f + 0.1f * s); filmShake = 0.03f + 0.02f * s;
            if (SkyDirector.Active) SkyDirector.Active.Strike(0.8f);
            FilmSound(s % 2 == 0 ? "THUNDER_Clap_Rumble_01_stereo" : "THUNDER_Clap_Rumble_03_stereo", 0.45f + 0.2f * s, UnityEngine.Random.Range(0.75f, 0.95f));
            // The glow follows (s + k) / 3, so it climbs steadily across the three strikes, from
            // 0.15 at the first to 0.55 after the last, just under the 0.6 the charge starts from.
            yield return FilmRun(1.1f, (k) => { swordLight.intensity = 3f + 2f * Mathf.PingPong(k * 6f, 1f); st.localRotation = Quaternion.Euler(0, st.localEulerAngles.y + 260f * Time.unscaledDeltaTime, 0); haloMat.SetColor("_EmissionColor", new Color(0.75f, 0.85f, 1f) * (0.15f + 0.4f * (s + k) / 3f)); });
        }
        // This scales the current wind volume, so the storm drops to 30% of its level.
        FilmCam(new Vector3(0.6f, 0.7f, lp.z - 7.5f), new Vector3(0f, 9f, 12f), 62f, false); if (wind) wind.volume *= 0.3f;
        yield return FilmRun(1.6f, (k) => { swordLight.intensity = 5f + 6f * k; swordLight.range = 12f + 10f * k; sem.rateOverTime = 120f + 300f * k; filmShake = 0.003f; haloMat.SetColor("_EmissionColor", new Color(0.75f, 0.85f, 1f) * (0.6f + 1.4f * k)); godLight.intensity = 0.5f + 2.5f * k; });
        // 5) the great hit: a long lightning bolt from the sky down to the god, and on into the blade
        Vector3 tip = st.localPosition + Vector3.up * 2f;
        FilmBolt(head + new Vector3(3f, 120f, 8f), head + new Vector3(0, 3.5f, 1.2f), 2.6f, 9f, 1f, 40f, true); // from above the sky to just above the god's head
        FilmBolt(head + new Vector3(0, 3.5f, 1.2f), tip, 2.2f, 2.5f, 1f, 60f, true); // the lightning flows into the blade
        foreach (float a in new[] { 0.9f, 2.4f, 3.9f, 5.2f }) { Vector3 pos = new Vector3(Mathf.Sin(a) * 22f, 5f, Mathf.Cos(a) * 22f); FilmBolt(pos + new Vector3(0, 90f, 0), pos, 0.9f, 7f, 0.6f, 20f, true); } // and four more around the ring
        filmWhite = 1f; filmShake = 0.4f;
        if (SkyDirector.Active) { SkyDirector.Active.Strike(2f); SkyDirector.Active.Strike(1.5f); }
        FilmSound("THUNDER_Clap_Rumble_01_stereo", 1f, 1f); FilmSound("THUNDER_Clap_Rumble_02_stereo", 0.9f, 0.8f); FilmSound("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 0.8f, 0.9f);
        Sfx.Play("whoosh", 0.8f, 0.5f);
        // Unlike the other positions, this one is made world-space by adding the film base.
        StartCoroutine(ShockRing(filmBase + new Vector3(lp.x, 0.06f, lp.z), 22f, 1.8f));
        // These peak values are what the fade after the strokes starts from (light 30, god 6,
        // motes 500); change both places together.
        haloMat.SetColor("_EmissionColor", new Color(0.8f, 0.9f, 1f) * 4f); godLight.intensity = 6f; swordLight.intensity = 30f; swordLight.range = 26f; sem.rateOverTime = 500f;
        yield return FilmWait(0.5f);
        // 6) the team is charged: a stroke of light into each
        for (int i = 0; i < heroes.Count && !filmSkipAll; i++) {
            Vector3 hp = heroes[i].transform.localPosition;
            FilmBolt(tip, hp + Vector3.up * 1.2f, 0.28f, 0.7f, 0.7f, 6f, false);
            FilmFx("Prefabs/Combat/Magic/Buff/MagicBuffBlue", hp + Vector3.up * 0.15f, 1.3f, 4f);
            // Pitch rises 0.06 per hero, so the chimes climb along the line.
            Sfx.Play("buff", 0.6f, 0.9f + i * 0.06f);
            FoeModel mdl = FilmModel(heroes[i].name); if (mdl) mdl.Hit();
            yield return FilmWait(0.16f);
        }
        FilmHeroesGlow(new Color(0.8f, 0.9f, 1f));
        FilmCam(new Vector3(-3.8f, 0.9f, lp.z - 3.2f), new Vector3(0.5f, 4.5f, 6f), 60f);
        yield return FilmRun(2.4f, (k) => { filmShake = Mathf.Lerp(0.12f, 0f, k); swordLight.intensity = Mathf.Lerp(30f, 6f, k); godLight.intensity = Mathf.Lerp(6f, 2.2f, k); sem.rateOverTime = Mathf.Lerp(500f, 60f, k); });
        Sfx.Play("levelup", 0.9f, 1f);
        yield return FilmSay(null, "The lightning does not burn. It fills you: every one of you is charged with a power that is not of this world.");

        // 7) the light settles; the sword comes down, still glowing
        FilmCam(new Vector3(7f, 2.2f, -9f), new Vector3(0f, 8f, 12f), 55f);
        yield return FilmRun(3.5f, (k) => { filmPos = Vector3.Lerp(new Vector3(7f, 2.2f, -9f), new Vector3(4f, 5f, -14f), Ease(k)); st.localPosition = Vector3.Lerp(lp + new Vector3(0, 3.1f, 0.6f), lp + new Vector3(0.1f, 1.5f, 0.35f), Ease(k)); swordLight.intensity = Mathf.Lerp(6f, 2f, k); haloMat.SetColor("_EmissionColor", new Color(0.75f, 0.85f, 1f) * Mathf.Lerp(4f, 1f, k)); });
        yield return FilmSay(null, "The storm lets go of the mountain. The blade still hums, and something far below the world has felt it.");
        FilmEnd();
    }

    // the ritual at Nisir: plays the film, then marks the sword as raised and uses the item
    IEnumerator FilmNisirRitual (int heroIndex, int slot) {
        // This stays set for the whole film and is cleared only once the film has finished.
        ritualBusy = true;
        // heroIndex must be a valid party index; it is not checked.
        filmHero = party[heroIndex].name;
        Say(filmHero + " lifts the Sword of Freedom before the faceless god.");
        yield return FilmNisir();
        // The film is ended here only if it is still on, so it is not ended a second time.
        if (filmOn) FilmEnd();
        filmHero = null; ritualBusy = false;
        Float("The party is charged with supernatural energy!", new Vector2(640, 150), new Color(0.85f,0.93f,1f), true, 1.3f);
        // The quest stage and the done flag are set before the item is used.
        questStage["swordraised"] = 1;
        ritualDone = true;
        UseItemHere(heroIndex, slot);
    }

}
}
