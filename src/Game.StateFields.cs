using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        int mapIndex = 1;
        Hero[] party = Hero.StartingParty();
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Adding an event already seen leaves the set unchanged.
        /// </summary>
        HashSet<int> seenEvents = new HashSet<int>();
        readonly List<Monster> foes = new List<Monster>();

        // current stone's local flags
        readonly Dictionary<int, int> mapLocalFlags = new Dictionary<int, int>();
        // secret walls/pits already shown this save (not replayed on each visit)
        readonly Dictionary<int, HashSet<int>> shownSecrets = new Dictionary<int, HashSet<int>>();
        string stepGroup = "step_stone";
        // remembered foe closeness while standing on the explored stone (for the footfall hint)
        int ambushDistMap = -1;
        int hintCell = -1, hintMap = -1;       // remembered direction hint
        string bannerText = "";                // the stone banner
        /// <summary>
        /// Set well below zero so that, before any banner is shown, the time since it started
        /// already reads as long past.
        /// </summary>
        float bannerStart = -99f;
        float scriptTop = 250f;                // screen y of the story text block
        float cineDim = 1f;
        float cineFov = 72f;         // camera fov while a cutscene is playing
        float cineBodyH = 16f;
        /// <summary>
        /// Starts equal to cineFov so the first eased frame does not jump.
        /// </summary>
        float cineFovNow = 72f;      // the camera eases toward cineFov
        Quaternion cineRot = Quaternion.identity;  // world-facing baseline while a cinematic camera is up
        Color cineTextColor = new Color(0.97f, 0.92f, 0.9f);
        readonly List<Material> cineMats = new List<Material>();
        /// <summary>
        /// Runs in step with cineMats: entry i is the colour material i had before the cutscene, so
        /// both lists must be added to and cleared together.
        /// </summary>
        readonly List<Color> cineMatOrig = new List<Color>();
        readonly List<FoeActor> actors = new List<FoeActor>();
        /// <summary>
        /// Fixed at eight entries, so an index of 8 or more is out of range.
        /// </summary>
        readonly float[] heroFlash = new float[8];
        readonly List<Floater> floaters = new List<Floater>();
        float foeK = 1f;
        float stageDepth = 2.9f;
        int stageCapacity = 3;
        readonly List<Vector2> plateSpots = new List<Vector2>();
        readonly List<Renderer> hiddenOccluders = new List<Renderer>();
        float combatFov = 72f;
        string fightTrack = "combat";
        string allyName = "";
        string allyFx = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
        readonly System.Collections.Generic.Dictionary<Hero, SummonBody> summonBodies = new System.Collections.Generic.Dictionary<Hero, SummonBody>(); // bodiless summons standing attendance
        int respawnMapId = -1;
        string chartNote = "";
        /// <summary>
        /// Another thread enqueues while the main thread drains, so this needs a concurrent queue.
        /// Unity objects may only be touched on the main thread, so only plain string arrays are
        /// handed across.
        /// </summary>
        readonly ConcurrentQueue<string[]> chestNotices = new ConcurrentQueue<string[]>(); // chest-find results from the analysis thread
        string gemCapText = "";
        readonly Dictionary<string, List<StashItem>> chestStash = new Dictionary<string, List<StashItem>>();
        /// <summary>
        /// Starts empty, not null, so its Length reads as zero before the first fight.
        /// </summary>
        int[] order = new int[0];              // combat order: living human party then living foes
        /// <summary>
        /// -1 is never a valid index into order, so it marks that no round update is running.
        /// </summary>
        int actor = -1;                        // whose round update this is
        int invest = 1;

        int crackDistMap = -1;
        string filmName = "";
        Quaternion filmRot = Quaternion.identity;
        float filmFov = 60f;
        /// <summary>
        /// Starts equal to filmFov, so easing begins at rest.
        /// </summary>
        float filmFovNow = 60f;
        float filmEase = 2.2f;
        readonly List<Light> filmFlicker = new List<Light>();
        /// <summary>
        /// Runs in step with filmFlicker, one base value per light at the same index.
        /// </summary>
        readonly List<float> filmFlickerBase = new List<float>();
        readonly List<GameObject> filmLoose = new List<GameObject>();
        readonly List<Vector3> partyLine = new List<Vector3>();
        readonly List<Vector3> partyCol = new List<Vector3>();
        readonly List<Transform> filmBoxes = new List<Transform>();
        Quaternion partyRot = Quaternion.identity;
        readonly HashSet<Game.Place> sealedPlaces = new HashSet<Game.Place>();
        float filmBoxesAt = -100f;
        readonly Dictionary<string, Func<IEnumerator>> films = new Dictionary<string, Func<IEnumerator>>();
        float reelInT0 = -100;
        readonly List<Light> templePurple = new List<Light>();
        readonly List<ParticleSystem> templeCandles = new List<ParticleSystem>();
        readonly Queue<Beat> cardQueue = new Queue<Beat>();
        float finaleFlashAt = -99f;
        int lastFinalCell = -1;
        readonly List<CouncilLeaf> councilLeaves = new List<CouncilLeaf>();
        readonly List<Renderer> finaleTrailRunes = new List<Renderer>();
        readonly List<GemSoldier> gemArmy = new List<GemSoldier>();
        readonly List<Material> gemNamtarMats = new List<Material>();
        readonly Dictionary<string, GameObject> hallCast = new Dictionary<string, GameObject>();
        readonly Dictionary<string, FoeModel> hallModels = new Dictionary<string, FoeModel>();
        readonly Vector3 hallPark = new Vector3(0, 1.65f, 3.5f);
        readonly Dictionary<string, Speaker> hallSpeakers = new Dictionary<string, Speaker>();
        Vector3 hallHoldPos = new Vector3(0, 3, 6), hallHoldLook = new Vector3(0, 0, 11.9f); // seat camera
        readonly List<int> walkDirs = new List<int>(); // queued compass-walk path
        /// <summary>
        /// The -1 keys match no real square, and the dirty flag starts set, so the first frame
        /// always recomputes the ray.
        /// </summary>
        int hotGx = -1, hotGy = -1, hotDir = -1, hotMap = -1; bool hotDirty = true; // cached hotspot ray
        /// <summary>
        /// -1 matches no map, so the first map entered always plays its intro.
        /// </summary>
        int splashMap = -1; // last map whose intro ran, so a revisit does not replay it
        readonly Dictionary<int, int> storyToggle = new Dictionary<int, int>(); // stage -> last selected branch
        /// <summary>
        /// Being a sorted set, a paragraph reached twice is stored once and they read back in
        /// ascending order.
        /// </summary>
        readonly SortedSet<int> parasRead = new SortedSet<int>(); // story-ledger paragraphs already reached
        readonly List<NergalBat> nergalBats = new List<NergalBat>();
        readonly List<NergalFolk> nergalFolk = new List<NergalFolk>();
        Vector3 nergalDragonScale = Vector3.one;
        readonly List<Renderer> nergalHidden = new List<Renderer>();
        readonly List<GameObject> nergalStatic = new List<GameObject>();
        int nergalPixelLights = -1;
        int nextOmenStep = -1;
        int lastOmen = -1;
        string manualNote = "";  // a story line taken down by hand
        readonly Vector3 pitOrigin = new Vector3(6000, 0, 6000);
        readonly Dictionary<string, int> pitTalkIdx = new Dictionary<string, int>(); // pit folk: turn index per (person,topic)
        float pitEscapeAt = -1f;
        readonly List<Light> pitBraziers = new List<Light>();
        readonly List<ParticleSystem> pitFlames = new List<ParticleSystem>();
        /// <summary>
        /// Runs in step with pitFlames, one rate per particle system at the same index.
        /// </summary>
        readonly List<float> pitFlameRate = new List<float>();
        readonly List<Scenery.Folk> pitFolk = new List<Scenery.Folk>();
        /// <summary>
        /// Runs in step with pitFolk, so index i is where folk i first stood.
        /// </summary>
        readonly List<Vector3> pitFolkPos = new List<Vector3>(); // spawn points
        float pitGlowMul = 1f;
        bool pitStorm = true;
        readonly List<GameObject> pitAssetFx = new List<GameObject>();
        public readonly List<Place> places = new List<Place>();
        readonly HashSet<int> holeCells = new HashSet<int>();
        readonly Dictionary<int, Place> placeAt = new Dictionary<int, Place>();
        readonly List<Place> quietPlaces = new List<Place>();
        readonly List<QueenHatch> queenBrood = new List<QueenHatch>();
        readonly List<GameObject> queenStatic = new List<GameObject>();
        readonly List<Renderer> queenHidden = new List<Renderer>();
        int queenPixelLights = -1;
        readonly Vector3 queenPark = new Vector3(0, 1.65f, -9f);
        readonly Dictionary<string, int> questStage = new Dictionary<string, int>();
        readonly Dictionary<int, string> questFolk = new Dictionary<int, string>();
        int questLastCell = -1;
        readonly List<(FoeModel a, FoeModel b)> ridgeDuels = new List<(FoeModel, FoeModel)>();

        // character creation
        string newName = "";
        /// <summary>
        /// Four attributes at 10 each, 40 points in all, before any are changed.
        /// </summary>
        readonly int[] newAttr = { 10, 10, 10, 10 };
        readonly Dictionary<Skill, int> newSkill = new Dictionary<Skill, int>();

        // map fog-of-war: which squares of each stone the party has stood on
        readonly Dictionary<int, bool[,]> exploredByMap = new Dictionary<int, bool[,]>();
        string slotNote = "";
        /// <summary>
        /// Four slots, indices 0 to 3; confirmSlot below uses -1 for no pending click.
        /// </summary>
        readonly SaveData[] slotInfo = new SaveData[4];   // Continue's save-file summaries
        int confirmSlot = -1;                             // first click of "save here?"
        string typedLine = "";                            // the verb the party is typing
        readonly Dictionary<string, byte[]> itemTemplates = new Dictionary<string, byte[]>();
        readonly HashSet<Item> carriedBefore = new HashSet<Item>();
        int ksLastPend = -1;
        int shopPending = -1;                             // forge item awaiting its purchase offer
        string lastFlash = "";
        float lastFlashAt = -10f;
        readonly List<ParaLink> paraLinks = new List<ParaLink>();
        int ksAnyFrame = -1;
        readonly Dictionary<string, Speaker> speakers = new Dictionary<string, Speaker>();
        readonly List<CellChange> cellChanges = new List<CellChange>();
        readonly List<StoneStatue> clanDwarves = new List<StoneStatue>();
        readonly HashSet<string> beatsSeen = new HashSet<string>();
        readonly List<TavernSeat> tavernSeats = new List<TavernSeat>(); // the seats the crowd currently fills
        /// <summary>
        /// Holds one static trap cell per map, so setting a map's trap again replaces the old cell
        /// rather than adding a second.
        /// </summary>
        readonly Dictionary<int, int> trapCells = new Dictionary<int, int>();   // map -> cell (static tile traps)
        readonly Dictionary<int, HashSet<int>> sensedTraps = new Dictionary<int, HashSet<int>>(); // map -> markers seen so far
        readonly List<GameObject> trapMarks = new List<GameObject>();

    }
}
