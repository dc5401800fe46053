/*
 * Builds the list of notable places on the current map by dry-running each cell's event script on
 * a separate probe VM and sorting it by what it prints or flags. It then draws that list for the
 * player to click and trims it as events get used up. BuildPlaces walks every cell and caches one
 * ClassifyEvent result per event number. It checks people, treasures and objects with WouldSpeak
 * against a synced copy of the live script state from LiveState. It compares against PristineMap
 * so a looted treasure cell still shows a chest. PruneSpentPlaces and DrawPlaces work on the same
 * places list afterwards, and the pit finale coroutines at the top run the end-of-game storm,
 * crowd and fireworks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections;
using UnityEngine;
using DragonWars.Vm;
namespace DragonWars
{
public partial class Game : MonoBehaviour
{
    /// <summary>
    /// Cache of the shipped maps keyed by map id. It is filled once, on the first PristineMap call,
    /// and never reloaded.
    /// </summary>
    Dictionary<int, MapData> pristineMaps;
    /// <summary>
    /// Host whose flags and buffers (First, Shop, Door, LootInfo and so on) record what a probe run
    /// did. They carry over between runs, so every probe clears them before running a slot.
    /// </summary>
    ProbeHost probe;
    /// <summary>
    /// Second VM used only for dry runs, so the live vm is never advanced by classification.
    /// BuildPlaces creates it on first use, together with the probe host.
    /// </summary>
    DragonWars.Vm.DwVm probeVm;
    /// <summary>
    /// Set by BuildPlaces to whether any listed place is a shop, healer or tavern (kind 2).
    /// </summary>
    bool townMap;

    // The finale: the storm breaks, the fire dies down and the gathered crowd celebrates.
    IEnumerator PitBreak()
    {
        // The storm state only changes 0.45 seconds of real time after the thunder starts. The
        // wait uses unscaled time, so a paused or slowed timeScale does not stretch it.
        finaleFlashAt = Time.unscaledTime;
        PitAudio("THUNDER_Clap_Rumble_03_stereo", 1f, 0.7f, false, false);
        yield return new WaitForSecondsRealtime(0.45f);
        pitStorm = false;
        PitSky(false);
        pitGlowMul = 0.4f;
        PitSurge(0.4f);
        // Only particle systems named exactly "Smoke" have their emission rate set to zero.
        // Particles already emitted are not cleared by this.
        for (int i = 0; i < pitFlames.Count; i++) {
            if (pitFlames[i] != null && pitFlames[i].name == "Smoke") {
                ParticleSystem.EmissionModule emission = pitFlames[i].emission;
                emission.rateOverTime = 0f;
            }
        }
        // Effects with "smoke" anywhere in the name, in any case, are destroyed. Every other
        // effect is shrunk to 55% of its current scale.
        foreach (GameObject fx in pitAssetFx) {
            if (fx == null) continue;
            if (fx.name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                Destroy(fx);
            else
                fx.transform.localScale *= 0.55f;
        }
        if (pitGlow != null)
            pitGlow.color = new Color(1f, 0.74f, 0.42f);
        if (pitLavaMat != null)
            pitLavaMat.color = new Color(1f, 0.82f, 0.58f, 1f);
        // The field is nulled after destroying the object so later null checks on pitChant skip
        // it.
        if (pitChant != null) {
            Destroy(pitChant.gameObject);
            pitChant = null;
        }
        pitShake = 0f;
        // The three coroutines run side by side, and PitBreak ends as soon as they are started.
        StartCoroutine(PitBeam());
        StartCoroutine(PitJoy());
        StartCoroutine(PitCelebrate());
    }

    /// <summary>
    /// Sets every crowd member cheering for a very long time, then has the first ten (or fewer if
    /// the crowd is smaller) shout one named line each, 0.18 s apart. After a 1.2 s pause it loops
    /// fireworks and random crowd shouts.
    /// </summary>
    IEnumerator PitCelebrate()
    {
        PitAudio("CROWD_Cheer_On_01_mono_loop", 0.85f, 1f, true, false);
        string[] named = {
            "You did it, my dears!", "The woods are safe!", "The Pit is quiet!", "The Sun rises again!",
            "Well fought!", "It is over...", "Rest now, Beast.", "Byzanople is free!", "Hail the heroes!",
            "Namtar is dead!"
        };
        for (int i = 0; i < pitFolk.Count; i++)
            if (pitFolk[i] != null) pitFolk[i].Cheer(99999f);
        // The named lines pair with pitFolk by index, so folk 0 to 9 get them in order. A null
        // member still costs its 0.18 s wait.
        for (int i = 0; i < named.Length && i < pitFolk.Count; i++) {
            if (pitFolk[i] != null) pitFolk[i].Shout(named[i]);
            yield return new WaitForSecondsRealtime(0.18f);
        }
        string[] crowd = {
            "Hurrah!", "He's gone!", "Dilmun is free!", "We're free!", "Thank you!", "Hail!",
            "The Beast is dead!", "Hooray!", "Bless you!", "Never again!"
        };
        yield return new WaitForSecondsRealtime(1.2f);
        PitAudio("AUDIENCE_Clapping_Hall_06_loop_stereo", 0.55f, 1f, true, false);
        // At most 90 beats of 1.4 s each, about 126 s in all. The loop stops at the next beat once
        // pitOn turns false.
        for (int i = 0; i < 90 && pitOn; i++) {
            // a firework every third beat
            if (i % 3 == 0) {
                // Fireworks land on a random point of a ring 6 to 26 units from pitOrigin, 24 to
                // 38 units up. They are sized 6 to 11.
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = 6f + UnityEngine.Random.value * 20f;
                Vector3 at = pitOrigin + new Vector3(Mathf.Sin(angle) * dist, 24f + UnityEngine.Random.value * 14f, Mathf.Cos(angle) * dist);
                string[] bursts = {
                    "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange",
                    "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                    "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen",
                    "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion"
                };
                Vfx.Spawn(bursts[UnityEngine.Random.Range(0, bursts.Length)], at, cam, 6f + UnityEngine.Random.value * 5f, 5f);
                PitAudio(UnityEngine.Random.value < 0.5f ? "FIREWORKS_Airbomb_01_Explode_Crackle_Mixed_mono" : "FIREWORKS_Airbomb_02_Explode_Crackle_Mixed_mono",
                    0.5f, 0.9f + UnityEngine.Random.value * 0.3f, false, false);
            }
            // someone from the crowd beyond the named ones shouts
            if (pitFolk.Count > 12) {
                var folk = pitFolk[UnityEngine.Random.Range(10, pitFolk.Count)];
                if (folk != null) {
                    folk.Shout(crowd[UnityEngine.Random.Range(0, crowd.Length)]);
                    // A yellow nova also appears at the shouter's feet on even-numbered beats.
                    if (i % 2 == 0)
                        Vfx.Spawn("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow", folk.transform.position + Vector3.up * 0.2f, cam, 2.4f, 3f);
                }
            }
            yield return new WaitForSecondsRealtime(1.4f);
        }
    }

    /// <summary>
    /// Uses the same cell key, y * width + x, that BuildPlaces stores in holeCells.
    /// </summary>
    bool OnHole {
        get { return map != null && holeCells.Contains(gy * map.width + gx); }
    }

    /// <summary>
    /// Uppercases only the first character and leaves the rest as it is. An empty string comes back
    /// unchanged.
    /// </summary>
    static string Cap(string s)
    {
        if (s.Length == 0) return s;
        return char.ToUpper(s[0]).ToString() + s.Substring(1);
    }

    // The quoted part of a sign's text, shortened to fit a label.
    static string SignText(string said)
    {
        // Example: `A sign reads "Beware the pit."`. The opening quote is found and the last
        // matching quote closes it, so the text is `Beware the pit.`, and trimming the trailing
        // period gives "Beware the pit".
        string text = said;
        int open = said.IndexOfAny(new[] { '"', '\u201C', '\'' });
        if (open >= 0) {
            // A curly opening quote closes with its curly partner, and straight quotes close with
            // themselves. With no closing quote, LastIndexOf finds the opening one itself, so
            // everything after it is taken.
            char close = said[open] == '\u201C' ? '\u201D' : said[open];
            int end = said.LastIndexOf(close);
            text = end > open + 2 ? said.Substring(open + 1, end - open - 1) : said.Substring(open + 1);
        }
        text = text.Trim().TrimEnd('.', ',', ' ');
        // Anything over 44 characters becomes its first 41 characters (trailing spaces trimmed)
        // plus "...". An empty result falls back to "Sign".
        if (text.Length > 44)
            text = text.Substring(0, 41).TrimEnd() + "...";
        return text.Length != 0 ? text : "Sign";
    }

    static string RoleNoun(string found)
    {
        // Irregular plurals are mapped first, and any fairy, ghost or similar word becomes
        // "Spirit". Otherwise one trailing "s" is dropped from words over three letters that don't
        // end in "ss", so "guards" gives "Guard" and "boss" stays "Boss".
        string noun = found.ToLowerInvariant();
        if (noun == "men") return "Man";
        if (noun == "women") return "Woman";
        if (noun == "ladies") return "Lady";
        if (noun == "thieves") return "Thief";
        if (noun == "dwarves") return "Dwarf";
        if (noun == "children") return "Child";
        if (noun == "fairy" || noun == "fairies" || noun.StartsWith("spirit") || noun.StartsWith("ghost")
            || noun.StartsWith("wraith") || noun.StartsWith("specter") || noun.StartsWith("phantom"))
            return "Spirit";
        if (noun.EndsWith("s") && !noun.EndsWith("ss") && noun.Length > 3)
            noun = noun.Substring(0, noun.Length - 1);
        return Cap(noun);
    }

    // sub: 0 = shop, 1 = healer, 2 = tavern
    static string ShopName(string said, int sub)
    {
        // A null text is treated as empty, so it falls through to the default names.
        string text = (said ?? "").ToLowerInvariant();
        if (sub == 1)
            return text.Contains("temple") ? "Temple Healer" : "Healer";
        if (sub == 2)
            return text.Contains("inn") && !text.Contains("in ") ? "Inn" : "Tavern";
        // The first keyword that matches wins, so "magic weapons" is a Weaponsmith because weapons
        // are tested before magic.
        if (text.Contains("black market")) return "Black Market";
        if (text.Contains("slave")) return "Slave Market";
        if (text.Contains("weapon") || text.Contains("sword") || text.Contains("blade") || text.Contains("smith")) return "Weaponsmith";
        if (text.Contains("armor") || text.Contains("armour") || text.Contains("mail")) return "Armorer";
        if (text.Contains("scroll") || text.Contains("spell") || text.Contains("magic") || text.Contains("wizard")) return "Magic Shop";
        if (text.Contains("potion") || text.Contains("herb") || text.Contains("remed")) return "Apothecary";
        if (text.Contains("food") || text.Contains("bread") || text.Contains("provision")) return "Provisions";
        if (text.Contains("general")) return "General Store";
        return "Market Stall";
    }

    // A copy of the running script state as it would be with the party synced in,
    // leaving the live VM untouched. Null while scripts are off or one is running.
    byte[] LiveState()
    {
        if (!ScriptsOn || ScriptRunning) return null;
        try {
            // The live VM is saved, synced with the party's position and facing, captured, and
            // then restored to the saved bytes. Only the synced copy is returned.
            byte[] saved = vm.SaveState();
            SyncToVm(0, 0, dir);
            byte[] synced = vm.SaveState();
            vm.LoadState(saved);
            return synced;
        } catch (Exception e) {
            Debug.LogWarning("Could not copy the script state: " + e.Message);
            return null;
        }
    }

    // Whether the event still does anything when stepped on from any (or one) facing.
    bool WouldSpeak(byte[] live, int ev, int x, int y, int onlyFacing = -1)
    {
        // With no state or no probe VM, the event is assumed to still be active.
        if (live == null || probeVm == null) return true;
        // The outer loop runs the same facings a second time. Any run that shows activity returns
        // at once.
        for (int pass = 0; pass < 2; pass++) {
            for (int facing = 0; facing < 4; facing++) {
                // The & 3 keeps a requested facing in the range 0 to 3.
                if (onlyFacing >= 0 && facing != (onlyFacing & 3)) continue;
                try {
                    probe.Live = true;
                    // Every facing starts from a fresh copy of the live state, so one run's
                    // changes never affect the next.
                    probeVm.Reset();
                    probeVm.LoadState(live);
                    probe.First.Length = 0;
                    probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
                    probe.LootInfo = "";
                    probeVm.MaxSteps = 30000;
                    // R[0] holds the row counted from the bottom of the map, R[1] the column, R[3]
                    // the facing and R[63] the event number. The event's code sits in slot ev + 1.
                    probeVm.R[0] = (byte)(map.height - 1 - y);
                    probeVm.R[1] = (byte)x;
                    probeVm.R[3] = (byte)facing;
                    probeVm.R[62] = 0;
                    probeVm.R[63] = (byte)ev;
                    probeVm.RunSlot(ev + 1);
                } catch (Exception) {
                    // A script that throws is counted as still doing something.
                    return true;
                } finally {
                    probe.Live = false;
                }
                // An event counts as silent only if it printed no visible text and set none of the
                // checked flags.
                if (probe.First.ToString().Trim().Length > 0 || probe.Asked || probe.Shop || probe.Healer
                    || probe.Tavern || probe.Loot || probe.Fight || probe.Door)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs a tavern's event with volunteer capture switched on and returns what was collected in
    /// probe.Vol. It uses the party's current facing and a 200000-step limit.
    /// </summary>
    string TavernProbeText(Place p)
    {
        if (p == null || probeVm == null || vm == null) return "";
        try {
            probe.Live = true;
            probe.Volunteers = true;
            probe.VolStage = 0;
            probe.Vol.Length = 0;
            probeVm.Reset();
            probeVm.LoadState(LiveState());
            probe.First.Length = 0;
            probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
            probe.LootInfo = "";
            probeVm.MaxSteps = 200000;
            probeVm.R[0] = (byte)(map.height - 1 - p.y);
            probeVm.R[1] = (byte)p.x;
            probeVm.R[3] = (byte)dir;
            probeVm.R[62] = 0;
            probeVm.R[63] = (byte)p.ev;
            probeVm.RunSlot(p.ev + 1);
        } catch (Exception e) {
            // If the run stops early, whatever was collected so far is still returned, followed by
            // a marker with the exception's type name.
            probe.Vol.Append("|[probe stopped: " + e.GetType().Name + "]");
        } finally {
            probe.Live = false;
            probe.Volunteers = false;
        }
        return probe.Vol.ToString();
    }

    // The map a stair event leads to, or -1.
    int StairsDest(int ev, int x, int y, int mapNo)
    {
        // Unlike WouldSpeak, this starts from the freshly loaded map rather than the live state.
        try {
            probe.RunStairs = true;
            probeVm.Reset();
            probe.First.Length = 0;
            probeVm.MaxSteps = 30000;
            probeVm.LoadMap(mapNo);
            probeVm.R[2] = (byte)mapNo;
            probeVm.R[31] = 4;
            probeVm.R[0] = (byte)(map.height - 1 - y);
            probeVm.R[1] = (byte)x;
            probeVm.R[63] = (byte)ev;
            // The first six bytes of each of the four party slots are filled with "Hero 1", with
            // the high bit set on every byte.
            for (int member = 0; member < 4; member++)
                for (int c = 0; c < 6; c++)
                    probeVm.PartyMem[member * MemberSize + c] = (byte)("Hero 1"[c] | 128);
            probeVm.RunSlot(ev + 1);
            // The script leaves the new map number in R[2]. For example, 9 gives map 79, which is
            // accepted only if it differs from the current map and lies between 70 and 109.
            int dest = 70 + probeVm.R[2];
            return dest != map.id && dest >= 70 && dest < 110 ? dest : -1;
        } catch (Exception) {
            return -1;
        } finally {
            probe.RunStairs = false;
        }
    }

    // Runs the event's script on the probe VM and reads what kind of place it is from what it does and says.
    Place ClassifyEvent(int ev, int x, int y, int mapNo)
    {
        // Place kinds used here: 0 is left off the list, 1 passage, 2 shop, healer or tavern, 4
        // person, 5 treasure, and 6 object or sign.
        var place = new Place { ev = ev, kind = 0, label = "", said = "" };
        try {
            probeVm.Reset();
            probe.First.Length = 0;
            probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
            probeVm.MaxSteps = 30000;
            probeVm.LoadMap(mapNo);
            probeVm.R[2] = (byte)mapNo;
            probeVm.R[31] = 4;
            probeVm.R[0] = (byte)(map.height - 1 - y);
            probeVm.R[1] = (byte)x;
            for (int member = 0; member < 4; member++)
                for (int c = 0; c < 6; c++)
                    probeVm.PartyMem[member * MemberSize + c] = (byte)("Hero 1"[c] | 128);
            probeVm.RunSlot(ev + 1);
        } catch (Exception) {
            // whatever the script printed before it stopped still counts
        }
        // Line breaks become spaces, runs of spaces collapse to one, and leading "Read paragraph
        // N" markers are stripped before any pattern is tested.
        string said = probe.First.ToString().Replace("\r", " ").Replace("\n", " ").Trim();
        while (said.Contains("  "))
            said = said.Replace("  ", " ");
        said = Regex.Replace(said, @"^(\[?Read paragraph \d+\.?\]?\s*)+", "").Trim();
        place.said = said;
        place.info = probe.LootInfo;
        // A trap phrase is ignored if the same text mentions disarming.
        place.trap = TrapRx.IsMatch(said) && !said.ToLowerInvariant().Contains("disarm");
        probe.LootInfo = "";

        Transfer exit = FindCell(map.id, ev);
        Match person = PersonRx.Match(said);
        Match thing = ObjectRx.Match(said);
        // A matched object counts only when no person matched, or when the object phrase comes
        // first in the text.
        bool isObject = thing.Success && (!person.Success || thing.Index <= person.Index);
        // A silent exit is a known transfer on this event with no prompt text.
        bool silentExit = exit != null && string.IsNullOrEmpty(exit.prompt);

        // The branches run in priority order, and the first one that matches decides the kind.
        // Fixed cells and the pit and finale texts are checked before any of the probe flags.
        if (map.id == 74 && x == 13 && y == 4) {
            place.kind = 6;
            place.sub = 0;
            place.label = "Shrine of the Universal God";
            place.hole = false;
            place.trap = false;
        } else if (said.StartsWith("Arr", StringComparison.Ordinal) && said.IndexOf("A Pit", StringComparison.Ordinal) >= 0) {
            place.hole = true;
            place.trap = true;
            place.kind = 0;
            place.label = "";
        } else if (map.id == FinalMapId && said.IndexOf("finger of rock", StringComparison.OrdinalIgnoreCase) >= 0) {
            place.kind = 0;
            place.label = "";
        } else if (silentExit && exit.kind == "teleport" && HoleRx.IsMatch(said)) {
            place.hole = true;
            place.trap = true;
            place.kind = 0;
            place.label = "";
        } else if (silentExit && exit.kind == "teleport" && HiddenRx.IsMatch(said)) {
            place.kind = 0;
            place.label = "";
        } else if (probe.Door || exit != null) {
            place.kind = 1;
            // A transfer's own prompt takes precedence over any derived name.
            place.label = exit != null && !string.IsNullOrEmpty(exit.prompt) ? exit.prompt
                : probe.Ship ? "Ship" : PassageName(map.id, exit, said, probe.DoorInfo);
        } else if (probe.Shop) {
            place.kind = 2;
            place.sub = 0;
            place.label = ShopName(said, 0);
        } else if (probe.Healer) {
            place.kind = 2;
            place.sub = 1;
            place.label = ShopName(said, 1);
        } else if (probe.Tavern) {
            place.kind = 2;
            place.sub = 2;
            place.label = ShopName(said, 2);
        } else if (probe.Loot && !isObject) {
            place.kind = 5;
            place.label = said.ToLowerInvariant().Contains("arena") ? "Arena prize" : "Treasure";
        } else if (probe.Fight) {
            place.kind = 0;
        } else if (isObject) {
            place.kind = 6;
            // Example: if the match were "the altar of", the leading article is removed and then "
            // of", leaving "altar", which Cap turns into "Altar".
            place.label = Cap(Regex.Replace(thing.Value.Trim(), "^(a|the) ", "", RegexOptions.IgnoreCase).Replace(" of", ""));
        } else if (SignRx.IsMatch(said.Length > 60 ? said.Substring(0, 60) : said)) {
            place.kind = 6;
            place.sub = 1;
            place.label = SignText(said);
        } else if (said.Length > 0) {
            // Text that neither asks anything nor pairs a person with speech stays kind 0 and is
            // not listed.
            if (probe.Asked || (person.Success && SpeechRx.IsMatch(said))) {
                place.kind = 4;
                place.label = person.Success ? RoleNoun(person.Value) : "Stranger";
            }
        }

        // A stairs door with no known transfer gets its destination by running the script in
        // StairsDest. That sets dest, and the label too when a map is found.
        if (place.kind == 1 && exit == null && probe.DoorInfo != null && probe.DoorInfo.StartsWith("Stairs")) {
            int dest = StairsDest(ev, x, y, mapNo);
            place.dest = dest;
            if (dest > 0) {
                string name;
                place.label = (dest == FinalMapId ? "Stairs down to " : "Stairs to ")
                    + (DestNames.TryGetValue(dest, out name) ? name : "map " + dest);
            }
        }
        // Labels over 70 characters are cut to 67 characters plus "...".
        if (place.label.Length > 70)
            place.label = place.label.Substring(0, 67) + "...";
        return place;
    }

    static string PassageName(int mapId, Transfer t, string said, string doorInfo)
    {
        // The fixed phrases are checked first and beat any destination name.
        string text = (said ?? "").ToLowerInvariant();
        if (text.Contains("hidden passage")) return "Hidden passage";
        if (text.Contains("sell yourselves")) return "Slave market";
        if (text.Contains("sign up")) return "Army recruiter";
        if (text.Contains("old man sits at the helm")) return "Old man's boat";
        if (text.Contains("pilgrims won't let you board")) return "Pilgrims' boat";
        if (text.Contains("slab of stone")) return "Stone slab";
        if (text.Contains("west door")) return "Secret west door";
        if (text.Contains("set sail for the necropolis")) return "Ugly's boat";
        if (text.Contains("byzanople warriors")) return "Byzanople warriors";
        if (text.Contains("hunchback")) return "The hunchback";
        if (text.Contains("entirely submerged")) return "Sunken tunnels";
        if (text.Contains("part of the city defenses")) return "Ruined defences";
        if (text.Contains("against an entire army")) return "Through the army";

        string dest = null;
        if (t != null)
            DestNames.TryGetValue(t.to, out dest);
        bool stairs = (t != null && t.kind == "stairs") || (doorInfo != null && doorInfo.StartsWith("Stairs"));
        if (t != null && t.kind == "teleport" && t.to == 93 && mapId == 70)
            return "Gateway to the Mystic Woods";
        if (stairs && mapId == 105 && t != null && t.to == 79)
            return "Stairs up to the streets of Byzanople";
        if (stairs) {
            // Stairs found only through doorInfo have no transfer, so dest is null and this
            // returns before t.to is read.
            if (dest == null) return "Stairway";
            return (t.to == FinalMapId ? "Stairs down to " : "Stairs to ") + dest;
        }
        if (dest == null) return "Passage";
        return "Passage to " + dest;
    }

    // The map as shipped, before any event on it was spent.
    MapData PristineMap(int id)
    {
        // The map file is read once. A map that is missing, or a file that fails to load, gives
        // null.
        if (pristineMaps == null) {
            pristineMaps = new Dictionary<int, MapData>();
            MapFile file = MapFile.Load();
            if (file != null && file.maps != null)
                foreach (MapData m in file.maps)
                    pristineMaps[m.id] = m;
        }
        MapData found;
        return pristineMaps.TryGetValue(id, out found) ? found : null;
    }

    void BuildPlaces()
    {
        // Every list is cleared first, so with scripts off the map simply shows no places, traps
        // or holes.
        places.Clear();
        placeAt.Clear();
        quietPlaces.Clear();
        trapCells.Clear();
        holeCells.Clear();
        Scenery.ResetClear();
        if (!ScriptsOn) return;
        if (probeVm == null) {
            probe = new ProbeHost();
            probeVm = new DwVm(dwData, probe);
        }
        if (map.id == 72)
            SplitTent72(probeVm, map);

        // Each event number is classified once, at the first cell where it is met, and that result
        // is reused for all its other cells.
        var byEvent = new Dictionary<int, Place>();
        var quietByEvent = new Dictionary<int, bool>();
        var treasureSeen = new HashSet<int>();
        byte[] live = LiveState();
        int mapNo = map.id - 70;
        MapData pristine = PristineMap(map.id);
        for (int y = 0; y < map.height; y++) {
            for (int x = 0; x < map.width; x++) {
                int ev = map.Byte2(x, y);
                // An empty cell whose shipped map had a Treasure event there shows as a chest.
                // treasureSeen lets each such event add a chest only once.
                if (ev == 0) {
                    // a treasure that was taken leaves its chest behind
                    int was = pristine != null ? pristine.Byte2(x, y) : 0;
                    if (was == 0) continue;
                    Place old;
                    if (!byEvent.TryGetValue(was, out old)) {
                        old = ClassifyEvent(was, x, y, mapNo);
                        byEvent[was] = old;
                    }
                    if (old.kind == 5 && old.label == "Treasure" && treasureSeen.Add(was)) {
                        var chest = new Place { x = x, y = y, ev = 0, kind = 5, sub = 9, label = "Chest", said = "" };
                        places.Add(chest);
                        placeAt[y * map.width + x] = chest;
                    }
                    continue;
                }

                Place found;
                if (!byEvent.TryGetValue(ev, out found)) {
                    found = ClassifyEvent(ev, x, y, mapNo);
                    byEvent[ev] = found;
                }
                int key = y * map.width + x;
                // Traps and holes are recorded before the kind-0 skip, so unlisted events still
                // mark their cells.
                if (found.trap) trapCells[key] = ev;
                if (found.hole) holeCells.Add(key);
                if (found.kind == 0) continue;
                // A treasure event appears once per map, at its first live or spent cell.
                if (found.kind == 5 && found.label == "Treasure" && !treasureSeen.Add(ev)) continue;

                var place = new Place {
                    x = x, y = y, ev = ev, kind = found.kind, sub = found.sub,
                    label = found.label, said = found.said, info = found.info
                };
                bool quiet = false;
                // Only people, treasures and objects are checked for silence. The result is cached
                // per event using that first cell's coordinates.
                if (found.kind == 4 || found.kind == 5 || found.kind == 6) {
                    if (!quietByEvent.TryGetValue(ev, out quiet)) {
                        quiet = !WouldSpeak(live, ev, x, y);
                        quietByEvent[ev] = quiet;
                    }
                }
                // A treasure that would no longer do anything stays visible as a chest rather than
                // being hidden.
                if (quiet && place.kind == 5 && place.label == "Treasure") {
                    place.sub = 9;
                    place.label = "Chest";
                    quiet = false;
                }
                // Quiet places are kept apart from the list and are not entered in placeAt.
                if (quiet) {
                    quietPlaces.Add(place);
                } else {
                    places.Add(place);
                    placeAt[key] = place;
                }
            }
        }
        // The probe VM is reset so no classification state is left in it afterwards.
        probeVm.Reset();
        townMap = places.Exists(pl => pl.kind == 2);
        RelabelMovedChest();
        AddCouncilPlace();
        AddFerryPlace();
        foreach (Place p in places)
            if (map.id == 99 && p.x == 3 && p.y == 6 && p.kind == 1)
                p.label = "The crack in the rock";
        BuildMarkers();
        ShowTrapMarks();
    }

    internal bool TownMap {
        get { return townMap; }
    }

    static string VerbFor(Place p)
    {
        // Builds the menu wording from the kind, and from sub within a kind. Passage labels that
        // already begin with Enter, Leave or Approach are used as they are.
        switch (p.kind) {
        case 1:
            if (p.label.StartsWith("Enter") || p.label.StartsWith("Leave") || p.label.StartsWith("Approach"))
                return p.label;
            return "Go through: " + p.label;
        case 2:
            if (p.sub == 1) return "Visit the " + p.label.ToLowerInvariant();
            if (p.sub == 2) return "Step into the " + p.label.ToLowerInvariant();
            return "Browse: " + p.label;
        case 4:
            return "Talk to the " + p.label.ToLowerInvariant();
        case 5:
            if (p.sub == 9) return "Chest: put in or take out";
            return "Open: " + p.label.ToLowerInvariant();
        case 6:
            if (p.sub == 1) return "Read the sign: " + p.label;
            return "Look at: " + p.label.ToLowerInvariant();
        default:
            return p.label;
        }
    }

    // Drops places whose event has been used up; a looted treasure stays as a chest.
    void PruneSpentPlaces()
    {
        if (map == null) return;
        bool changed = false;
        // Walks backwards so RemoveAt does not skip the next entry. A place is spent when its cell
        // no longer holds its event number.
        for (int i = places.Count - 1; i >= 0; i--) {
            Place p = places[i];
            if (map.Byte2(p.x, p.y) == p.ev) continue;
            // A looted treasure turns into a chest with ev 0 and keeps its root while its marker
            // is dropped. Later passes then see a matching 0 in the cell and leave it alone.
            if (p.kind == 5 && p.label == "Treasure") {
                p.sub = 9;
                p.ev = 0;
                p.label = "Chest";
                if (p.marker != null) {
                    Destroy(p.marker);
                    p.marker = null;
                }
            } else {
                if (p.root != null) Destroy(p.root);
                if (p.marker != null) Destroy(p.marker);
                places.RemoveAt(i);
                placeAt.Remove(p.y * map.width + p.x);
            }
            changed = true;
        }
        if (changed) {
            // The minimap is rebuilt only when something actually changed.
            hotDirty = true;
            RebuildMinimap();
        }
    }

    void DrawPlaces()
    {
        var shown = new List<Place>();
        var seen = new HashSet<string>();
        var sorted = new List<Place>(places);
        // Sorted by grid distance from the party, and only the nearest place of each kind and
        // label pair is kept.
        sorted.Sort((a, b) => (Mathf.Abs(a.x - gx) + Mathf.Abs(a.y - gy)).CompareTo(Mathf.Abs(b.x - gx) + Mathf.Abs(b.y - gy)));
        foreach (Place p in sorted)
            if (seen.Add(p.kind.ToString() + p.label))
                shown.Add(p);

        // At most 11 rows are shown. The box always keeps room for at least one row, so the
        // empty-map message fits.
        int rows = Mathf.Min(shown.Count, 11);
        var box = new Rect(10f, 102f, 560f, 40 + Mathf.Max(1, rows) * 24);
        Box(box);
        GUI.Label(new Rect(box.x + 10f, box.y + 4f, box.width - 20f, 28f), "Places here (nearest first) - click one to walk there", small);
        if (rows == 0)
            GUI.Label(new Rect(box.x + 10f, box.y + 34f, box.width - 20f, 24f), "Nothing of note on this map.", small);
        for (int i = 0; i < rows; i++) {
            Place p = shown[i];
            int dx = p.x - gx;
            int dy = p.y - gy;
            // Smaller y is north. For example, dx = 2 and dy = -3 reads "3 N 2 E".
            string where = dy == 0 && dx == 0 ? "here"
                : ((dy < 0 ? (-dy) + " N " : dy > 0 ? dy + " S " : "") + (dx > 0 ? dx + " E" : dx < 0 ? (-dx) + " W" : "")).Trim();
            float top = box.y + 34f + i * 24;
            var row = new Rect(box.x + 6f, top, box.width - 12f, 24f);
            if (row.Contains(Event.current.mousePosition)) {
                GUI.color = new Color(1f, 1f, 1f, 0.14f);
                GUI.DrawTexture(row, white);
                GUI.color = Color.white;
            }
            bool isSealed = sealedPlaces.Contains(p);
            GUI.color = isSealed ? new Color(0.5f, 0.5f, 0.5f) : KindColor[p.kind];
            GUI.Label(new Rect(box.x + 10f, top, 14f, 22f), "●", small);
            GUI.color = isSealed ? new Color(0.62f, 0.62f, 0.66f) : Color.white;
            GUI.Label(new Rect(box.x + 28f, top, box.width - 36f, 22f),
                where + "  -  " + VerbFor(p) + (isSealed ? "   (sealed: no way in from here)" : ""), small);
            GUI.color = Color.white;
            // Sealed places are greyed out and have no click button. Clicking any other row closes
            // the list and walks there.
            if (!isSealed && GUI.Button(row, GUIContent.none, GUIStyle.none)) {
                placesOpen = false;
                WalkTo(p, false);
            }
        }
    }

    // Hides sign texts whose plate would sit over a pit.
    void ClearSignsFromPits()
    {
        // Nothing to do when the map has no holes.
        if (holeCells.Count == 0) return;
        foreach (Place p in places) {
            if (p.root == null) continue;
            foreach (TextMesh text in p.root.GetComponentsInChildren<TextMesh>(true)) {
                // Only TextMesh objects that have a child named "Plate" with a renderer are
                // tested.
                Transform plate = text.transform.Find("Plate");
                MeshRenderer plateRenderer = plate != null ? plate.GetComponent<MeshRenderer>() : null;
                if (plateRenderer == null) continue;
                Bounds bounds = plateRenderer.bounds;
                foreach (int cell in holeCells) {
                    // The hole key is split back into x = cell % width and y = cell / width. The
                    // plate's bounds are tested for overlap with a 2 by 2 square on the XZ plane
                    // centred on that cell.
                    Vector3 centre = DungeonBuilder.CellCenter(cell % map.width, cell / map.width);
                    float reach = 1f;
                    if (bounds.max.x > centre.x - reach && bounds.min.x < centre.x + reach
                        && bounds.max.z > centre.z - reach && bounds.min.z < centre.z + reach) {
                        // The text is hidden at its first overlapping hole, and the remaining
                        // holes are skipped.
                        text.gameObject.SetActive(false);
                        break;
                    }
                }
            }
        }
    }
}
}
