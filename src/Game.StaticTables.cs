/*
 * Holds the fixed data that the rest of the Game class reads at run time: guide steps with
 * completion tests, item, cell and assist hints, chronicle entries, film and reel sequences, story
 * beats, ending-scene dialogue, camera and formation positions, and regular expressions that
 * classify and parse game text. The tables whose entries carry a lambda over the Game instance
 * (guide steps, chronicle entries, beats) are not evaluated here. Each predicate runs later
 * against the live game through calls such as Seen, PartyHolds, QuestStage and vm.GetFlag. Several
 * tables are parallel and must be kept in step by position or key: SpellIdNames with
 * spellActionIds, KindColor with KindName, AttrCost with AttrNames, FilmOrder with ReelOrder,
 * FilmTitles and ReelZones, and PitNamed with PitTalk. Every field is static and initialised once,
 * top to bottom within this file, so a table that reads another one (PersonRx, Milestones) must
 * stay below it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        const int DragonWarriorHealth = 90;
        const int DragonWarriorLife = 99;
        /// <summary>
        /// Map id that DestNames labels "Namtar's mountain". The cell hints, the mountain beat and
        /// the mountain stops in EpicStops all key on this constant. The guide's prose writes the
        /// number out as "Map 97", so that text holds the value a second time.
        /// </summary>
        const int FinalBattleMapId = 97;
        /// <summary>
        /// Map id labelled "Magan" in DestNames and used by the Isle of Woe hints, the underworld
        /// and isle beats and the magan and isle stops. The guide and item hints also write it out
        /// as "map 88" inside their strings, so the number lives there too.
        /// </summary>
        const int FinalMapId = 88;
        const int GoldOff = 85;
        const int NewMin = 10;

        // facing: 0 N, 1 E, 2 S, 3 W
        static readonly int[] Dx = { 0, 1, 0, -1 };
        /// <summary>
        /// Indexed by facing, like Dx. Stepping from (x, y) with facing f lands on (x + Dx[f], y +
        /// Dy[f]), so y grows toward the south: facing 1 from 5,4 gives 6,4, and facing 0 from
        /// 15,10 gives 15,9. Dir3 below gives north as +z, so a grid step north (y - 1) corresponds
        /// to +z in world space.
        /// </summary>
        static readonly int[] Dy = { -1, 0, 1, 0 };

        // The manual's story in order.
        static readonly GuideStep[] Guide =
        {
            new GuideStep
            {
                // Each step pairs player text with a done test that runs later against the live
                // Game. Several tests also accept evidence from further on, so a step still reads
                // as done when it was passed out of order: the Nergal step passes on Fl(106) as
                // well as on the Silver Key, and the sword step passes once FinalBattleMapId has
                // been seen. The last two steps read QuestStage("final") differently. Any nonzero
                // value finishes the mountain step, while the Pit step needs bit 16, so a stage of
                // 1 finishes only the first and 17 finishes both.
                title = "Get out of Purgatory",
                how = "Talk to everyone in the slums (P lists the places nearby; walk to a name and press Space). Marrow, the hedge-wizard, starts your magic. Every wall has a weak place: someone in the slums knows the way out. Doors marked as passages lead to the roads of Dilmun.",
                done = g => g.Seen(74) || g.Seen(84) || g.Seen(87) || g.Seen(90) || g.Seen(93) || g.Seen(80)
            },
            new GuideStep
            {
                title = "Learn the roads and the ships",
                how = "Towns are reached on foot over the overworld (T shows the chart). Islands need a ship: speak to the harbour master at a dock and choose a destination. Smuggler's Cove (map 80) sails to the Necropolis, Freeport, the sunken ruins and Rustic. Two glowing nexuses on the overworld (22,18 and 19,8) lead into the Mystic Woods, where the Mushrooms grow.",
                done = g => g.Seen(84) || g.Seen(87)
            },
            new GuideStep
            {
                title = "Take the Mushrooms to Nergal (Necropolis)",
                how = "Sail to the Necropolis (map 84). The way to the centre is a secret wall in the NORTH side of cell 7,11. Beat Nergal's court at 5,9, then USE the Mushrooms there and choose a volunteer. Nergal's boon is a Silver Key.",
                done = g => g.Fl(11) || g.Fl(106) || g.PartyHolds("Silver K")
            },
            new GuideStep
            {
                title = "Win the Golden Boots (City of the Yellow Mud Toad)",
                how = "In the Yellow Mud Toad (map 78) the priest at 4,3 wants the mud flow sealed. Stand ON the fissure at 5,4, FACE EAST, and cast Create Wall. He then gives you the Golden Boots.",
                done = g => g.PartyHolds("Golden Boots") || g.Fl(106)
            },
            new GuideStep
            {
                title = "Free Irkalla on the Isle of Woe",
                how = "On Magan (map 88) stand at 2,14 facing EAST and USE the Golden Boots to hop the water. Give Irkalla (5,14) the Silver Key. She gives you a vial to breathe underwater, and a hint.",
                done = g => g.Fl(106)
            },
            new GuideStep
            {
                title = "Fetch the Skull of Roba (sunken ruins)",
                how = "Use the vial, then enter the sunken ruins from the overworld (38,16). A clam holds the skull: say NO to the skull, YES to the clam.",
                done = g => g.PartyHolds("Skull") || g.Fl(14) || g.PartyHolds("Freedom Sword") || g.PartyHolds("Sword of Freedom")
            },
            new GuideStep
            {
                title = "Open the Dwarf Valley",
                how = "In the Dwarf Valley (map 85) the statue at 4,3 'has no eyes': USE the Jade Eyes on it and the tunnel at 2,3 opens.",
                done = g => g.Seen(86) || g.Fl(14)
            },
            new GuideStep
            {
                title = "Wake the dwarves and have the sword forged",
                how = "In the Clanhall (map 86) the vault walls are stone: cast Soften Stone in the vaults and the event inside wakes the dwarves. The smith at the forge (5,7) takes the Skull. Then return to the Isle of Woe (map 88): the Sword of Freedom lies at 5,13.",
                done = g => g.PartyHolds("Freedom Sword") || g.PartyHolds("Sword of Freedom") || g.Seen(FinalBattleMapId)
            },
            new GuideStep
            {
                title = "Win the Dragon Gem",
                how = "The Dragon Queen (map 102) says: use the Dragon Gem and I will answer your call. The Gem comes from the dragon in the vaults under Lansk (map 108, cell 7,7): cast a HEALING spell on it. Lansk's official (map 90, 6,4) opens the stairs at 5,9 if you USE the Bureaucracy skill facing him.",
                done = g => g.PartyHolds("Dragon Gem") || g.Fl(137) || g.Seen(FinalBattleMapId)
            },
            new GuideStep
            {
                title = "Journey to Nisir",
                lead = g => g.PartyHolds("Dragon Gem") && (g.PartyHolds("Freedom Sword") || g.PartyHolds("Sword of Freedom"))
                    ? "You hold the Sword of Freedom and the Dragon Gem: everything needed to take Namtar. Now go to his mountain. " : "",
                how = "Nisir lies on the overworld (map 70). Press T for the chart and click Nisir, or walk to the cell that asks \"Enter Nisir\". By boat you land at the Old Dock, then Pilgrim's Dock, then up the road to the mountain; every hero must wear Pilgrim Garb for the pilgrims' boat.",
                done = g => g.Seen(74) || g.Seen(FinalBattleMapId)
            },
            new GuideStep
            {
                title = "Prepare for the Mountain of Salvation (Nisir)",
                how = "Nisir (map 74). The crevice is the dead end at 5,8: walk in from the west and stay FACING the rock at its end. Buy a point of Mountain Lore and of Climb on a hero (C sheet, the + buttons), then click the skill NAMES on that sheet while standing there: Mountain Lore first, then Climb. The chasm at 8,12 needs the Golden Boots. The shrine at 13,4 answers the Sword of Freedom. The front door (11,11) is a trap: fall through 13,12 instead. Air Summon scrolls lie in the ancient ruins (map 75): step on 2,15 and 14,10 to wake the guards that fill the chests.",
                done = g => g.Seen(FinalBattleMapId)
            },
            new GuideStep
            {
                title = "Cross Namtar's mountain",
                how = "Map 97. You land in a sealed chamber: walk to its north end (15,9), face NORTH, open the sheet (C) and click Lockpick (it needs a point): the wall there becomes a door. At the abyss edges (24,19 and 27,19) cast Air Summon to be carried across. Reveal Glamour breaks the illusion. At the battle plain (23,26) USE the Dragon Gem: the Queen burns the army. Then Namtar.",
                done = g => g.QuestStage("final") != 0 || g.PartyHolds(RemainsName)
            },
            new GuideStep
            {
                title = "Carry Namtar's remains to the Pit",
                how = "Back on Magan (map 88): north 9 from the arrival, east 12 along the row, then south 7 over the bridge to the finger of rock. Rest at the cairn on the way. Passages will not take a Dead Body.",
                done = g => (g.QuestStage("final") & 16) != 0
            }
        };

        // Little things the player is likely to be stuck on.
        static readonly string[] AssistTips =
        {
            "Click a skill name on the character sheet (C) to USE it where you stand: Bureaucracy, Mountain Lore, Climb, Swim. Many puzzles want a skill used on a particular cell and facing.",
            "Field spells solve puzzles too: Create Wall seals a leak, Soften Stone opens a stone wall, Reveal Glamour breaks an illusion, Air Summon carries you across an abyss.",
            "Items work on the spot: USE a key, boots or gem where it belongs (standing on the right cell, facing the right way).",
            "A prisoner is freed with the right key or item at their cell; frozen or sleeping folk wake when the right event is triggered nearby. Try the places list (P) to find them.",
            "Stuck? Walk every wall of a dead-end: secret walls are drawn in a golden tint. Press Space on anything with a glowing ring."
        };

        // Each item's purpose. Matched against the item's text.
        static readonly string[][] ItemHints =
        {
            new[] { "Silver K", "Nergal's boon. Irkalla, chained on the Isle of Woe (Magan, map 88, cell 5,14), needs it: stand in front of her and Use it. You reach the isle with the Golden Boots, from the west shore at 2,14 facing east." },
            new[] { "Mushroom", "These grow in the Mystic Woods. Nergal, in the Necropolis (map 84, cell 5,9), wants them: after his court falls, Use them there and choose a volunteer." },
            new[] { "Golden Boots", "These hop the party over water you cannot wade: Use them on the west shore of the Isle of Woe (map 88, cell 2,14) facing east. They also cross the chasm at Nisir (map 74, cell 8,12)." },
            new[] { "Jade Eye", "They fit the eyeless dwarf statue in the Dwarf Valley (map 85, cell 4,3): stand before it and Use them. A tunnel opens." },
            new[] { "Skull", "A smith has been waiting for this: the forge in the Dwarf Clanhall (map 86, cell 5,7). Wake the dwarves first (Soften Stone in the vaults), then give it to him. The blade appears back on the Isle of Woe." },
            new[] { "Dragon Gem", "The Dragon Brood Queen answers it. On Namtar's mountain (map 97), Use it on the battle plain at cell 23,26 and she burns the army for you." },
            new[] { "Freedom Sword", "Reforged for one purpose. Use it at the shrine on Nisir (map 74, cell 13,4), and carry it into Namtar's mountain." },
            new[] { "Sword of Freedom", "Reforged for one purpose. Use it at the shrine on Nisir (map 74, cell 13,4), and carry it into Namtar's mountain." },
            new[] { "Water Potion", "Irkalla's gift: it lets you breathe underwater. Drink it before you enter the sunken ruins (the overworld's \"Enter sunken ruins\" at 38,16)." },
            new[] { "Air Summon", "Namtar's mountain (map 97) needs this spell: cast it at the abyss edges (cells 24,19 and 27,19) to be carried across." },
            new[] { "Dead Body", "The passages under the Necropolis will not take it. Leave it in a chest before you go on, and take it up again later." },
            new[] { RemainsName, "Carry these to the Pit of Magan. On Magan (map 88) go north 9 from the arrival, east 12, then south 7 over the bridge to the finger of rock." },
            new[] { "Stone Arms", "The broken arms of a statue. Somewhere a statue is missing them: look for a statue with its arms gone, and Use them there." },
            new[] { "Beast Horn", "A horn of the beast-god Enkidu's worshippers. It may matter in the Mystic Woods, or to someone who knows the old druids." },
            new[] { "Dragon Tooth", "A dragon's tooth. Dragons remember who helped them: it may count for something in Dragon Valley (map 102) or with a smith who works dragon bone." },
            new[] { "Mirror", "A mirror. The Slave Estate (map 107) is full of them: some of its rooms may care what a mirror shows." }
        };

        // A line per cell, shown only while its condition holds.
        static readonly CellHint[] CellHints =
        {
            H(84, 5, 9, "Hint: beat Nergal's court, then USE the Mushrooms and pick a volunteer. His boon is the Silver Key."),
            H(84, 7, 11, "Hint: the wall to the NORTH of this cell is secret. Walk into it."),
            H(78, 4, 3, "Hint: the priest wants the mud flow sealed. Stand on the fissure (5,4) facing EAST and cast Create Wall.",
                g => !g.PartyHolds("Golden Boots") && !g.Fl(106)),
            H(78, 5, 4, "Hint: face EAST and cast Create Wall here to seal the leak.",
                g => !g.PartyHolds("Golden Boots") && !g.Fl(106)),
            H(80, 4, 4, "Hint: the pirates in the dock house will not let strangers pass. Bribe them to get through to the boats.",
                g => !g.Fl185(1)),
            H(80, 3, 4, "Hint: the pirates will only let you through if you bribe them. Pay them, then go on to Ugly's boat.",
                g => !g.Fl185(1)),
            H(FinalMapId, 2, 14, "Hint: face EAST and USE the Golden Boots to hop across the water.",
                g => !g.Fl(106)),
            H(FinalMapId, 5, 14, "Hint: Irkalla wants the Silver Key. USE it here.",
                g => !g.Fl(106)),
            H(85, 4, 3, "Hint: the statue has no eyes. USE the Jade Eyes on it.",
                g => !g.Seen(86)),
            H(86, 5, 7, "Hint: the smith needs the Skull of Roba. Wake the dwarves first (Soften Stone in the vaults).",
                g => !g.PartyHolds("Freedom Sword")),
            H(90, 6, 4, "Hint: face the official and USE the Bureaucracy skill from your character sheet."),
            H(108, 7, 7, "Hint: cast a healing spell on the dragon to win the Dragon Gem.",
                g => !g.PartyHolds("Dragon Gem")),
            H(74, 5, 8, "Hint: face the rock at the end of this dead end, open the sheet (C), click Mountain Lore, then Climb. A hero needs a point in each: buy it with +.",
                g => true),
            H(74, 8, 12, "Hint: face EAST and USE the Golden Boots to leap the chasm. Beyond it, go through the door and walk to the glowing middle of the room: the floor gives way.",
                g => true),
            H(74, 10, 12, "Hint: through the door ahead, walk east to the red glow in the middle of the room (13,12): the floor gives way into Namtar's mountain."),
            H(74, 11, 12, "Hint: keep walking east to the red glow in the middle of the room (13,12). The floor gives way there."),
            H(74, 12, 12, "Hint: one more step east: the glowing middle of the room (13,12) is the way down."),
            H(74, 13, 4, "Hint: USE the Sword of Freedom at the shrine."),
            H(75, 2, 15, "Hint: beating the guard here fills the chest at 1,16 (Air Summon scrolls)."),
            H(75, 14, 10, "Hint: beating the guard here fills the chest at 15,9."),
            H(FinalBattleMapId, 15, 14, "Hint: you are sealed in. Walk north to 15,9, face north, then open the sheet (C) and click Lockpick (it needs a point). The wall becomes a door."),
            H(FinalBattleMapId, 15, 10, "Hint: one more step north (15,9): face north, then Lockpick from the sheet (C)."),
            H(FinalBattleMapId, 15, 9, "Hint: face NORTH and use Lockpick from the sheet (C): it picks the lock in this wall. It needs a point in Lockpick; buy one with +.",
                g => true),
            H(FinalBattleMapId, 24, 19, "Hint: cast Air Summon at the abyss edge to be carried across."),
            H(FinalBattleMapId, 27, 19, "Hint: cast Air Summon at the abyss edge to be carried across."),
            H(FinalBattleMapId, 23, 26, "Hint: USE the Dragon Gem here to call the Dragon Queen.")
        };

        /// <summary>
        /// Namtar's speech as five separate lines in the order written. Code that steps through
        /// them by index sees exactly five, so adding or removing a line changes that count.
        /// </summary>
        static readonly string[] NamtarLines =
        {
            "WHO DARES TREAD ON THE ASH OF MY THRONE?",
            "I crawled out of the Pit before your kingdoms had names. I took Dilmun on its knees, and it begged me to take more.",
            "You freed my slaves. You burned my army. You carry my death in your arms like a trophy, and you think that makes you worthy to face me?",
            "I have died before, little heroes. I found it... boring.",
            "Come, then. Come and give me your souls. The Pit is HUNGRY!"
        };

        // One tint per revival.
        static readonly Color[] RiseTints =
        {
            new Color(1.8f, 0.45f, 0.35f),
            new Color(0.5f, 0.95f, 1.8f),
            new Color(0.6f, 1.7f, 0.5f),
            new Color(1.9f, 1.5f, 0.5f)
        };

        /// <summary>
        /// Four curses, the same count as the four RiseTints above, so a revival number in range
        /// for one array is in range for the other. Those tints use components above 1.0 (up to
        /// 1.9), which Unity's Color stores as given, without clamping.
        /// </summary>
        static readonly string[] RiseCurses =
        {
            "You cannot kill what the Pit has sworn to keep!",
            "Again! Again you bring me to my knees, and AGAIN I rise!",
            "My death is a door, little heroes. I walk through it as I please!",
            "Dilmun's dust will drink your names. RISE, MY CHILDREN!"
        };

        /// <summary>
        /// A dark brown: all three components stay at or below 0.2, far from the over-unity values
        /// of RiseTints.
        /// </summary>
        static readonly Color ChartInk = new Color(0.2f, 0.11f, 0.05f);

        // The story in order, for the chronicle.
        static readonly Chron[] Chronicle =
        {
            C("slums", "Woke in the slums of Purgatory with nothing but wits and fists, and went looking for work, friends, something to wear and something to swing.", g => g.Seen(71)),
            C("out", "Found the weak place in Purgatory's wall and got out into the wider world of Dilmun.", g => g.Seen(72) || g.Seen(70)),
            C("marrow", "Met Marrow, the hedge-wizard of the slums, who offered a road into Low Magic.", g => g.Stage("low", 1)),
            C("phoebus", "Reached Phoebus, a city where soldiers watch the taverns and nobody asks who has the Strosstrupen's ear.", g => g.Seen(76)),
            C("temple", "Went down into the lower sanctum of Phoebus' temple and drove out the cultists; Berengaria and Mystalvision woke from their dream.", g => g.Stage("sun", 2)),
            C("sunroad", "Mystalvision taught the road of Sun Magic and sent the party off with two scrolls.", g => g.Stage("sun", 3)),
            C("highroad", "Utnapishtim taught the road of High Magic and gave two scrolls.", g => g.Stage("high", 3)),
            C("lowroad", "Marrow taught the road of Low Magic.", g => g.Stage("low", 3)),
            C("quag", "Came to Quag, a stinking town of misfits, and was greeted at the Official Visitors Information Bureau.", g => g.Seen(81)),
            C("lansk", "Reached Lansk, where officials and soldiers keep a tight hold and a bribe goes a long way.", g => g.Seen(90)),
            C("bridge", "Crossed the bridges of Lansk, past the sleepers in the barracks and the armory by the official's desk.", g => g.Seen(77) || g.Seen(73)),
            C("cove", "Found Smuggler's Cove, a hidden dock house full of pirates and the boats beyond it.", g => g.Seen(80)),
            C("necro", "Sailed to the Necropolis, the City of the Dead, and found the way to its heart through a secret wall.", g => g.Seen(84)),
            C("nergal", "Served Nergal in the Necropolis: the Mushrooms were given, a volunteer was chosen, and the Silver Key was the boon.", g => g.Fl(11)),
            C("woods", "Entered the Mystic Woods and met Hollin, the lonely druid, who asked the party to face the trees that had turned.", g => g.Seen(93)),
            C("druid", "Faced the walking trees. Hollin led the party to the standing stones, and Enkidu himself gave the road of Druid Magic.", g => g.Stage("druid", 3)),
            C("magan", "Went down into Magan, the cavern beneath the world, where heat saps the strength and Namtar's army walks.", g => g.Seen(FinalMapId)),
            C("boots", "Won the Golden Boots from the priest of the Yellow Mud Toad by sealing the leak in the city's foundations.", g => g.PartyHolds("Golden Boots")),
            C(IrkallaStageId, "Hopped the water on the Golden Boots and freed Irkalla from her chains with the Silver Key. She cursed Namtar and walked free.", g => g.Fl(106)),
            C("potion", "Irkalla's gift: a vial of potion that lets the party breathe the waters of the surface realm.", g => g.Stage("irkpotion", 1)),
            C("sunken", "Drank Irkalla's potion and went down into the sunken ruins in the Eastern Isles.", g => g.Seen(92)),
            C("clam", "Found the giant clam in the sunken grotto and took it, hoping the skull of Roba was inside.", g => g.Stage("clamtaken", 1)),
            C("valley", "Reached the Dwarf Valley, where a statue without eyes guards the way under the mountain.", g => g.Seen(85)),
            C("eyes", "Gave the statue its Jade Eyes. The wall of the tunnel slid open.", g => g.Fl(13)),
            C("clanhall", "Came up out of the tunnel into the Dwarf Clanhall, where the dwarves stand frozen as stone.", g => g.Seen(86)),
            C("dwarves", "Softened the vault walls and woke the dwarves of the Clanhall.", g => g.Fl(14)),
            C("smith", "Gave the Skull of Roba to the dwarven smith. He swore the blade would appear on the Island of Woe.", g => g.Fl(15)),
            C("sword", "Took the Sword of Freedom from its chest on the Island of Woe.", g => g.PartyHolds("Freedom Sword") || g.PartyHolds("Sword of Freedom")),
            C("freeport", "Landed at Freeport, a lawless harbour of smiths, wizards and thieves.", g => g.Seen(87)),
            C("byzanople", "Came to Byzanople, a city under siege, and watched its wall hold.", g => g.Seen(79)),
            C("siege", "Fought on the ridge above the Kingshomer army and saved the city.", g => g.Seen(99)),
            C("kingshome", "Reached Kingshome, the island camp where the war is run from.", g => g.Seen(95) || g.Seen(96)),
            C("queen", "Entered Dragon Valley and bent the Dragon Brood Queen to the party's side.", g => g.Seen(102) && g.QueenBeatenOrGem()),
            C("gem", "Won the Dragon Gem by healing the dragon beneath Lansk.", g => g.PartyHolds("Dragon Gem") || g.Fl(137)),
            C("nisir", "Climbed Nisir, the high place of worship, up through the crevice and over the snow.", g => g.Seen(74)),
            C("sworddrawn", "Raised the Sword of Freedom before the faceless god on Nisir. Lightning split the sky, struck the blade, and the whole party was charged with supernatural energy.", g => g.Stage("swordraised", 1) || g.Seen(FinalBattleMapId)),
            C("namtar", "Fell into Namtar's own mountain. Ash on the wind, fire in the river, and an abyss where the road should be.", g => g.Seen(FinalBattleMapId)),
            C("pit", "Carried Namtar's remains back to the Pit of Magan.", g => g.Seen(FinalMapId) && g.Stage("final", 1)),
            C("ulrik", "Ulrik joined the party.", g => g.Joined("Ulrik")),
            C("halifax", "Halifax joined the party.", g => g.Joined("Halifax")),
            C("lost", "Lost a companion in the dark; the party goes on a hand short.", g => g.AnyDead())
        };

        /// <summary>
        /// Not readonly: the only mutable static in this file. It is shared by every Game instance
        /// and starts as Vector3.zero until something assigns it.
        /// </summary>
        static Vector3 CrouchOffset = Vector3.zero;

        /// <summary>
        /// Each entry is (x, y, side), with side a compass letter in the same N/E/S/W sense as the
        /// facing tables. Two doors sit on the north faces of cells 7,5 and 9,5, and one on the
        /// west face of 9,4. By the Dy convention, 9,4 is the cell directly north of 9,5.
        /// </summary>
        static readonly (int x, int y, char side)[] CouncilDoors = { (7, 5, 'N'), (9, 5, 'N'), (9, 4, 'W') };

        /// <summary>
        /// Short display labels indexed by spell id, 60 slots from 0 to 59. Slots 41, 48 and 51 are
        /// null and have to be checked before a label is used. spellActionIds maps full lower-case
        /// names to the same ids: "reveal glamour" gives 13, labelled "Rev. Glamour" here, and
        /// "heal" gives 17, labelled "Healing". Inserting a name shifts every later id and breaks
        /// that correspondence.
        /// </summary>
        static readonly string[] SpellIdNames =
        {
            "Mage Fire", "Disarm", "Charm", "Luck", "Lesser Heal", "Mage Light", "Fire Light", "Elvar's Fire",
            "Poogs Vortex", "Ice Chill", "Big Chill", "Dazzle", "Mystic Might", "Rev. Glamour", "Sala's Swift",
            "Vorn's Guard", "Cowardice", "Healing", "Group Heal", "Cloak Arcane", "Sense Traps", "Air Summon",
            "Earth Summon", "Water Summon", "Fire Summon", "Death Curse", "Fire Blast", "Insect Plag.", "Whirl Wind",
            "Scare", "Brambles", "Greater Heal", "Cure All", "Create Wall", "Soften Stone", "InvokeSpirit",
            "Beast Call", "Wood Spirit", "Sun Stroke", "Exorcism", "Rage of Mit.", null, "Fire Storm", "Inferno",
            "Holy Aim", "Battle Power", "Fire Column", "Mit. Bless", null, "Armor of Lt.", "Sunlight", null,
            "Major Heal", "Disarm Trap", "Guidance", "Radiance", "Sum. Salam.", "Charger", "Zak's Speed", "Kill Ray"
        };

        /// <summary>
        /// Four model keys, one string per hero slot, in a fixed order.
        /// </summary>
        static readonly string[] FilmHeroKeys = { "WK_Heavy_Infantry_A_blue", "WK_Light_Infantry_A_green", "WK_Mage_A_purple", "WK_Priest_A_white" };

        /// <summary>
        /// The film ids in story order, 26 in all. ReelOrder below is this same list with eight
        /// more ids inserted, and ReelZones has exactly these 26 keys.
        /// </summary>
        static readonly string[] FilmOrder =
        {
            "tavern", "marrowmeet", "lowroad", "escape", "temple", "sunroad", "boots", "grove", "druidroad",
            "arrive81", "arrive77", "arrive90", "lansk", "camp", "voyage", "arrive87", IrkallaStageId, "sunken",
            "valley", "eyes", "dwarves", "forge", "sword", "highroad", "nisir", "fall"
        };

        /// <summary>
        /// The full reel holds the 26 FilmOrder ids in the same relative order plus eight more
        /// (council, tunnel, ridge, court, hive, gemcall, namtar, pit), 34 in all. Each of the 34
        /// has an entry in FilmTitles. ReelZones has no key for the eight extra ids, so its indexer
        /// throws KeyNotFoundException for them, while TryGetValue returns false.
        /// </summary>
        static readonly string[] ReelOrder =
        {
            "tavern", "marrowmeet", "lowroad", "escape", "temple", "sunroad", "boots", "grove", "druidroad",
            "arrive81", "arrive77", "arrive90", "lansk", "council", "tunnel", "camp", "ridge", "voyage", "arrive87",
            "court", IrkallaStageId, "sunken", "valley", "eyes", "dwarves", "forge", "sword", "hive", "highroad",
            "nisir", "fall", "gemcall", "namtar", "pit"
        };

        // film id -> "title|subtitle"
        static readonly Dictionary<string, string> FilmTitles = new Dictionary<string, string>
        {
            { "council", "Prince Jordan's Council|Byzanople: the war room" },
            { "tunnel", "The Tunnel Ambush|Under Byzanople" },
            { "ridge", "The Siege of Byzanople|The crack and the ridge" },
            { "court", "Nergal's Court|The Necropolis: the feeding, and the Silver Key" },
            { "hive", "The Dragon Brood Queen|The hive in Dragon Valley" },
            { "gemcall", "The Dragon Gem|The Queen answers on the battle plain" },
            { "namtar", "Namtar|The Throne of Ash" },
            { "pit", "The Pit|Namtar's remains, and the end" },
            { "tavern", "The Tavern|Purgatory: a room you walk into, recruits named at the bar" },
            { "marrowmeet", "Meeting Marrow|Purgatory: the wizard in the alley" },
            { "lowroad", "The Low Road|Marrow teaches Low Magic" },
            { "escape", "Out of Purgatory|Through the wall, into Dilmun" },
            { "temple", "The Temple of the Sun|Phoebus: the entry, and the statues that wake" },
            { "sunroad", "The Sun Road|Mystalvision teaches Sun Magic" },
            { "boots", "The Golden Boots|City of the Yellow Mud Toad" },
            { "grove", "The Walking Trees|The Mystic Wood" },
            { "druidroad", "The Druid Road|Enkidu at the standing stones" },
            { "arrive81", "Arrival: Quag|First sight of the swamp town" },
            { "arrive77", "Arrival: The Bridges|The road to Lansk" },
            { "arrive90", "Arrival: Lansk|The barracks town" },
            { "lansk", "The Dragon of Lansk|Heal it, and win the Dragon Gem" },
            { "camp", "Behind Enemy Lines|The Kingshome camp outside Byzanople" },
            { "voyage", "A Voyage|Ships and the ferry" },
            { "arrive87", "Arrival: Freeport|First sight of the harbour" },
            { IrkallaStageId, "Irkalla Freed|The Silver Key on the Isle of Woe" },
            { "sunken", "The Sunken Ruins|Irkalla's potion, the drowned street, the giant clam" },
            { "valley", "Arrival: The Dwarf Valley|The stone king" },
            { "eyes", "The Jade Eyes|The statue sees again" },
            { "dwarves", "The Dwarves Awake|The Clanhall" },
            { "forge", "The Skull at the Forge|The smith reforges the blade" },
            { "sword", "The Sword of Freedom|Back on the Isle of Woe" },
            { "highroad", "The High Road|Utnapishtim teaches High Magic" },
            { "nisir", "The Mountain of Nisir|The shrine and the Sword" },
            { "fall", "The Fall|Into Namtar's mountain" }
        };

        /// <summary>
        /// Maps each FilmOrder id to one of seven zone words: slum, town, wilds, water, dwarf,
        /// dungeon, deep. The FilmTitles values above hold a title and subtitle around one '|'.
        /// Splitting "The Fall|Into Namtar's mountain" on '|' gives "The Fall" and "Into Namtar's
        /// mountain"; a second '|' in a value would give a third piece.
        /// </summary>
        static readonly Dictionary<string, string> ReelZones = new Dictionary<string, string>
        {
            { "tavern", "slum" },
            { "marrowmeet", "slum" },
            { "lowroad", "slum" },
            { "escape", "slum" },
            { "temple", "town" },
            { "sunroad", "town" },
            { "boots", "town" },
            { "grove", "wilds" },
            { "druidroad", "wilds" },
            { "arrive81", "wilds" },
            { "arrive77", "wilds" },
            { "arrive90", "town" },
            { "lansk", "town" },
            { "camp", "town" },
            { "voyage", "water" },
            { "arrive87", "town" },
            { IrkallaStageId, "water" },
            { "sunken", "water" },
            { "valley", "wilds" },
            { "eyes", "dwarf" },
            { "dwarves", "dwarf" },
            { "forge", "dwarf" },
            { "sword", "dungeon" },
            { "highroad", "town" },
            { "nisir", "deep" },
            { "fall", "wilds" }
        };

        /// <summary>
        /// Five ids, Cult0 to Cult4, numbered from zero.
        /// </summary>
        static readonly string[] TempleCult = { "Cult0", "Cult1", "Cult2", "Cult3", "Cult4" };

        /// <summary>
        /// Five stretches of the route to the Pit, each a rectangle from (x0, y0) to (x1, y1). The
        /// hounds and brood entries have equal ends on both axes, so they only cover a cell if both
        /// ends are inclusive. Read that way, dead spans 3 by 3 cells (x 7..9, y 10..12), and
        /// wardens and cairn cover two cells each. The list runs east along x, then south at x = 20
        /// from hounds (y 7) to brood (y 10).
        /// </summary>
        static readonly FinalStation[] FinalStations =
        {
            new FinalStation { id = "dead", x0 = 7, y0 = 10, x1 = 9, y1 = 12 },
            new FinalStation { id = "wardens", x0 = 15, y0 = 6, x1 = 16, y1 = 6 },
            new FinalStation { id = "cairn", x0 = 18, y0 = 6, x1 = 19, y1 = 6 },
            new FinalStation { id = "hounds", x0 = 20, y0 = 7, x1 = 20, y1 = 7 },
            new FinalStation { id = "brood", x0 = 20, y0 = 10, x1 = 20, y1 = 10 }
        };

        /// <summary>
        /// Computed once by BuildFinalRoute when the class is initialised. Static fields in this
        /// file initialise top to bottom, so FinalStations above already holds its values at that
        /// point. Fields declared in other parts of the partial class have no defined order
        /// relative to this file, and one read here before its initialiser has run still holds its
        /// default value.
        /// </summary>
        static readonly Vector2Int[] FinalRoute = BuildFinalRoute();

        /// <summary>
        /// Lines in display order. Several start with '#', '~' or '^' as a leading marker, so a
        /// plain line added here must not begin with one of those characters.
        /// </summary>
        static readonly string[] CreditLines =
        {
            "#DRAGON WARS",
            "A Re-imagining",
            "",
            "The Beast has been cast back into the Pit.",
            "Dilmun is free.",
            "",
            "",
            "~In loving memory of and many thanks to",
            "#Morgan \"Quill\" Ashdown",
            "~November 17, 2025",
            "",
            "",
            "",
            "Original game: Dranora Productions, 1989",
            "Re-imagined by a player who never forgot it.",
            "",
            "",
            "",
            "Thank you for playing.",
            "",
            "",
            "",
            "~This is an unofficial, non-commercial fan tribute made out of love for the game.",
            "~It is free, it is not for sale and never will be, and its source code is not published.",
            "~It is shared only as an installer, for anyone who wants to relive a great game.",
            "~The maker owns the original floppy edition of Dragon Wars and a digital copy from GOG.",
            "~Dragon Wars and its story, characters, names and original works belong to their rights holders.",
            "~This project is not affiliated with or endorsed by Dranora or any rights holder.",
            "~It also includes licensed third-party art, audio and effects, used under their licences.",
            "~If you hold rights to Dragon Wars and would like this removed, please just ask, and it will be.",
            "",
            "",
            "",
            "^But I really wish you wouldn't..."
        };

        /// <summary>
        /// GemNamtarAt stands at z 74 and GemLandAt at z 48, 26 units nearer the origin; both are
        /// centred on x = 0 at ground height.
        /// </summary>
        static readonly Vector3 GemNamtarAt = new Vector3(0f, 0f, 74f);
        static readonly Vector3 GemLandAt = new Vector3(0f, 0f, 48f);
        /// <summary>
        /// The same point as GemCams[5]. GemCams[6] keeps its x and height and moves 7 units
        /// further along z, to 25.
        /// </summary>
        static readonly Vector3 GemStareCam = new Vector3(1.2f, 1.7f, 18f);
        /// <summary>
        /// Seven camera points. The first stands well off to the side at x = -30. Entries 1 to 4
        /// come in from z 86 to z 69.6 while dropping from a height of 2.2 to between 1.2 and 1.5.
        /// They pass the z 74 of GemNamtarAt between entries 2 and 3.
        /// </summary>
        static readonly Vector3[] GemCams =
        {
            new Vector3(-30f, 5f, 36f),
            new Vector3(10f, 2.2f, 86f),
            new Vector3(4.6f, 1.4f, 79f),
            new Vector3(3.2f, 1.2f, 70f),
            new Vector3(1.7f, 1.5f, 69.6f),
            new Vector3(1.2f, 1.7f, 18f),
            new Vector3(1.2f, 1.7f, 25f)
        };

        /// <summary>
        /// Key-and-description pairs; each inner array holds exactly two strings, label first. The
        /// F1 row describes the page itself, and the Purgatory beat's text tells players that F1
        /// shows the controls.
        /// </summary>
        static readonly string[][] HelpKeys =
        {
            new[] { "Arrows / WASD", "Walk, turn" },
            new[] { "Space / F", "Visit the nearest place (or click it)" },
            new[] { "C", "Character sheet: skills, spells, gear" },
            new[] { "P", "Places nearby (click one to walk there)" },
            new[] { "J", "Journal: story cards and the manual's paragraphs" },
            new[] { "T", "Chart of Dilmun (overworld)" },
            new[] { "F6 / F9", "Quick save / quick load" },
            new[] { "M / X", "Mute music / mute effects and ambience" },
            new[] { "Esc", "Pause menu: save, load, options" },
            new[] { "F1", "This page" }
        };

        // facing: 0 N, 1 E, 2 S, 3 W
        static readonly Vector3[] Dir3 =
        {
            new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, -1f), new Vector3(-1f, 0f, 0f)
        };

        /// <summary>
        /// Four piece names. The guide and EpicStops place Irkalla at 5,14 on FinalMapId, the same
        /// cell the isle beat measures from.
        /// </summary>
        static readonly string[] IrkallaChains = { "Chain post", "Chain link", "Cuff", "Ankle shackle" };

        /// <summary>
        /// Six map ids with heading-style names. Each id also appears in DestNames, which uses
        /// lower-case running-text wording for the same places (70 is "The roads and seas of
        /// Dilmun" here and "the roads of Dilmun" there). The indexer throws KeyNotFoundException
        /// for any other map id.
        /// </summary>
        static readonly Dictionary<int, string> LandNames = new Dictionary<int, string>
        {
            { 70, "The roads and seas of Dilmun" },
            { 71, "Purgatory" },
            { 74, "Nisir" },
            { 84, "The Necropolis" },
            { 93, "The Mystic Woods" },
            { 102, "Dragon Valley" }
        };

        /// <summary>
        /// A step with title and text only; it sets neither done nor lead. It must stay above
        /// Milestones, which puts it in its own array. Declared below, it would be read before its
        /// initialiser ran, and the array would store null.
        /// </summary>
        static readonly GuideStep MeetSlums = new GuideStep
        {
            title = "Meet the people of the slums",
            how = "Talk to everyone (P lists the places nearby; walk to a name and press Space). Marrow, the hedge-wizard, starts your magic; the barkeep can find you a companion."
        };

        /// <summary>
        /// Four milestones over Guide. The first carries its own step list, and the rest give g0
        /// and g1, which line up with Guide as half-open ranges. 0..1 is the Purgatory step alone,
        /// 1..9 covers the roads through the Dragon Gem, and 9..13 covers the last four steps,
        /// Nisir to the Pit, where 13 is Guide's length. Adding a Guide step shifts every later
        /// index.
        /// </summary>
        static readonly Milestone[] Milestones =
        {
            new Milestone
            {
                // This milestone gives no g0 or g1 and supplies own instead, holding the single
                // MeetSlums step.
                title = "Survive the slums of Purgatory",
                lore = "You have only your wits and your fists: find work, find friends, find something to wear and something to swing.",
                own = new GuideStep[] { MeetSlums }
            },
            new Milestone
            {
                title = "Find a way out of Purgatory",
                lore = "Its gates are watched, but every wall has a weak place, and someone in the slums knows the way.",
                g0 = 0, g1 = 1
            },
            new Milestone
            {
                title = "Cross Dilmun",
                lore = "The City States are none too friendly with one another, and the formal practice of magic is outlawed: sway hearts and minds as you travel. Free Irkalla, forge the Sword of Freedom, win the Dragon Gem.",
                g0 = 1, g1 = 9
            },
            new Milestone
            {
                title = "Topple Namtar, the Beast from the Pit",
                lore = "Vengeance must be yours. Climb Nisir, cross Namtar's own mountain, and carry the Beast's remains to the Pit.",
                g0 = 9, g1 = 13
            }
        };

        /// <summary>
        /// Twelve names. This is the only public member in the file, so code outside Game can read
        /// it.
        /// </summary>
        public static readonly string[] SuggestedNames = { "Brannoc", "Selka", "Ormund", "Tavi", "Hesh", "Marlow", "Ilsa", "Garrow", "Pell", "Nuri", "Dorrin", "Kesh" };

        /// <summary>
        /// Three colours, for indices 0 to 2; any index above 2 is out of range.
        /// </summary>
        static readonly Color[] CompanionColors =
        {
            new Color(0.4f, 0.8f, 0.9f), new Color(0.9f, 0.6f, 0.8f), new Color(0.8f, 0.85f, 0.5f)
        };

        // The manual's magic roads: which map to walk to and who teaches each.
        static readonly MagicRoad[] MagicRoads =
        {
            new MagicRoad { school = Skill.LowMagic, name = "Low Magic", map = 71,
                lore = "Taught by bush wizards and holy men, and the gate to every other school: no one may learn the rest without it.",
                rumour = "Someone in the slums still teaches the low arts, though Namtar has outlawed the rest.",
                found = "In a back alley of Purgatory a mad old gnome keeps a magic shop. Beside it a hedge-wizard named Marrow wants his cellar cleared of vermin before he will teach." },
            new MagicRoad { school = Skill.SunMagic, name = "Sun Magic", map = 76,
                lore = "Public and legal, the healing and shining school. Its master is Mystalvision, High Priest of the Temple of the Sun.",
                rumour = "The Temple of the Sun in Phoebus still teaches, but its acolytes whisper that Mystalvision is not himself.",
                found = "Phoebus, the Temple of the Sun. Mystalvision teaches there, but Namtar's cultists have whispered him mad. The acolyte Berengaria will help anyone who already knows the low arts." },
            new MagicRoad { school = Skill.DruidMagic, name = "Druid Magic", map = 93,
                lore = "The way of the elements and the beasts, purest and gentlest of the schools. The druid brotherhood is broken, and Enkidu the beast-god is gone from his forest.",
                rumour = "Druid shrines still stand in the deep woods. Seek the beast-god Enkidu.",
                found = "In the Mystic Woods a lonely druid named Hollin keeps the shrine. The old trees of the grove have turned; face them, and Enkidu will stand among the standing stones." },
            new MagicRoad { school = Skill.HighMagic, name = "High Magic", map = 101,
                lore = "The most powerful school and the most hunted. Its master Lanac'toor was destroyed, but rumour says he had a teacher in the Eastern Isles.",
                rumour = "Lanac'toor's own teacher is said to live somewhere in the Eastern Isles. Ask the old soldiers and sailors.",
                found = "Utnapishtim the Faraway lives in his hidden house, and he taught Lanac'toor. He will teach anyone who knows the low arts and can break the guardians still keeping Lanac'toor's watch below his house." }
        };

        /// <summary>
        /// Eight road omens with no map, flag or condition attached to any of them.
        /// </summary>
        static readonly string[] OmensRoad =
        {
            "A crow watches you from a milestone, and does not fly when you pass.",
            "Smoke stands on the horizon, far too straight to be a cookfire.",
            "You pass a gibbet. Its tenant wore Namtar's colours, once.",
            "A cart lies on its side in the ditch. Nobody has come for the horse.",
            "The wind carries a sound like a bell, from nowhere that has a bell.",
            "Fresh hoofprints cross the road, and every one of them is iron-shod.",
            "A farmer boards up his windows as you go by, and will not meet your eyes.",
            "Someone has scratched a name on a post, and someone else has scratched it out."
        };

        /// <summary>
        /// Six entries that speak of the party being sought. Unlike Beats, they carry no trigger
        /// condition.
        /// </summary>
        static readonly string[] OmensShadow =
        {
            "A patrol rides past at a distance, counting heads. Yours, perhaps.",
            "On a wall, in fresh chalk: a likeness of you, and a price.",
            "The birds fall silent as you pass, and take up their song again behind you.",
            "A pedlar offers you news for a coin: they are asking after a party of four.",
            "Far to the north, the sky is the colour of old iron. Under it, something is waking.",
            "You feel watched, the way a thing is watched by something that is in no hurry."
        };

        /// <summary>
        /// Matches only the whitespace between sentences, so Regex.Split keeps the end punctuation
        /// with the sentence before it. The lookbehind needs '.', '!' or '?', optionally followed
        /// by a straight or curly closing quote. The lookahead needs a capital A-Z or an opening
        /// quote. "He said "Go." Then he left." splits into two sentences after the closing quote,
        /// while "it was late. then" does not split, because t is lower-case.
        /// </summary>
        static readonly Regex SentenceEnd = new Regex(@"(?<=[.!?][""”]?)\s+(?=[A-Z""“])");

        /// <summary>
        /// Ten named speakers. Each name is also a key in PitTalk, spelled the same, because the
        /// default dictionary comparer is exact and case-sensitive.
        /// </summary>
        static readonly string[] PitNamed =
        {
            "Marrow", "Hollin", "Utnapishtim", "Berengaria", "Mystalvision", "Irkalla", "Nergal",
            "Prince Jordan", "The Clerk of Lansk", "Captain of the Guard"
        };

        /// <summary>
        /// Two lines per speaker, keyed by the names in PitNamed. A name added to PitNamed without
        /// an entry here makes the indexer throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string[]> PitTalk = new Dictionary<string, string[]>
        {
            { "Marrow", new[] { "You did it, my dears. Hedge-wizards will sing of this for a hundred years.", "I told every rat in Purgatory you would come back. Nobody believed me." } },
            { "Hollin", new[] { "Listen. The woods are breathing again. Enkidu would have been proud of you.", "The roots remember who lit the fires. They will remember who put them out." } },
            { "Utnapishtim", new[] { "I have waited a very long time for the Pit to go quiet. Thank you.", "The high magic was never the danger. Only the hand that held it." } },
            { "Berengaria", new[] { "The Sun is up again, and not only in the sky.", "The temple bells will ring tonight, whether the bell-ringers are sober or not." } },
            { "Mystalvision", new[] { "Magic was never the enemy. Only the man who feared it, and the god who fed him.", "Teach what you know. That is how a ban on magic ends." } },
            { "Irkalla", new[] { "It is over. The Beast is gone, and so is the grief he fed on.", "Go on. Be loved. You have earned it." } },
            { "Nergal", new[] { "I clung to an old grudge for too long. The dead will rest tonight.", "Your key opened more than a door." } },
            { "Prince Jordan", new[] { "Byzanople will carve your names in stone, as long as there is stone left to carve.", "Ask anything of me. Anything at all." } },
            { "The Clerk of Lansk", new[] { "I have prepared the paperwork. All of it. It says: thank you.", "Form 27-B, 'Salvation of the Realm', approved. Stamp pending." } },
            { "Captain of the Guard", new[] { "Stand easy, heroes. The watch is yours to command, if you want it.", "Not a single soldier left their post. Not one." } }
        };

        /// <summary>
        /// Six lines with no named speaker, kept apart from PitTalk.
        /// </summary>
        static readonly string[] PitTalkCrowd =
        {
            "You saved us! You saved all of us!",
            "I thought I would die in that slum. Now look at the sky.",
            "Is it true he sank screaming? Good.",
            "My children will hear about this day.",
            "Bless you, every one!",
            "I never thought I would see the sun again."
        };

        /// <summary>
        /// Regex fragments, not plain words. A trailing '?' makes the last letter optional, so
        /// "guards?" matches guard and guards, and "\w*" takes any word ending, so "militia\w*"
        /// also matches militiamen. Each entry is joined unescaped into PersonRx, so a new entry
        /// containing '.', '(' or another regex character changes the pattern.
        /// </summary>
        static readonly string[] PersonWords =
        {
            "guards?", "soldiers?", "militia\\w*", "officials?", "officers?", "captain", "sailors?", "pirates?",
            "wizards?", "mages?", "sorcer\\w+", "priests?", "monks?", "pilgrims?", "cultists?", "merchants?",
            "vendors?", "traders?", "shopkeeper", "barkeep\\w*", "bartender", "innkeeper", "slaves?", "beggars?",
            "thieves", "thief", "urchins?", "child", "children", "boy", "girl", "woman", "women", "lady", "ladies",
            "man", "men", "gents?", "fellow", "stranger", "figure", "hermit", "witch", "hag", "dwarf", "dwarves",
            "elf", "king", "queen", "princess", "prince", "lord", "noble", "farmer", "peasants?", "gypsy", "drunks?",
            "mercenar\\w+", "barbarian", "warriors?", "knights?", "scholars?", "professor", "students?", "healer",
            "nun", "fairy", "fairies", "spirits?", "ghosts?", "wraiths?", "specters?", "phantoms?", "creature",
            "villagers?"
        };

        /// <summary>
        /// Same fragment rules as PersonWords, but some entries need a neighbouring word: "pool of"
        /// and "(a|the) well" do not fire on "pool" or "well" alone. "(a|an|the) \w* ?cave" allows
        /// one optional word in between, so both "the cave" and "a dark cave" match.
        /// </summary>
        static readonly string[] ObjectWords =
        {
            "statue", "image of", "idol", "pond", "pool of", "(a|the) well", "fountain", "altar", "slab", "monolith",
            "obelisk", "grave", "tomb", "coffin", "sarcophag\\w+", "corpse", "skeleton", "throne", "mirror",
            "(a|the) pit", "cairn", "totem", "pedestal", "shrine", "(a|an|the) \\w* ?cave"
        };

        /// <summary>
        /// Whole-word match, with \b on both sides and case ignored. "The Guards bar the gate"
        /// matches "Guards". "Manor" does not match "man", because no word boundary follows the n.
        /// </summary>
        static readonly Regex PersonRx = new Regex(@"\b(" + string.Join("|", PersonWords) + @")\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only a leading \b, so an entry also matches the start of a longer word: "statue" hits
        /// "statues" and "tomb" hits "tombs".
        /// </summary>
        static readonly Regex ObjectRx = new Regex(@"\b(" + string.Join("|", ObjectWords) + ")", RegexOptions.IgnoreCase);

        // Written speech: a paragraph that addresses the hero.
        static readonly Regex SpeechRx = new Regex(@"[""“]|\b(says?|said|asks?|tells?|greets?|growls?|snarls?|mutters?|whispers?|shouts?|cries|calls?|demands?|offers?|warns?|intones?|speaks?|replies|answers?|announces?|exclaims?|sneers?|laughs?|smiles|winks|bars?|blocks?|stops?|approaches|sits|stands?|lounges?|watch(es)?|eyes|looks up|guards? the|bearing|hugs|waves|beckons|bows|nods|grins|frowns|glares|scowls|bless(es)?|barks?|hails?|begs?|pleads?)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Case-insensitive. "sign" counts only after a, the or this, while bureau, plaque and
        /// inscription count on their own, so "the Official Visitors Information Bureau" matches on
        /// Bureau.
        /// </summary>
        static readonly Regex SignRx = new Regex(@"\b(a|the|this) sign\b|\bbureau\b|\bplaque\b|\binscription\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Either the whole word "falling" or the exact phrase "where did the floor go". The phrase
        /// has no boundaries, so it matches anywhere inside a longer sentence, in any letter case.
        /// </summary>
        static readonly Regex HoleRx = new Regex(@"\bfalling\b|where did the floor go", RegexOptions.IgnoreCase);
        /// <summary>
        /// Plain substrings with no \b: "ambush" also matches "ambushed" and "ambushers".
        /// "envelopes you" needs that exact wording, so the noun "envelopes" alone does not fire.
        /// </summary>
        static readonly Regex HiddenRx = new Regex("ambush|sleep spell|cosmic force|envelopes you", RegexOptions.IgnoreCase);

        // old map id -> readable place label
        static readonly Dictionary<int, string> DestNames = new Dictionary<int, string>
        {
            { 70, "the roads of Dilmun" }, { 71, "Purgatory" }, { 72, "the Slave Camp" },
            { 74, "Nisir" }, { 75, "the ancient ruins" }, { 78, "the Yellow Mud Toad" },
            { 79, "Byzanople" }, { 80, "Smuggler's Cove" }, { 84, "the Necropolis" },
            { 85, "the Dwarf Valley" }, { 86, "the Dwarf Clanhall" }, { 87, "Freeport" },
            { FinalMapId, "Magan" }, { 89, "the slave market" }, { 90, "Lansk" }, { 91, "the sunken ruins" },
            { 93, "the Mystic Woods" }, { 94, "the decaying city" },
            { 95, "Kingshome" }, { 96, "Pilgrim's Dock" }, { FinalBattleMapId, "Namtar's mountain" },
            { 98, "the Old Dock" }, { 99, "the Kingshome camp" }, { 102, "Dragon Valley" },
            { 76, "the city streets" }, { 103, "the hunchback's cellars" },
            { 104, "the cellars of the Yellow Mud Toad" },
            { 108, "the vaults beneath Lansk" }, { 109, "the depths of the ancient ruins" },
            { 105, "Jordan's rooms" }, { 106, "the Byzanople tunnels" },
            { 107, "the Slave Estate" }
        };

        // A special square that springs a trap.
        static readonly Regex TrapRx = new Regex(@"\bpit!|\btrap|\bsnare|\bdart|\bneedle", RegexOptions.IgnoreCase);

        /// <summary>
        /// Seven colours indexed by place kind, in the same order as KindName below: 0 none, 1
        /// door, 2 shop, 3 trouble, 4 someone, 5 treasure, 6 sight. Both arrays have to grow
        /// together, or an index valid in one is out of range in the other.
        /// </summary>
        static readonly Color[] KindColor =
        {
            Color.white,                        // None
            new Color(1.0f, 0.55f, 0.15f),      // door: orange
            new Color(0.3f, 0.9f, 1.0f),        // shop: cyan
            new Color(1.0f, 0.25f, 0.25f),      // trouble: red
            new Color(0.95f, 0.9f, 0.4f),       // someone: pale gold
            new Color(1.0f, 0.8f, 0.2f),        // treasure: gold
            new Color(0.75f, 0.6f, 1.0f)        // sight
        };
        /// <summary>
        /// Seven labels, index for index with KindColor.
        /// </summary>
        static readonly string[] KindName =
            { "", "Door", "Shop", "Trouble", "Someone", "Treasure", "Sight" };

        /// <summary>
        /// Read by position with AttrNames: Strength 1, Dexterity 2, Intelligence 1, Spirit 2. Both
        /// arrays have four entries and have to stay the same length.
        /// </summary>
        static readonly int[] AttrCost = { 1, 2, 1, 2 };

        /// <summary>
        /// Every Skill value, cached once. Enum.GetValues orders them by numeric value, not by
        /// declaration order, so renumbering the enum reorders this array.
        /// </summary>
        static readonly Skill[] AllSkills = (Skill[])Enum.GetValues(typeof(Skill));

        /// <summary>
        /// Four names, in the order AttrCost shares.
        /// </summary>
        static readonly string[] AttrNames = { "Strength", "Dexterity", "Intelligence", "Spirit" };

        /// <summary>
        /// Captures the digits after "Read paragraph " and is case-sensitive. "Read paragraph 27."
        /// gives group 1 "27", while "read paragraph 27" does not match.
        /// </summary>
        static readonly Regex ParaRef = new Regex(@"Read paragraph (\d+)");
        /// <summary>
        /// Parses one shop line: group 1 a single letter or digit before ')', group 2 the item
        /// name, and then either group 3 the price digits after '$' or group 4 the word Priceless.
        /// "A)-Long Sword -- $120" gives A, "Long Sword" and 120. "3) Dragon Gem #12 Priceless"
        /// gives 3, "Dragon Gem" and Priceless, with group 3 unmatched. The lazy name stops at the
        /// first "--" or "#digits", and two characters before ')' do not match.
        /// </summary>
        static readonly Regex ShopLine = new Regex(@"^\s*([A-Za-z0-9])\)[-\s]\s*(.+?)\s*(?:--|#\d+)\s*(?:\$(\d+)|(Priceless))\s*$");
        /// <summary>
        /// Unanchored: takes the first "has N gold" anywhere in the text, so "Selka has 40 gold"
        /// gives 40. Only plain digits are captured, with no sign or separators.
        /// </summary>
        static readonly Regex GoldLine = new Regex(@"has (\d+) gold");
        /// <summary>
        /// Multiline makes ^ match at each line start, so Matches returns one name per line. "Selka
        /// has 40 gold" followed by "Pell has 7 gold" on the next line gives "Selka" and "Pell".
        /// Leading spaces are skipped, and a name with spaces such as "Old Pell" is kept whole.
        /// </summary>
        static readonly Regex WhoHas = new Regex(@"^\s*(.+?)\s+has \d+ gold", RegexOptions.Multiline);

        /// <summary>
        /// Ten triples, read by position. The third number is always 0 to 3, the range of the
        /// facing indices used by Dx, Dy and Dir3.
        /// </summary>
        static readonly int[][] ClanSpots =
        {
            new[] { 8, 1, 1 }, new[] { 10, 1, 3 }, new[] { 9, 3, 0 }, new[] { 8, 3, 1 }, new[] { 10, 3, 3 },
            new[] { 4, 6, 0 }, new[] { 6, 6, 1 }, new[] { 4, 8, 2 }, new[] { 6, 8, 3 }, new[] { 5, 5, 0 }
        };

        /// <summary>
        /// Matches pipe-separated text of the form |X|)|name| with X one letter from A to H. The
        /// name is captured up to the next pipe, so "|C|)|Brannoc|" gives "Brannoc"; a letter
        /// outside A-H does not match.
        /// </summary>
        static readonly Regex TavernNameRx = new Regex(@"\|[A-H]\|\)\|([^|]+)\|");

        /// <summary>
        /// Each beat has a when test over the live Game; some also name a map, and some carry
        /// milestone and a levelup sting. The three Byzanople plan beats share one flag test and
        /// differ only in map (105, 79, 99), so at most one of them holds at a time. Most milestone
        /// beats check state and then vm != null before vm.GetFlag, and &amp;&amp; stops at the
        /// first false term, so GetFlag is not reached with a null vm. The Nergal beat's |gx-5|
        /// &lt;= 2 and |gy-9| &lt;= 2 covers a 5 by 5 block from 3,7 to 7,11.
        /// </summary>
        static readonly Beat[] Beats =
        {
            new Beat { id = "purgatory", map = 71, title = "Purgatory",
                text = "Stripped of everything and turned loose in the slums, you are alive, and that is the most the harbor officials will say for you. No one escapes Purgatory, so the people here have stopped trying. Walk the streets, talk to whoever will talk, and find the way out. (F1 shows the controls.)",
                when = g => g.map.id == 71 },
            new Beat { id = "dilmun", map = 70, title = "Beyond the Walls",
                text = "The slum is behind you, and for the first time the sky is yours. Dilmun lies open: city states that cannot agree on the time of day, roads watched by Namtar's patrols, and a sea that will carry a ship to wherever a ship may go. You have no coin, no armour and no name worth knowing. That is how every legend starts.",
                when = g => g.map.id == 70 },
            new Beat { id = "byzanople", map = 79, title = "Byzanople Under Siege",
                text = "Smoke lies over the walls and a tattered banner still hangs from the gate. Kingshome has camped around Byzanople for months, and every few minutes its archers and catapults reach over the wall again. Stay under the eaves, watch the sky, and remember that the people in these streets have nowhere else to go.",
                when = g => g.map.id == 79 },
            new Beat { id = "byzplan105", map = 105, title = "Jordan's Plan",
                text = "Prince Jordan will strike the Kingshomer camp tonight, through a secret passage out of the citadel, and he has told you to look around the city until he is ready. Climb back to the streets by any of the three stairways marked \"Stairs up to the streets of Byzanople\" (one is just beside the council door; P lists them all). When you are ready, take the \"Stairs to the Kingshome camp\" in the heart of the city: Jordan will meet you on them.",
                when = g => g.map.id == 105 && g.vm.GetFlag(36, 153) && !g.vm.GetFlag(33, 153) && !g.vm.GetFlag(34, 153) },
            new Beat { id = "byzplan79", map = 79, title = "Waiting for Nightfall",
                text = "The garrison is slipping away to the citadel and the defenders watch the walls in silence. Explore, rest, shop and spend what you have: nothing is lost by waiting. The stairs to the Kingshome camp, in the heart of the city, are the way to the attack; the hidden passage to the east leads to the same place.",
                when = g => g.map.id == 79 && g.vm.GetFlag(36, 153) && !g.vm.GetFlag(33, 153) && !g.vm.GetFlag(34, 153) },
            new Beat { id = "byzcamp99", map = 99, title = "Behind Enemy Lines",
                text = "Mountain rock, the smell of a thousand cook fires, and Buck Ironhead shouting at his new recruits somewhere ahead. The crack in the rock a few steps from here is where the attack begins. Heal, buy and prepare first: stepping into it begins the battle.",
                when = g => g.map.id == 99 && g.vm.GetFlag(36, 153) && !g.vm.GetFlag(33, 153) && !g.vm.GetFlag(34, 153) },
            new Beat { id = "ban", title = "The Ban on Magic",
                text = "The people here lower their voices when they speak of spells. King Drake of Kingshome, a puppet on Namtar's string, forbade the craft, and the Stosstrupen hunted the great sorcerers down one by one. Only Low Magic still hides in plain sight, taught by hedge wizards and holy men. If the old knowledge survives, it survives in out-of-the-way places.",
                when = g => g.map.id != 71 && DungeonBuilder.LookFor(g.map.id) == DungeonBuilder.Look.Town },
            new Beat { id = "nisir", map = 74, title = "The Mountain of Nisir",
                text = "Nisir rises out of the fog like a broken tooth. Climbers who go up it speak of what they saw there in whispers, and the ones who come down are not the ones who went up. Whatever Namtar fears, it may be found where the air grows thin.",
                when = g => g.map.id == 74 },
            new Beat { id = "woods", map = 93, title = "The Mystic Woods",
                text = "The trees lean in as if to listen. Druids once kept these glades, and the beast-god Enkidu was worshipped here before Namtar's men burned the shrines. Something old is still awake under the roots.",
                when = g => g.map.id == 93 },
            new Beat { id = "necropolis", map = 84, title = "The Necropolis",
                text = "A city of the dead, and no one has told its inhabitants that they ought to be quiet. Namtar's reach goes further than the living, and the grave is no longer a place anyone can count on.",
                when = g => g.map.id == 84 },
            new Beat { id = "valley", map = 102, title = "Dragon Valley",
                text = "The ground is warm, and the bones are far too large for any cow. The war has gone on for so long that even the dragons have chosen sides. Choose carefully what you disturb.",
                when = g => g.map.id == 102 },
            new Beat { id = "underworld", map = FinalMapId, title = "Magan, Beneath the World",
                text = "Stairs go down, and down, and the cold has a smell. This is the road to the Pit, where Namtar keeps what he has taken from Dilmun. Turning back is still possible. It will not stay possible for long.",
                when = g => g.map.id == FinalMapId },
            new Beat { id = "shadow", title = "A Shadow Over Your Road",
                text = "Word of you has outrun you. Merchants repeat it, soldiers argue about it, and somewhere far below the earth something that does not sleep has heard your name. You are no longer a prisoner who walked out of Purgatory. You are a problem.",
                when = g => g.exploredByMap.Count >= 6 },
            new Beat { id = "nergal", title = "Nergal's Court",
                text = "The dead keep court here, and their lord has not forgotten how to be obeyed. Nergal wants a thing from the Mystic Woods, and he will pay for it in the only coin he has: what he knows about the way to the Pit. Bring him the mushrooms, and choose who will take them.",
                when = g => g.map.id == 84 && Mathf.Abs(g.gx - 5) <= 2 && Mathf.Abs(g.gy - 9) <= 2 },
            new Beat { id = "isle", title = "The Isle of Woe",
                text = "A strip of black rock in a sea of ash and steam, and someone is chained at the heart of it. Water you cannot wade bars the way. Whoever can hop it will hear her name: Irkalla, once Nergal's, and no friend of his since.",
                when = g => g.map.id == FinalMapId && Mathf.Abs(g.gx - 5) <= 4 && Mathf.Abs(g.gy - 14) <= 4 },
            new Beat { id = "sunken", map = 92, title = "The Sunken Ruins",
                text = "Green light, slow water and the weight of a drowned city over your head. A hero who has the breath for it will find old bones here, and one skull in particular that a smith has been waiting for.",
                when = g => g.map.id == 92 },
            new Beat { id = "dwarfvalley", map = 85, title = "The Dwarf Valley",
                text = "A valley the war forgot, and the dwarves stopped being forgotten when they stopped moving. Statues crowd the clearing, and one of them has lost its eyes. Someone has them, or knows who does.",
                when = g => g.map.id == 85 },
            new Beat { id = "clanhall", map = 86, title = "The Clanhall",
                text = "Cold forges, still anvils and a great hall where the clan stands exactly as it did the day the spell took it. Under the stone are vaults. Where the stone is hardest, something is kept.",
                when = g => g.map.id == 86 },
            new Beat { id = "ruins75", map = 75, title = "The Ancient Ruins",
                text = "Stone older than Dilmun's oldest kings, and guarded by things that were not told the kingdoms ended. Their treasure is real. So are they.",
                when = g => g.map.id == 75 },
            new Beat { id = "mountain", map = FinalBattleMapId, title = "The Mountain of Salvation",
                text = "Namtar's own mountain, and it is hollow: a cavern of wet violet rock, crystal glow in the dark, and water dripping from a roof you cannot see. Everything you were told to bring is needed here. Nothing past this point is forgiving.",
                when = g => g.map.id == FinalBattleMapId },
            new Beat { id = "nergaldeal", milestone = true, sting = "levelup", title = "A Boon from the Dead",
                text = "Nergal keeps his word, which is more than most of the living can say. The key in your hand opens a chain that has held Irkalla for an age.",
                when = g => g.state == State.Explore && g.vm != null && g.vm.GetFlag(11, 153) },
            new Beat { id = "irkallafree", milestone = true, sting = "levelup", title = "Irkalla Freed",
                text = "The chains fall, the steam clears, and the first free breath Irkalla has drawn in an age is a curse on Namtar. She has given you what she can: a breath of the deep, and the knowledge that a blade can be reforged.",
                when = g => g.state == State.Explore && g.vm != null && g.vm.GetFlag(106, 153) },
            new Beat { id = "dwarvesawake", milestone = true, sting = "levelup", title = "The Dwarves Awake",
                text = "A shudder runs through the hall, then a cough, then an argument. The clan is back, and the smith is already asking what you have brought him.",
                when = g => g.state == State.Explore && g.vm != null && g.vm.GetFlag(14, 153) },
            new Beat { id = "queenyield", milestone = true, sting = "levelup", title = "The Brood Queen Yields",
                text = "The great dragon folds her wings and bows her head. Her brood has fought for its home and lost, and she knows a better enemy waits beyond the valley. The hoard is yours, and one day she may answer if you bring her the Dragon Gem.",
                when = g => g.state == State.Explore && g.QueenBeaten },
            new Beat { id = "queenword", milestone = true, sting = "levelup", title = "The Queen's Word",
                text = "The Dragon Brood Queen has heard your name and weighed it. Use the Dragon Gem when the hour is darkest, and she will answer.",
                when = g => g.state == State.Explore && g.vm != null && g.vm.GetFlag(137, 153) },
            new Beat { id = "sword", milestone = true, sting = "levelup", title = "The Sword of Freedom",
                text = "Forged from a skull and the will of a free people, it hums in your hand. Whatever waits in Namtar's mountain, you do not face it unarmed.",
                when = g => g.state == State.Explore && (g.PartyHolds("Freedom Sword") || g.PartyHolds("Sword of Freedom")) }
        };

        /// <summary>
        /// Triples of map, x, y, in the same order as the guide's coordinates: {78, 4, 3} is the
        /// cell the guide gives for the priest on map 78. One entry uses FinalMapId, so it follows
        /// that constant.
        /// </summary>
        static readonly int[][] UnreadCells =
        {
            new[] { 72, 8, 9 },
            new[] { 72, 6, 9 },
            new[] { 77, 1, 5 },
            new[] { 78, 4, 3 },   // priest and the flowing mud
            new[] { 85, 1, 1 },
            new[] { 86, 0, 0 },
            new[] { 87, 14, 9 },
            new[] { 87, 3, 0 },
            new[] { FinalMapId, 9, 19 },
            new[] { 92, 7, 0 },
            new[] { 93, 13, 1 },
            new[] { 93, 2, 0 },
            new[] { 99, 10, 11 },
            new[] { 100, 11, 14 },
            new[] { 102, 8, 12 },
            new[] { 103, 3, 1 },
            new[] { 107, 10, 4 },
            new[] { 107, 3, 8 },
            new[] { 107, 5, 12 },
            new[] { 109, 7, 2 },
            new[] { 109, 4, 0 }
        };
        /// <summary>
        /// Rows of boxed objects: id, map id, x, y and a label, with -1, -1 where no cell is given.
        /// Reading a field needs a cast from object, and unboxing to a type other than the boxed
        /// int, such as (long)row[1], throws InvalidCastException. Many ids and maps match Beats.
        /// The nergal stop (84, 5,9) and the isle stop (FinalMapId, 5,14) are the centres that the
        /// Nergal and isle beats measure from.
        /// </summary>
        static readonly object[][] EpicStops =
        {
            new object[] { "purgatory", 71, -1, -1, "Purgatory: the opening slum, the first thing a new player sees" },
            new object[] { "dilmun", 70, -1, -1, "Beyond the Walls: first open sky, the wilds" },
            new object[] { "byzanople", 79, -1, -1, "Byzanople under siege" },
            new object[] { "byzcamp", 99, -1, -1, "Behind enemy lines: the Kingshome camp" },
            new object[] { "nisir", 74, -1, -1, "The Mountain of Nisir: approach" },
            new object[] { "nisir_sanctum", 74, 4, 7, "Nisir: the sanctum at the secret door" },
            new object[] { "woods", 93, -1, -1, "The Mystic Woods" },
            new object[] { "woods_nexus", 93, 7, 10, "Mystic Wood teleport nexus" },
            new object[] { "necropolis", 84, -1, -1, "The Necropolis" },
            new object[] { "nergal", 84, 5, 9, "Nergal's court" },
            new object[] { "valley", 102, -1, -1, "Dragon Valley" },
            new object[] { "magan", FinalMapId, -1, -1, "Magan, beneath the world" },
            new object[] { "isle", FinalMapId, 5, 14, "The Isle of Woe" },
            new object[] { "sunken", 92, 3, 3, "The Sunken Ruins" },
            new object[] { "dwarfvalley", 85, 4, 4, "The Dwarf Valley" },
            new object[] { "clanhall", 86, -1, -1, "The Clanhall" },
            new object[] { "ruins75", 75, -1, -1, "The Ancient Ruins" },
            new object[] { "mountain", FinalBattleMapId, -1, -1, "The Mountain of Salvation: the cavern" },
            new object[] { "mountain_portal", FinalBattleMapId, 16, 15, "Mountain of Salvation: the portal door" },
            new object[] { "mountain_lockpick", FinalBattleMapId, 15, 9, "Mountain of Salvation: the Lockpick exit" },
            new object[] { "battleplain", FinalBattleMapId, 23, 26, "The battle plain before Namtar" },
            new object[] { "lansk", 108, 7, 8, "The dragon at Lansk" },
            new object[] { "estate", 107, -1, -1, "The estate" },
            new object[] { "bridge", 77, -1, -1, "The bridge" },
            new object[] { "cove", 80, -1, -1, "The cove" }
        };

        /// <summary>
        /// Twelve figures as (id, model key, x, z, delay). Each pair mirrors across x = 0, and the
        /// ranks deepen in z: Myrilla leads at 12.9, spear pairs stand at 14.0 and 14.9, the
        /// captain at 16.4, two back pairs at 17.3 and 18.3, and the archers last at 20.2. Delays
        /// range only from 1.8 to 2.0.
        /// </summary>
        static readonly (string id, string key, float x, float z, float delay)[] TunnelFormation =
        {
            ("Myrilla", "Assassin_4", 0f, 12.9f, 1.8f),
            ("TCaptain", "WK_Heavy_Infantry_B_blue", 0f, 16.4f, 2.0f),
            ("TF0", "WK_Spearman_A_blue", -1.7f, 14.0f, 1.9f),
            ("TF1", "WK_Spearman_B_blue", 1.7f, 14.0f, 1.9f),
            ("TF2", "WK_Spearman_B_blue", -2.8f, 14.9f, 1.9f),
            ("TF3", "WK_Spearman_A_blue", 2.8f, 14.9f, 1.9f),
            ("TB0", "WK_Heavy_Infantry_A_blue", -1.0f, 17.3f, 1.95f),
            ("TB1", "WK_Light_Infantry_A_blue", 1.0f, 17.3f, 1.95f),
            ("TB2", "WK_Light_Infantry_B_blue", -2.4f, 18.3f, 1.95f),
            ("TB3", "WK_Heavy_Infantry_A_blue", 2.4f, 18.3f, 1.95f),
            ("TA0", "WK_Archer_A_blue", -2.8f, 20.2f, 1.8f),
            ("TA1", "WK_Archer_B_blue", 2.8f, 20.2f, 1.8f)
        };

        /// <summary>
        /// Full lower-case spell names mapped to the ids that SpellIdNames indexes. The default
        /// string comparer is case-sensitive, so "Mage Fire" is not found unless it is lower-cased
        /// first. Keys differ from the short labels: "insect plague" is 27 (label "Insect Plag.")
        /// and "greater healing" is 31 (label "Greater Heal"). The null slots 41, 48 and 51 have no
        /// key.
        /// </summary>
        static readonly Dictionary<string, int> spellActionIds = new Dictionary<string, int>
        {
            {"mage fire",0},{"disarm",1},{"charm",2},{"luck",3},{"lesser heal",4},{"mage light",5},{"fire light",6},{"elvar's fire",7},
            {"poog's vortex",8},{"ice chill",9},{"big chill",10},{"dazzle",11},{"mystic might",12},{"reveal glamour",13},{"sala's swift",14},
            {"vorn's guard",15},{"cowardice",16},{"heal",17},{"group heal",18},{"cloak arcane",19},{"sense traps",20},{"air summon",21},
            {"earth summon",22},{"water summon",23},{"fire summon",24},{"death curse",25},{"fire blast",26},{"insect plague",27},{"whirlwind",28},
            {"scare",29},{"brambles",30},{"greater healing",31},{"cure all",32},{"create wall",33},{"soften stone",34},{"invoke spirit",35},
            {"beast call",36},{"wood spirit",37},{"sun stroke",38},{"exorcism",39},{"rage of mithras",40},{"fire storm",42},{"inferno",43},
            {"holy aim",44},{"battle power",45},{"fire column",46},{"armor of light",49},{"sun light",50},{"major heal",52},{"disarm trap",53},
            {"guidance",54},{"radiance",55},{"summon salamander",56},{"charger",57},{"zak's speed",58},{"kill ray",59}
        };
    }
}
