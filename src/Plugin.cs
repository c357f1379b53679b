/*
 * Sets the mod up under BepInEx. Awake binds every config entry, loads the embedded mesh,
 * animation and image resources into static fields, applies the Harmony patches declared on
 * Patches, and creates a hidden Runner object that lasts across scene loads. RegisterLevels works
 * out a spawn weight for each moon from the Bracken's weights, writes it into that moon's inside
 * enemy list, and copies the count, power and death settings onto the enemy type. Runner resolves
 * the debug key names and starts loading sounds from a list of folders in a coroutine. After that
 * it polls the keyboard for the two host-only debug actions. The static config entries and assets
 * are shared with the rest of the mod and stay null until Awake has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ChipDouglas
{
    /// <summary>
    /// BepInEx creates one instance of this component and calls Awake on it. Guid is also used as
    /// the Harmony id, so every patch applied here is registered under the same identifier as the
    /// plugin.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "CalmeTix.ChipDouglas";
        public const string Name = "ChipDouglas";
        public const string Version = "0.3.1";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Awake fills this from Info.Location, the path of the loaded assembly. Runner.Start
        /// compares it with the plugins folder and the BepInEx root folder to decide which sound
        /// folders to search.
        /// </summary>
        internal static string PluginDir;   // folder holding the DLLs and "sounds"

        // ---------------------------------------------------------------- config

        // Spawning
        internal static ConfigEntry<int> Rarity;             // flat weight when MatchBracken is off
        internal static ConfigEntry<bool> MatchBracken;      // spawn on about as many moons as the Bracken
        internal static ConfigEntry<string> BoostedMoons;    // moons where he's a bit more common than the Bracken
        internal static ConfigEntry<float> BoostMultiplier;  // weight multiplier on those moons
        /// <summary>
        /// RegisterLevels raises this to at least 1 before copying it onto the enemy type, so 0 or
        /// a negative number still allows one.
        /// </summary>
        internal static ConfigEntry<int> MaxCount;
        /// <summary>
        /// Used only when MatchBracken is off, or when no Bracken with a positive power level was
        /// found on any level.
        /// </summary>
        internal static ConfigEntry<float> PowerLevel;
        /// <summary>
        /// RegisterLevels copies this straight onto the enemy type's canDie flag.
        /// </summary>
        internal static ConfigEntry<bool> CanDie;
        internal static ConfigEntry<int> Health;

        // Phase 1 - roaming
        internal static ConfigEntry<float> RoamSpeed;
        internal static ConfigEntry<float> RoamSightRange;

        // Phase 2 - clingy
        internal static ConfigEntry<float> ClingSpeed;
        internal static ConfigEntry<float> ClingDistance;
        internal static ConfigEntry<float> RunAwayDistance;
        internal static ConfigEntry<float> RunAwayTime;
        internal static ConfigEntry<float> ClingLoseSightTime;
        internal static ConfigEntry<float> ChaseSpeedFraction;

        // Phase 3 - angry
        internal static ConfigEntry<float> CreepSpeed;
        internal static ConfigEntry<float> SightRange;
        internal static ConfigEntry<float> SightAngle;
        internal static ConfigEntry<float> LoseSightTime;
        internal static ConfigEntry<float> DrillRange;
        internal static ConfigEntry<int> DrillDamage;
        internal static ConfigEntry<float> DrillTickTime;
        internal static ConfigEntry<float> DrillKnockback;
        internal static ConfigEntry<float> LingerMin;
        internal static ConfigEntry<float> LingerMax;

        // Doors and scrap
        internal static ConfigEntry<bool> BreakDoors;
        internal static ConfigEntry<int> DoorValueMin;
        internal static ConfigEntry<int> DoorValueMax;
        internal static ConfigEntry<float> DoorItemScale;
        internal static ConfigEntry<float> DoorItemWeight;
        internal static ConfigEntry<string> DoorHoldPosition;
        internal static ConfigEntry<string> DoorHoldRotation;

        // Ship visits
        internal static ConfigEntry<bool> ShipVisits;
        internal static ConfigEntry<float> ShipVisitInterval;
        internal static ConfigEntry<float> ShipVisitChance;
        internal static ConfigEntry<float> ShipVisitCooldown;
        internal static ConfigEntry<float> ShipTeleportRadius;
        internal static ConfigEntry<float> ShipWalkSpeed;
        internal static ConfigEntry<float> DoorBangDrain;

        internal static ConfigEntry<int> WeightBuy;
        internal static ConfigEntry<int> WeightLights;
        internal static ConfigEntry<int> WeightTeleport;
        internal static ConfigEntry<int> WeightFacilityDoors;
        internal static ConfigEntry<int> WeightLever;
        internal static ConfigEntry<int> WeightFreeCable;
        internal static ConfigEntry<int> WeightTV;
        internal static ConfigEntry<int> WeightTranslator;
        internal static ConfigEntry<int> WeightLockout;
        internal static ConfigEntry<int> WeightGift;
        internal static ConfigEntry<float> TVWatchTime;
        internal static ConfigEntry<string> TranslatorMessages;
        internal static ConfigEntry<int> TranslatorMessageCount;

        internal static ConfigEntry<int> GiftValueMin;
        internal static ConfigEntry<int> GiftValueMax;
        internal static ConfigEntry<int> FriendGiftValueMin;
        internal static ConfigEntry<int> FriendGiftValueMax;

        // Friendship and the scary stuff
        internal static ConfigEntry<bool> Friendship;
        internal static ConfigEntry<bool> PowerCut;
        internal static ConfigEntry<bool> WalkieLines;
        internal static ConfigEntry<bool> KnockFirst;
        internal static ConfigEntry<float> FriendshipTime;       // seconds by his side to be won over
        internal static ConfigEntry<float> GiftBonus;            // seconds of friendship per loose scrap item
        internal static ConfigEntry<float> FriendGreetCooldown;  // between his wave-and-talk before you're friends
        internal static ConfigEntry<float> PowerCutChance;
        internal static ConfigEntry<float> PowerCutInterval;
        internal static ConfigEntry<float> PowerCutCooldown;
        internal static ConfigEntry<float> WalkieInterval;
        internal static ConfigEntry<float> WalkieChance;
        // Sound
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<float> SfxVolume;
        internal static ConfigEntry<float> TauntChance;

        internal static ConfigEntry<bool> SnapTeleport;
        internal static ConfigEntry<float> SnapTeleportDistance;

        internal static ConfigEntry<string> SpawnKey;
        internal static ConfigEntry<string> ShipVisitKey;
        internal static ConfigEntry<bool> LogStates;
        internal static ConfigEntry<bool> ShowHints;
        internal static ConfigEntry<bool> FollowYouOut;
        internal static ConfigEntry<bool> DebugKeys;

        // ---------------------------------------------------------------- loaded assets

        internal static ChipMeshData BodyMesh;
        /// <summary>
        /// Awake fills these from embedded resources in the order body mesh, door mesh, clips,
        /// atlas, head. If one load throws, the loads after it are skipped and stay null, while the
        /// ones already done keep their values.
        /// </summary>
        internal static ChipMeshData DoorMesh;
        internal static Dictionary<string, ChipClip> Clips;
        internal static byte[] AtlasPng;
        internal static byte[] HeadJpg;

        /// <summary>
        /// Set in Runner.Start, so it stays null until the runner object's first frame.
        /// </summary>
        internal static Runner RunnerInstance;

        // ---------------------------------------------------------------- lifecycle

        private void Awake()
        {
            // Instance and Log are set before any step below that might log or fail.
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Binding comes before the runner object is created, because Runner.Start reads
            // SpawnKey and ShipVisitKey straight away and would fail on null entries.
            BindConfig();

            // The five loads share one try block, so a single missing or broken resource logs one
            // error and the plugin keeps starting up without the rest.
            try
            {
                BodyMesh = ChipMeshData.Load(Res("chip.mesh"));
                DoorMesh = ChipMeshData.Load(Res("door.mesh"));
                Clips = ChipClip.LoadAll(Res("chip.anim"));
                AtlasPng = ReadAll(Res("body_atlas.png"));
                HeadJpg = ReadAll(Res("head.jpg"));
                // This line reads BodyMesh.Positions and Clips.Count. If either came back null,
                // the resulting exception lands in the same catch and is logged as a load failure.
                Log.LogInfo("Model loaded: " + BodyMesh.Positions.Length + " vertices, " + Clips.Count + " animations.");
            }
            catch (Exception e)
            {
                Log.LogError("Could not load the embedded model: " + e);
            }

            try
            {
                // PatchAll with a type argument patches only the methods that Patches declares. A
                // failure is logged, and Awake continues, so the runner is still created.
                new Harmony(Guid).PatchAll(typeof(Patches));
            }
            catch (Exception e)
            {
                Log.LogError("Patching failed: " + e);
            }

            var go = new GameObject("ChipDouglas_Runner");
            // HideAndDontSave keeps the object out of the scene hierarchy and stops it being saved
            // with a scene. DontDestroyOnLoad keeps it alive through scene changes, so
            // Runner.Update keeps polling on every scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();

            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Manifest resource names carry the "ChipDouglas." prefix, so Res("chip.mesh") looks up
        /// "ChipDouglas.chip.mesh". A missing resource throws instead of returning null, which puts
        /// the file name into Awake's error log.
        /// </summary>
        private static Stream Res(string name)
        {
            var s = typeof(Plugin).Assembly.GetManifestResourceStream("ChipDouglas." + name);
            if (s == null)
                throw new FileNotFoundException("Embedded resource missing: " + name);
            return s;
        }

        /// <summary>
        /// Takes ownership of the stream passed in and disposes it once the bytes are copied into
        /// the returned array.
        /// </summary>
        private static byte[] ReadAll(Stream s)
        {
            using (s)
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        // ---------------------------------------------------------------- config

        private void BindConfig()
        {
            // Bind creates an entry with the given default the first time. When the entry already
            // exists in the config file, the saved value is used instead of the default.
            var cfg = Config;

            MatchBracken = cfg.Bind("Spawning", "MatchBracken", true,
                "Spawn about as often as the Bracken: on each moon he copies the Bracken's spawn weight (read from the game, so modded moons and other mods' changes count). Moons without a Bracken get none of him (except the boosted moons below).");
            BoostedMoons = cfg.Bind("Spawning", "BoostedMoons", "Experimentation,Offense,Assurance,Embrion",
                "Comma-separated moon names where he's a bit more common than the Bracken.");
            BoostMultiplier = cfg.Bind("Spawning", "BoostMultiplier", 1.5f,
                "How much more common he is on the boosted moons (1.5 = 50% higher weight than the Bracken there).");
            Rarity = cfg.Bind("Spawning", "Rarity", 25,
                "Spawn weight on every moon when MatchBracken is off (inside enemies are mostly 10-100). 0 = he never spawns naturally.");
            MaxCount = cfg.Bind("Spawning", "MaxCount", 1,
                "How many can exist at once.");
            PowerLevel = cfg.Bind("Spawning", "PowerLevel", 2f, "How much of the moon's inside power budget he uses. While MatchBracken is on he uses the Bracken's instead.");
            CanDie = cfg.Bind("Spawning", "CanDie", true,
                "Whether he can be killed with weapons.");
            Health = cfg.Bind("Spawning", "Health", 12,
                "Hits he takes before dying (a shovel hit is 1).");

            // Phase 1 and Phase 2 both use the key "Speed", and both clingy and angry use
            // "LoseSightTime". BepInEx tells entries apart by section plus key, so each pair is
            // two separate settings.
            RoamSpeed = cfg.Bind("Phase 1 - Roaming", "Speed", 3.6f,
                "Walking speed while roaming.");
            RoamSightRange = cfg.Bind("Phase 1 - Roaming", "SightRange", 28f,
                "He sees all the way around himself up to this distance (if nothing blocks the view).");

            ClingSpeed = cfg.Bind("Phase 2 - Clingy", "Speed", 7.5f,
                "Top speed while getting in your way. Walking players move at about 4.6.");
            ClingDistance = cfg.Bind("Phase 2 - Clingy", "BlockDistance", 2.2f,
                "How far in front of you he tries to stand.");
            RunAwayDistance = cfg.Bind("Phase 2 - Clingy", "RunAwayDistance", 6f,
                "Sprinting while at least this far from him counts as running away.");
            RunAwayTime = cfg.Bind("Phase 2 - Clingy", "RunAwayTime", 1.5f,
                "Seconds of running away before he snaps.");
            ClingLoseSightTime = cfg.Bind("Phase 2 - Clingy", "LoseSightTime", 6f,
                "Seconds out of his sight before he decides you ran off.");

            SnapTeleport = cfg.Bind("Phase 3 - Angry", "TeleportAwayOnSnap", true,
                "When he first gets angry he yells after you, then vanishes and reappears somewhere far away in the facility, creep-wandering. Gives you a head start and a nasty surprise later.");
            SnapTeleportDistance = cfg.Bind("Phase 3 - Angry", "TeleportAwayDistance", 40f,
                "How far from every player (and from where he was) he tries to reappear.");
            // The field is declared with the clingy settings, but this entry lives in the "Phase 3
            // - Angry" section of the config file.
            ChaseSpeedFraction = cfg.Bind("Phase 3 - Angry", "ChaseSpeedFraction", 0.9f,
                "Chase speed as a fraction of an unencumbered player's sprint (about 10.35). 0.9 = slightly slower than you.");
            CreepSpeed = cfg.Bind("Phase 3 - Angry", "WanderSpeed", 3.2f,
                "Speed while creepily wandering.");
            SightRange = cfg.Bind("Phase 3 - Angry", "SightRange", 32f,
                "How far he can spot players while angry.");
            SightAngle = cfg.Bind("Phase 3 - Angry", "SightAngle", 150f,
                "Width of his view cone while angry (degrees). He always notices anyone within 4 units.");
            LoseSightTime = cfg.Bind("Phase 3 - Angry", "LoseSightTime", 4f,
                "Seconds without seeing anyone before a chase ends and he wanders.");
            DrillRange = cfg.Bind("Phase 3 - Angry", "DrillDrawDistance", 7f,
                "He pulls out the drill when this close to his target.");
            DrillDamage = cfg.Bind("Phase 3 - Angry", "DrillDamage", 10,
                "Damage per drill tick.");
            DrillTickTime = cfg.Bind("Phase 3 - Angry", "DrillTickSeconds", 0.25f,
                "Seconds between drill damage ticks while touching you.");
            DrillKnockback = cfg.Bind("Phase 3 - Angry", "DrillKnockback", 9f,
                "How hard each drill tick shoves you away from him.");
            LingerMin = cfg.Bind("Phase 3 - Angry", "BodyLingerMin", 3f,
                "Shortest time he twitches next to a body.");
            LingerMax = cfg.Bind("Phase 3 - Angry", "BodyLingerMax", 12f,
                "Longest time he twitches next to a body.");

            BreakDoors = cfg.Bind("Doors", "RipDoorsOff", true,
                "Closing a door on him while he chases you makes him rip it off its hinges.");
            DoorValueMin = cfg.Bind("Doors", "DoorValueMin", 80,
                "Lowest value of the 'Door' scrap.");
            DoorValueMax = cfg.Bind("Doors", "DoorValueMax", 140,
                "Highest value of the 'Door' scrap.");
            DoorItemScale = cfg.Bind("Doors", "DoorItemScale", 1f,
                "Size of the 'Door' scrap item.");
            DoorItemWeight = cfg.Bind("Doors", "DoorItemWeight", 1.45f,
                "Weight of the 'Door' scrap in the game's units (1.45 = about 47 lb).");
            DoorHoldPosition = cfg.Bind("Doors", "HeldPositionOffset", "0.0, 0.25, 0.35",
                "Where the door sits when carried (x, y, z), relative to the hand.");
            DoorHoldRotation = cfg.Bind("Doors", "HeldRotationOffset", "0, 90, 10",
                "Rotation of the door when carried (x, y, z degrees).");

            ShipVisits = cfg.Bind("Ship Visits", "Enabled", true,
                "While angry and wandering, he sometimes pops up outside to mess with the ship.");
            ShipVisitInterval = cfg.Bind("Ship Visits", "CheckInterval", 10f,
                "Seconds between his rolls for a ship visit while wandering.");
            ShipVisitChance = cfg.Bind("Ship Visits", "Chance", 0.45f,
                "Chance per roll (0-1) when someone is at the ship. Doubled (at least 0.75) when nobody is left inside the facility.");
            ShipVisitCooldown = cfg.Bind("Ship Visits", "Cooldown", 60f,
                "Minimum seconds between ship visits.");
            FollowYouOut = cfg.Bind("Ship Visits", "FollowYouOut", true,
                "Escape him by leaving the building (while he's clingy or chasing you) and he turns up at the ship instead of staying inside.");
            // One-off migration of old defaults, so changing them now actually does
            // something. Only matches the exact old defaults; anything else is left alone.
            if (Mathf.Approximately(ShipVisitInterval.Value, 20f)) ShipVisitInterval.Value = 10f;
            // These checks run on every load, not only the first. Any time one of these three
            // exact values appears again, it is rewritten to the current default.
            if (Mathf.Approximately(ShipVisitChance.Value, 0.22f)) ShipVisitChance.Value = 0.45f;
            if (Mathf.Approximately(ShipVisitCooldown.Value, 120f)) ShipVisitCooldown.Value = 60f;
            ShipTeleportRadius = cfg.Bind("Ship Visits", "TeleportRadius", 100f,
                "He appears within this distance of the ship.");
            ShipWalkSpeed = cfg.Bind("Ship Visits", "WalkSpeed", 4.2f,
                "Speed while strolling up to the ship.");
            DoorBangDrain = cfg.Bind("Ship Visits", "DoorBangDrain", 0.035f,
                "Ship door power each bang drains (the door holds 1.0, which normally lasts 20 seconds).");

            // The ten Weight entries and TVWatchTime sit in the same "Ship Visits" section as the
            // visit timing settings above.
            WeightBuy = cfg.Bind("Ship Visits", "WeightBuyItem", 30,
                "Chance weight: buys a random item with the crew's credits.");
            WeightLights = cfg.Bind("Ship Visits", "WeightLights", 25,
                "Chance weight: flicks the ship lights on and off.");
            WeightTeleport = cfg.Bind("Ship Visits", "WeightTeleporter", 20,
                "Chance weight: beams a player back with the teleporter (needs a teleporter).");
            WeightFacilityDoors = cfg.Bind("Ship Visits", "WeightFacilityDoors", 20,
                "Chance weight: opens/closes 1-3 facility security doors from the terminal.");
            WeightLever = cfg.Bind("Ship Visits", "WeightLever", 3,
                "Chance weight: pulls the ship lever and leaves (only with someone on the ship).");
            WeightFreeCable = cfg.Bind("Ship Visits", "WeightFreeCable", 20,
                "Chance weight: 'free cable' - flips the radar between players at the monitors, then switches them off.");
            WeightTV = cfg.Bind("Ship Visits", "WeightTV", 15,
                "Chance weight: turns on the ship TV and sits down to watch it (needs the Television).");
            WeightTranslator = cfg.Bind("Ship Visits", "WeightSignalTranslator", 15,
                "Chance weight: sends creepy messages on the signal translator (needs the Signal Translator).");
            WeightLockout = cfg.Bind("Ship Visits", "WeightLockout", 10,
                "Chance weight: shuts the ship door on whoever is still outside (only when someone is).");
            WeightGift = cfg.Bind("Ship Visits", "WeightGift", 10,
                "Chance weight: leaves a 'Cable Box' present on the ship.");
            TVWatchTime = cfg.Bind("Ship Visits", "TVWatchTime", 12f,
                "Seconds he sits watching the TV.");
            TranslatorMessages = cfg.Bind("Ship Visits", "SignalTranslatorMessages", "HEY BUDDY,WHERE R U,CABLE GUY,LETS HANG,ON UR SHIP,BE MY FRIEND,I SEE YOU",
                "Comma-separated messages (12 characters max each) he picks from.");
            TranslatorMessageCount = cfg.Bind("Ship Visits", "SignalTranslatorMessageCount", 2,
                "How many messages he sends per visit (1-3; the translator needs ~9 s between messages).");

            GiftValueMin = cfg.Bind("Gifts", "ShipGiftValueMin", 30,
                "Lowest value of the Cable Box he leaves on the ship.");
            GiftValueMax = cfg.Bind("Gifts", "ShipGiftValueMax", 70,
                "Highest value of the Cable Box he leaves on the ship.");
            FriendGiftValueMin = cfg.Bind("Gifts", "FriendGiftValueMin", 60,
                "Lowest value of the Cable Box you get for becoming his best friend.");
            FriendGiftValueMax = cfg.Bind("Gifts", "FriendGiftValueMax", 120,
                "Highest value of the Cable Box you get for becoming his best friend.");

            // Friendship settings are split across sections: Friendship, FriendshipTime, GiftBonus
            // and FriendGreetCooldown are under "Phase 2 - Clingy", while KnockFirst is under
            // "Doors".
            Friendship = cfg.Bind("Phase 2 - Clingy", "Friendship", true,
                "Put up with him long enough (or give him scrap) and he decides you're his best friend: he gives you a present and never hurts you that round.");
            FriendshipTime = cfg.Bind("Phase 2 - Clingy", "FriendshipTime", 75f,
                "Seconds of hanging out with him needed to become best friends.");
            GiftBonus = cfg.Bind("Phase 2 - Clingy", "GiftBonusSeconds", 20f,
                "Dropping a piece of scrap next to him counts as this many seconds of friendship (plus a quarter of its value).");
            FriendGreetCooldown = cfg.Bind("Phase 2 - Clingy", "FriendGreetCooldown", 180f,
                "After you're friends: minimum seconds between him stopping to wave and talk to you when he runs into you again.");
            KnockFirst = cfg.Bind("Doors", "KnockFirst", true,
                "Before breaking down a door you shut on him, he knocks and talks to you through it for a few seconds.");
            PowerCut = cfg.Bind("Phase 3 - Angry", "CutsPower", true,
                "While wandering he sometimes goes to the breaker box and switches off the facility power.");
            PowerCutChance = cfg.Bind("Phase 3 - Angry", "CutPowerChance", 0.3f,
                "Chance per roll (0-1) that he goes to cut the power.");
            PowerCutInterval = cfg.Bind("Phase 3 - Angry", "CutPowerCheckInterval", 45f,
                "Seconds between those rolls while wandering.");
            PowerCutCooldown = cfg.Bind("Phase 3 - Angry", "CutPowerCooldown", 240f,
                "Minimum seconds between power cuts.");
            WalkieLines = cfg.Bind("Phase 3 - Angry", "WalkieTalkieLines", true,
                "While wandering he sometimes talks to you through every switched-on walkie-talkie.");
            WalkieInterval = cfg.Bind("Phase 3 - Angry", "WalkieCheckInterval", 40f,
                "Seconds between walkie rolls while wandering.");
            WalkieChance = cfg.Bind("Phase 3 - Angry", "WalkieChance", 0.5f,
                "Chance per roll (0-1) that he says something over the walkies.");

            VoiceVolume = cfg.Bind("Audio", "VoiceVolume", 1f,
                "Volume of his voice lines (0-1).");
            SfxVolume = cfg.Bind("Audio", "EffectsVolume", 1f,
                "Volume of the drill, banging and door sounds (0-1).");
            TauntChance = cfg.Bind("Audio", "TauntChance", 0.5f,
                "Phase 3: chance (0-1) that a random voice line is a taunt instead of a laugh. Taunts are at least 14 s apart.");

            ShowHints = cfg.Bind("Interface", "ShowHints", false,
                "Show on-screen pop-ups about what he's doing (bought something, shut the door, free cable...) and how your friendship with him is going.");
            // Runner.Update reads this value on every frame, so switching it in the config takes
            // effect without a restart. The key strings below are parsed once in Runner.Start.
            DebugKeys = cfg.Bind("Debug", "EnableDebugKeys", false,
                "Turn on the two host-only test keys below (spawn him / send him to the ship).");
            SpawnKey = cfg.Bind("Debug", "SpawnKey", "F7",
                "Host only: spawn him inside the facility near you. None to disable.");
            ShipVisitKey = cfg.Bind("Debug", "ShipVisitKey", "F6",
                "Host only: make every Chip go angry and visit the ship right now. None to disable.");
            LogStates = cfg.Bind("Debug", "LogStates", false,
                "Write his state changes to the log.");
        }

        /// <summary>"x, y, z" -> Vector3; falls back when the string is junk.</summary>
        internal static Vector3 ParseVec(string s, Vector3 fallback)
        {
            // Splits on commas and needs exactly three parts. It parses them with the invariant
            // culture, so the decimal mark is always a dot. For example, "0.0, 0.25, 0.35" gives
            // (0, 0.25, 0.35). "1,2" has two parts and null becomes a single empty part, so both
            // return the fallback. A decimal comma such as "0,25" makes extra parts and also falls
            // back. Any parse exception returns the fallback too.
            try
            {
                var p = (s ?? "").Split(',');
                if (p.Length != 3) return fallback;
                var c = CultureInfo.InvariantCulture;
                return new Vector3(
                    float.Parse(p[0].Trim(), c),
                    float.Parse(p[1].Trim(), c),
                    float.Parse(p[2].Trim(), c));
            }
            catch (Exception) { return fallback; }
        }

        // ---------------------------------------------------------------- spawning his weight

        private static bool IsBracken(SpawnableEnemyWithRarity e)
        {
            // A null entry or missing type never counts. Otherwise it matches when the prefab has
            // a FlowermanAI component, or when the enemy name or asset name is "Flowerman" in any
            // letter case. This lets a copy with a changed name or changed prefab still be
            // recognised.
            if (e == null || e.enemyType == null) return false;
            var t = e.enemyType;
            if (t.enemyPrefab != null && t.enemyPrefab.GetComponent<FlowermanAI>() != null) return true;
            return string.Equals(t.enemyName, "Flowerman", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(t.name, "Flowerman", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both names are joined into one lowercase text and each trimmed config entry is tested as
        /// a substring of it. For example, "Experimentation" matches a PlanetName such as "41
        /// Experimentation". A very short entry will match every moon whose name contains it. Blank
        /// entries from doubled or trailing commas are skipped.
        /// </summary>
        private static bool IsBoosted(SelectableLevel level)
        {
            var text = ((level.PlanetName ?? "") + " " + (level.sceneName ?? "")).ToLowerInvariant();
            var names = (BoostedMoons.Value ?? "").Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                var n = names[i].Trim().ToLowerInvariant();
                if (n.Length == 0) continue;
                if (text.Contains(n)) return true;
                // An entry spelled "offence" is also matched against the "offense" spelling in the
                // moon's name.
                if (n == "offence" && text.Contains("offense")) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns early, doing nothing, when there is no StartOfRound, no level list, or the enemy
        /// type was never built. With addMissing false, it only rewrites weights on moons that
        /// already list him. It adds nothing and logs no report, but the type settings at the end
        /// are still applied.
        /// </summary>
        internal static void RegisterLevels(StartOfRound sor, bool addMissing = true)
        {
            if (sor == null || sor.levels == null || ChipAssets.Type == null) return;
            bool match = MatchBracken.Value;
            float boost = Mathf.Clamp(BoostMultiplier.Value, 1f, 10f);

            // First pass: what the Bracken spawns as here (read off the game, so other mods'
            // changes and modded moons count), and how common he is on average.
            var bracken = new Dictionary<SelectableLevel, int>();
            float totalW = 0f;
            int totalN = 0;
            float brackenPL = -1f;
            foreach (var lvl in sor.levels)
            {
                if (lvl == null || lvl.Enemies == null) continue;
                foreach (var e in lvl.Enemies)
                {
                    if (!IsBracken(e)) continue;
                    bracken[lvl] = e.rarity;
                    // Only positive weights go into the average, so moons where the Bracken is
                    // listed at 0 don't pull it down.
                    if (e.rarity > 0) { totalW += e.rarity; totalN++; }
                    // The power level comes from the first Bracken met while walking the levels in
                    // order. Later Brackens are not compared with it.
                    if (brackenPL < 0f) brackenPL = e.enemyType.PowerLevel;
                    break;
                }
            }
            // Example: Bracken weights 56, 0 and 44 give totalW 100 and totalN 2, so avg is 50.
            // Max(1, ...) stops a tiny average from rounding to 0. When no positive Bracken weight
            // exists, avg is Rarity clamped to 0..9999.
            int avg = totalN > 0 ? Mathf.Max(1, Mathf.RoundToInt(totalW / totalN)) : Mathf.Clamp(Rarity.Value, 0, 9999);

            int added = 0;
            var report = new System.Text.StringBuilder();
            foreach (var level in sor.levels)
            {
                if (level == null || level.Enemies == null) continue;
                bool boosted = IsBoosted(level);
                int w;
                if (match)
                {
                    int b;
                    // The basis is this moon's own Bracken weight when it is positive. Otherwise a
                    // boosted moon uses the average and every other moon gets 0.
                    int basis = bracken.TryGetValue(level, out b) && b > 0 ? b : (boosted ? avg : 0);
                    // Example: basis 40 with boost 1.5 gives RoundToInt(60), which is 60. Basis 1
                    // with boost 1 gives Max(2, 1), which is 2, so a boosted moon always ends at
                    // least one above its basis. Even a basis of 0 (no Bracken anywhere and Rarity
                    // 0) becomes 1.
                    w = boosted ? Mathf.Max(basis + 1, Mathf.RoundToInt(basis * boost)) : basis;
                }
                else
                {
                    // With matching off, every moon gets the same clamped weight, whether or not
                    // it is boosted.
                    w = Mathf.Clamp(Rarity.Value, 0, 9999);
                }
                SpawnableEnemyWithRarity existing = null;
                // The entry is found by comparing against the same enemy type object. A second
                // call therefore updates the weight in place and never adds a duplicate.
                foreach (var e in level.Enemies)
                {
                    if (e != null && e.enemyType == ChipAssets.Type) { existing = e; break; }
                }

                if (existing != null)
                {
                    existing.rarity = w;
                }
                else if (addMissing)
                {
                    // Only inside enemies.
                    level.Enemies.Add(new SpawnableEnemyWithRarity(ChipAssets.Type, w));
                    added++;
                }

                // Each moon adds " Name=weight," to the report, with "*" after boosted ones. The
                // level's asset name stands in when PlanetName is empty. For example, "
                // Experimentation=60*,". The final comma is trimmed off when the report is logged.
                if (addMissing)
                    report.Append(' ')
                          .Append(string.IsNullOrEmpty(level.PlanetName) ? level.name : level.PlanetName)
                          .Append('=').Append(w).Append(boosted ? "*" : "").Append(',');
            }

            // These three type settings are written on every call, even when addMissing is false.
            ChipAssets.Type.MaxCount = Mathf.Max(1, MaxCount.Value);
            // The Bracken's power level is used only when matching is on and a positive one was
            // found. Otherwise the configured PowerLevel applies.
            ChipAssets.Type.PowerLevel = (match && brackenPL > 0f) ? brackenPL : PowerLevel.Value;
            ChipAssets.Type.canDie = CanDie.Value;

            if (added > 0)
                Log.LogInfo("Added as an inside enemy on " + added + " moons.");
            // The heading notes when no positive Bracken weight was found, because the weights
            // shown then come from Rarity.
            if (addMissing && report.Length > 0)
                Log.LogInfo((match
                    ? "Spawn weights (matching the Bracken" + (totalN == 0 ? " - none found, using Rarity" : "") + ", * = boosted):"
                    : "Spawn weights:") + report.ToString().TrimEnd(','));
        }

        // ---------------------------------------------------------------- host-side debug keys

        internal static void Tip(string body)
        {
            // Any exception from the HUD call is swallowed, including the one thrown when
            // HUDManager.Instance is not set yet. The text is logged either way, so it is never
            // lost.
            try
            {
                HUDManager.Instance.DisplayTip("Chip Douglas", body, false, false, "LC_Tip1");
            }
            catch (Exception) { }
            Log.LogInfo(body);
        }

        /// <summary>
        /// Lives on the hidden object created in Awake. It handles sound loading once in Start and
        /// debug key polling every frame in Update.
        /// </summary>
        internal class Runner : MonoBehaviour
        {
            private Key spawnKey;
            private Key visitKey;

            private void Start()
            {
                RunnerInstance = this;
                // The parse ignores letter case, so "f7" gives Key.F7. A name that fails to parse
                // leaves the default value, Key.None, which Update skips. "None" parses to
                // Key.None directly.
                Enum.TryParse(Plugin.SpawnKey.Value.Trim(), true, out spawnKey);
                Enum.TryParse(Plugin.ShipVisitKey.Value.Trim(), true, out visitKey);

                // Sound folders under the BepInEx config folder.
                var baseDir = Paths.ConfigPath;
                // With the usual BepInEx layout this is the config folder plus ChipDouglas/sounds.
                // It is handed to MakeConfigFolders before being added as the last search root.
                var userFolder = Path.Combine(baseDir, Plugin.Name, "sounds");
                ChipSounds.MakeConfigFolders(userFolder);

                // The roots are passed to ChipSounds.LoadAll in the order they are added here,
                // with the config-folder one always last. Every entry is added with true.
                var roots = new List<KeyValuePair<string, bool>>();
                // Own folder when the DLL runs from one (pack installs). When it runs
                // straight from the plugins or BepInEx root (manual installs), fall back to
                // the usual shapes - the plugins folder itself has no sounds folder to find.
                if (!SamePath(Plugin.PluginDir, Paths.PluginPath) &&
                    !SamePath(Plugin.PluginDir, Paths.BepInExRootPath))
                {
                    // A plugin living in its own subfolder searches that whole folder. An install
                    // placed directly in the plugins or BepInEx root folder instead searches its
                    // "sounds" and "ChipDouglas/sounds" subfolders.
                    roots.Add(new KeyValuePair<string, bool>(Plugin.PluginDir, true));
                }
                else
                {
                    roots.Add(new KeyValuePair<string, bool>(Path.Combine(Plugin.PluginDir, "sounds"), true));
                    roots.Add(new KeyValuePair<string, bool>(Path.Combine(Plugin.PluginDir, Plugin.Name, "sounds"), true));
                }
                roots.Add(new KeyValuePair<string, bool>(userFolder, true));
                // Running as a coroutine lets Start return at once; the sounds finish loading over
                // later frames.
                StartCoroutine(LoadSounds(roots));
            }

            /// <summary>
            /// Compares full paths without letter case and without trailing slashes. So
            /// "C:\BepInEx\plugins\" equals "C:\BepInEx\plugins". Any exception, such as from a
            /// null or invalid path, counts as different, which sends the caller to the own-folder
            /// branch.
            /// </summary>
            private static bool SamePath(string x, string y)
            {
                try
                {
                    return string.Equals(Path.GetFullPath(x).TrimEnd('\\', '/'),
                                         Path.GetFullPath(y).TrimEnd('\\', '/'),
                                         StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception) { return false; }
            }

            private IEnumerator LoadSounds(List<KeyValuePair<string, bool>> roots)
            {
                // Yielding the enumerator makes Unity run LoadAll as a nested coroutine and wait
                // for it. Because of that, EnsurePlaceholders only runs after every folder has
                // been searched.
                yield return ChipSounds.LoadAll(roots);
                // Anything missing gets a placeholder sound.
                ChipSounds.EnsurePlaceholders();
            }

            /// <summary>
            /// Keyboard.current is null when no keyboard device exists, and then nothing is polled
            /// that frame.
            /// </summary>
            private void Update()
            {
                if (!Plugin.DebugKeys.Value) return;
                var kb = Keyboard.current;
                if (kb == null) return;
                try
                {
                    if (spawnKey != Key.None && kb[spawnKey].wasPressedThisFrame) DebugSpawn();
                    if (visitKey != Key.None && kb[visitKey].wasPressedThisFrame) DebugVisit();
                }
                catch (Exception)
                {
                    // Bad key name in config; stop checking rather than erroring every frame.
                    spawnKey = Key.None;
                    // Both keys are cleared, even if only one name was bad, so after the first
                    // failure neither debug key works for the rest of the session.
                    visitKey = Key.None;
                }
            }

            /// <summary>
            /// Always sets local, even when returning false. Typing in chat or using the terminal
            /// blocks the keys without a tip, so typing a key name doesn't trigger it. Missing
            /// managers also fail without a tip. Only not being host, or not having landed, shows a
            /// message.
            /// </summary>
            private static bool HostReady(out GameNetcodeStuff.PlayerControllerB local)
            {
                local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local != null && (local.isTypingChat || local.inTerminalMenu)) return false;

                var net = NetworkManager.Singleton;
                var sor = StartOfRound.Instance;
                if (net == null || sor == null || RoundManager.Instance == null) return false;
                if (!net.IsServer) { Tip("Only the host can do that."); return false; }
                if (sor.inShipPhase || !sor.shipHasLanded) { Tip("Land on a moon first."); return false; }
                return true;
            }

            /// <summary>
            /// Picks the AI node whose distance from the origin is closest to 16 units, scoring
            /// each node as minus the gap from 16. A node 10 away scores -6 and one 20 away scores
            /// -4, so the 20-unit node wins. The origin is the local player when they are inside,
            /// otherwise a random node.
            /// </summary>
            private void DebugSpawn()
            {
                try
                {
                    GameNetcodeStuff.PlayerControllerB local;
                    if (!HostReady(out local)) return;
                    if (ChipAssets.Type == null) { Tip("He failed to build - check the log."); return; }

                    var aiNodes = GameObject.FindGameObjectsWithTag("AINode");
                    // Both null and empty are checked, and either one stops the spawn with a tip.
                    if (aiNodes == null || aiNodes.Length == 0) { Tip("No facility on this moon."); return; }

                    var origin = local != null && local.isInsideFactory ? local.transform.position
                                                                        : aiNodes[UnityEngine.Random.Range(0, aiNodes.Length)].transform.position;
                    // Starting from the first node means best always holds a real node position,
                    // even if every score were to tie.
                    var best = aiNodes[0].transform.position;
                    float bestScore = float.MinValue;
                    foreach (var n in aiNodes)
                    {
                        float score = -Mathf.Abs(Vector3.Distance(n.transform.position, origin) - 16f);
                        if (score > bestScore) { bestScore = score; best = n.transform.position; }
                    }
                    // Snaps the chosen node onto the navmesh within 4 units. The enemy then spawns
                    // there, facing a random direction.
                    var spot = RoundManager.Instance.GetNavMeshPosition(best, RoundManager.Instance.navHit, 4f);
                    RoundManager.Instance.SpawnEnemyGameObject(spot, UnityEngine.Random.Range(0f, 360f), -1, ChipAssets.Type);
                    Tip("Chip is somewhere in the facility.");
                }
                catch (Exception e) { Log.LogError("Debug spawn failed: " + e); }
            }

            /// <summary>
            /// Forces a ship visit on every live, network-spawned instance in ChipAI.All and counts
            /// them. The count decides the tip: with none alive, the tip asks for a spawn first.
            /// </summary>
            private void DebugVisit()
            {
                try
                {
                    GameNetcodeStuff.PlayerControllerB local;
                    if (!HostReady(out local)) return;

                    int fired = 0;
                    foreach (var chip in ChipAI.All)
                    {
                        if (chip == null || !chip.IsSpawned || chip.isEnemyDead) continue;
                        chip.DebugForceShipVisit();
                        fired++;
                    }
                    Tip(fired == 0 ? "No Chip is alive. Spawn one first." : "Chip is coming to the ship.");
                }
                catch (Exception e) { Log.LogError("Debug ship visit failed: " + e); }
            }
        }
    }
}
