// The host's part: what the mod loader, the engine and the game do around the plug-in. It lays
// out a game root, loads the plug-in as the mod loader does, builds a small landed moon (network
// manager, round and levels with a Bracken, items, terminal, ship, a facility with AI nodes, a
// door, a breaker box and one local player) and runs the game's start-up in the engine's order.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace ChipDouglas.Example
{
    /// <summary>
    /// Holds what Build makes so later calls can reach it. Build fills the fields, StartRound needs
    /// Net, Rounds and Round from it, and MakeDoor and MakeBreaker can add more pieces afterwards.
    /// </summary>
    public class HostWorld
    {
        /// <summary>
        /// Height of the facility floor's top face. The ground's top is at 0, and everything meant
        /// to be inside the building sits here, 100 units lower: the host, the inside AI nodes, the
        /// inside entrance, the breaker box and the big doors. So inside and outside places never
        /// share a floor.
        /// </summary>
        public const float FacilityY = -100f;
        // Layers of the level geometry: the room layer is in the game's sight mask and its raw
        // floor masks.
        public const int RoomLayer = 11;
        /// <summary>
        /// MakePlayer sets this on each player's root object, so the player's capsule collider is
        /// on this layer too.
        /// </summary>
        public const int PlayerLayer = 3;

        public string Root;
        public NetworkManager Net;
        public StartOfRound Round;
        public RoundManager Rounds;
        public Terminal Terminal;
        public HUDManager Hud;
        public PlayerControllerB Player;
        public PlayerControllerB[] Players;
        /// <summary>
        /// Build copies this list into Rounds.insideAINodes with ToArray, so nodes added to the
        /// list afterwards do not reach the round manager's array.
        /// </summary>
        public List<GameObject> InsideNodes = new List<GameObject>();
        public EnemyType Bracken;
        public HangarShipDoor ShipDoor;
        public ShipLights Lights;
        public ManualCameraRenderer Monitors;
        public BreakerBox Breaker;
        public TVScript Tv;
        /// <summary>
        /// Build adds only the root Scene object, and every piece Build makes is parented under it.
        /// A door from MakeDoor has no parent, so it is not under that root.
        /// </summary>
        public readonly List<GameObject> SceneObjects = new List<GameObject>();

        // The mod loader: the game root's folders, then the plug-in component on a game object.
        public static Plugin LoadPlugin(string root)
        {
            // Must run before AddComponent: the plug-in's base constructor joins Paths.ConfigPath
            // with its GUID to find its config file. A config written by WriteUserConfig(root, …)
            // is only found if the root is set first.
            Paths.SetGameRoot(root);
            var go = new GameObject("BepInEx_Manager");
            // Keeps the manager object across scene loads, as the mod loader keeps its own.
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<Plugin>();
        }

        // A user's settings, written as a user would edit the config file.
        public static void WriteUserConfig(string root, string text)
        {
            // Same folder that SetGameRoot(root) gives Paths.ConfigPath. Call this before
            // LoadPlugin so the plug-in's Bind calls find these values and do not fall back to
            // defaults.
            string dir = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), text);
        }

        /// <summary>
        /// The parent is set first with worldPositionStays false and the position after, so pos is
        /// always a world position whatever the parent. For example, Make("Camera", pos + (0, 1.6,
        /// 0), player) puts the camera 1.6 above the player's feet in world space.
        /// </summary>
        public static GameObject Make(string name, Vector3 pos, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            return go;
        }

        /// <summary>
        /// Made without a parent; callers reparent with SetParent(…, true), which keeps the world
        /// center. On unscaled objects size is in world units: the ground, centered at (0, -0.5, 0)
        /// with size (400, 1, 400), has its top face at y 0.
        /// </summary>
        public static BoxCollider Box(string name, Vector3 center, Vector3 size, int layer, bool trigger = false)
        {
            GameObject go = Make(name, center);
            go.layer = layer;
            BoxCollider b = go.AddComponent<BoxCollider>();
            b.size = size;
            b.isTrigger = trigger;
            return b;
        }

        /// <summary>
        /// Two-handed items get the HoldLung grab animation and others get HoldOneHanded. The grab
        /// sound is a silent mono clip of 4410 samples at 44100 Hz, a tenth of a second.
        /// </summary>
        static Item NewItem(string name, bool twoHanded, bool scrap, int credits)
        {
            Item i = ScriptableObject.CreateInstance<Item>();
            i.name = i.itemName = name;
            i.twoHanded = i.twoHandedAnimation = twoHanded;
            i.isScrap = scrap;
            i.creditsWorth = credits;
            i.grabAnim = twoHanded ? "HoldLung" : "HoldOneHanded";
            i.grabSFX = AudioClip.Create(name + "_grab", 4410, 1, 44100, false);
            return i;
        }

        /// <summary>
        /// The root sits at pos with a capsule on it, and the camera is a child 1.6 above, so it
        /// moves with the player. inside sets isInsideFactory, which EnemyAI.PlayerIsTargetable
        /// compares with the enemy's isOutside: an inside player can be targeted by inside enemies
        /// only.
        /// </summary>
        public PlayerControllerB MakePlayer(string name, ulong id, Vector3 pos, bool inside)
        {
            GameObject go = Make(name, pos);
            go.layer = PlayerLayer;
            PlayerControllerB p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = id;
            p.playerUsername = name;
            p.isInsideFactory = inside;
            CapsuleCollider c = go.AddComponent<CapsuleCollider>();
            c.center = new Vector3(0f, 1f, 0f);
            c.radius = 0.4f;
            GameObject cam = Make("Camera", pos + new Vector3(0f, 1.6f, 0f), go.transform);
            p.gameplayCamera = cam.AddComponent<Camera>();
            return p;
        }

        // The moon as the game builds its scene: objects made inactive, filled in, then woken.
        public static HostWorld Build()
        {
            var w = new HostWorld();
            Transform scene = new GameObject("Scene").transform;
            // The root stays inactive while components are added and filled, so no Awake or
            // OnEnable sees half-set fields. Activating it at the end wakes everything at once, as
            // a loaded scene does.
            scene.gameObject.SetActive(false);
            w.SceneObjects.Add(scene.gameObject);

            GameObject netGo = Make("NetworkManager", Vector3.zero, scene);
            w.Net = netGo.AddComponent<NetworkManager>();
            // Sits on the same object as the NetworkManager; its localPlayerController is set once
            // the host player exists.
            netGo.AddComponent<GameNetworkManager>();
            GameObject hudGo = Make("Systems", Vector3.zero, scene);
            w.Hud = hudGo.AddComponent<HUDManager>();
            hudGo.AddComponent<SoundManager>().diageticMixer = new AudioMixer("Master", "Master/SFX");

            // Ground, ship and facility geometry.
            Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f), RoomLayer).transform.SetParent(scene, true);
            // A center x of 60 and a width of 200 cover x -40 to 160 and z -100 to 100, with the
            // top at FacilityY. The inside AI nodes (x 45 to 120, z -20 to 25), the inside
            // entrance at x 30 and the host at x 40 all stand on it.
            Box("FacilityFloor", new Vector3(60f, FacilityY - 0.5f, 0f), new Vector3(200f, 1f, 200f), RoomLayer).transform.SetParent(scene, true);

            GameObject roundGo = Make("StartOfRound", Vector3.zero, scene);
            StartOfRound round = w.Round = roundGo.AddComponent<StartOfRound>();
            round.elevatorTransform = Make("HangarShip", Vector3.zero, scene).transform;
            round.propsContainer = Make("PropsContainer", Vector3.zero, scene).transform;
            // The inner room spans x -5 to 5, y 0 to 3 and z -3 to 3. The ship bounds span x -9 to
            // 9, y -1 to 5 and z -6 to 6. Both are layer-0 triggers.
            round.shipInnerRoomBounds = Box("ShipInnerRoom", new Vector3(0f, 1.5f, 0f), new Vector3(10f, 3f, 6f), 0, true);
            round.shipBounds = Box("ShipBounds", new Vector3(0f, 2f, 0f), new Vector3(18f, 6f, 12f), 0, true);
            // Reparenting with worldPositionStays true keeps those spans and ties both boxes to
            // the ship's transform, so they move with it.
            round.shipInnerRoomBounds.transform.SetParent(round.elevatorTransform, true);
            round.shipBounds.transform.SetParent(round.elevatorTransform, true);
            round.insideShipPositions = new[] { Make("ShipSpot1", new Vector3(-2f, 0f, 0f), round.elevatorTransform).transform, Make("ShipSpot2", new Vector3(1f, 0f, 1f), round.elevatorTransform).transform };
            // At x 6 the node lies just outside the inner room, which ends at x 5, yet inside the
            // ship bounds, which end at x 9.
            round.shipDoorNode = Make("ShipDoorNode", new Vector3(6f, 0f, 0f), round.elevatorTransform).transform;

            // Items, levels and the Bracken.
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // Index 0 is a two-handed scrap item and index 1 a one-handed one; both are worth 0
            // credits.
            round.allItemsList.itemsList.Add(NewItem("Large axle", true, true, 0));
            round.allItemsList.itemsList.Add(NewItem("Remote", false, true, 0));
            // The Bracken must exist before the Level calls below, which put it in each level's
            // enemy list.
            w.Bracken = ScriptableObject.CreateInstance<EnemyType>();
            w.Bracken.name = w.Bracken.enemyName = "Flowerman";
            w.Bracken.PowerLevel = 3f;
            GameObject brackenPrefab = Make("FlowermanPrefab", Vector3.zero, scene);
            brackenPrefab.AddComponent<FlowermanAI>();
            w.Bracken.enemyPrefab = brackenPrefab;
            // StartRound(level) indexes this array, with 0 as the default. Index 2 gets weight -1,
            // so that level has no Bracken at all.
            round.levels = new[]
            {
                w.Level("ExperimentationLevel", "41 Experimentation", 20),
                w.Level("VowLevel", "56 Vow", 55),
                w.Level("MarchLevel", "61 March", -1),
                w.Level("RendLevel", "85 Rend", 40),
            };

            // Players: the local host inside the facility and one empty slot.
            w.Player = w.MakePlayer("Host", 0, new Vector3(40f, FacilityY, 0f), true);
            w.Player.transform.SetParent(scene, true);
            // The free slot sits at y -50, between the ground and the facility floor. Because
            // isPlayerControlled is false, PlayerIsTargetable always rejects it.
            PlayerControllerB empty = w.MakePlayer("Empty slot", 1, new Vector3(0f, -50f, 0f), false);
            empty.isPlayerControlled = false;
            empty.transform.SetParent(scene, true);
            // Players and round.allPlayerScripts are one array, and each slot's index equals its
            // playerClientId (0 and 1).
            w.Players = round.allPlayerScripts = new[] { w.Player, empty };
            // MeetsStandardPlayerCollisionConditions returns only this player, so the host is the
            // only player an enemy can touch.
            netGo.GetComponent<GameNetworkManager>().localPlayerController = w.Player;

            // The round manager and the facility's AI nodes, entrances, doors and breaker box.
            GameObject rmGo = Make("RoundManager", Vector3.zero, scene);
            w.Rounds = rmGo.AddComponent<RoundManager>();
            w.Rounds.spawnedScrapContainer = Make("SpawnedScrap", Vector3.zero, scene).transform;
            // The offsets are given at y 0 and moved down by FacilityY, so each node rests on the
            // facility floor.
            foreach (Vector3 p in new[] { new Vector3(45f, 0f, 12f), new Vector3(58f, 0f, 8f), new Vector3(70f, 0f, -12f), new Vector3(90f, 0f, 15f), new Vector3(110f, 0f, -20f), new Vector3(120f, 0f, 25f) })
            {
                GameObject n = Make("AINode", p + new Vector3(0f, FacilityY, 0f), scene);
                n.tag = "AINode";
                w.InsideNodes.Add(n);
            }
            w.Rounds.insideAINodes = w.InsideNodes.ToArray();
            var outside = new List<GameObject>();
            // Outside nodes stay at y 0 on the ground. EnemyAI's search takes this array when the
            // enemy's isOutside is set, and the inside array otherwise.
            foreach (Vector3 p in new[] { new Vector3(-40f, 0f, 10f), new Vector3(0f, 0f, -45f), new Vector3(35f, 0f, 30f) })
            {
                GameObject n = Make("OutsideAINode", p, scene);
                n.tag = "OutsideAINode";
                outside.Add(n);
            }
            w.Rounds.outsideAINodes = outside.ToArray();
            // The two doors stand one straight above the other, at x 30 on the ground and on the
            // facility floor.
            w.Entrance(scene, new Vector3(30f, 0f, 0f), new Vector3(30f, FacilityY, 0f));
            // The breaker box hangs one unit above the facility floor and has two switches.
            w.Breaker = w.MakeBreaker(scene, new Vector3(100f, FacilityY + 1f, -10f), 2);
            foreach (Vector3 p in new[] { new Vector3(80f, FacilityY, 30f), new Vector3(100f, FacilityY, 30f) })
                Make("BigDoor", p, scene).AddComponent<TerminalAccessibleObject>().isBigDoor = true;

            // BuildShip needs Players, for one radar target per player, and
            // Round.elevatorTransform, which holds all its pieces. BuildTerminal also hangs its
            // terminal on that ship transform.
            w.BuildShip(scene);
            w.BuildTerminal(scene);
            scene.gameObject.SetActive(true);
            return w;
        }

        /// <summary>
        /// This is an instance method because it reads Bracken, which Build sets first. sceneName
        /// drops Level from the name, so VowLevel gives Vow. A negative weight adds no enemy, while
        /// a weight of 0 still adds an entry with rarity 0.
        /// </summary>
        SelectableLevel Level(string name, string planet, int brackenWeight)
        {
            SelectableLevel l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.name = name;
            l.PlanetName = planet;
            l.sceneName = name.Replace("Level", "");
            if (brackenWeight >= 0) l.Enemies.Add(new SpawnableEnemyWithRarity(Bracken, brackenWeight));
            return l;
        }

        /// <summary>
        /// Makes the outside door first (isEntranceToBuilding true), then the inside one. Each door
        /// gets an entrance point 1.5 along +x from it and a half-second door clip (22050 samples
        /// at 44100 Hz).
        /// </summary>
        void Entrance(Transform scene, Vector3 outsidePos, Vector3 insidePos)
        {
            foreach (bool toBuilding in new[] { true, false })
            {
                GameObject go = Make(toBuilding ? "MainEntrance" : "MainEntranceInside", toBuilding ? outsidePos : insidePos, scene);
                EntranceTeleport e = go.AddComponent<EntranceTeleport>();
                e.isEntranceToBuilding = toBuilding;
                e.entrancePoint = Make("EntrancePoint", (toBuilding ? outsidePos : insidePos) + new Vector3(1.5f, 0f, 0f), go.transform).transform;
                e.entrancePointAudio = e.entrancePoint.gameObject.AddComponent<AudioSource>();
                e.doorAudios = new[] { AudioClip.Create("door", 22050, 1, 44100, false) };
            }
        }

        /// <summary>
        /// Switches stand 0.2 apart along +x from pos, each with an Animator and a trigger whose
        /// boolValue starts true. breakerSwitches keeps them in that order, and a switches value of
        /// 0 gives an empty array.
        /// </summary>
        public BreakerBox MakeBreaker(Transform scene, Vector3 pos, int switches)
        {
            GameObject go = Make("BreakerBox", pos, scene);
            BreakerBox box = go.AddComponent<BreakerBox>();
            var list = new List<Animator>();
            for (int i = 0; i < switches; i++)
            {
                GameObject s = Make("Switch" + i, pos + new Vector3(0.2f * i, 0f, 0f), go.transform);
                list.Add(s.AddComponent<Animator>());
                s.AddComponent<AnimatedObjectTrigger>().boolValue = true;
            }
            box.breakerSwitches = list.ToArray();
            return box;
        }

        // A closed facility door: a leaf with a renderer and a solid collider under its animator,
        // interact triggers (trigger colliders) on both sides and a navmesh obstacle.
        public DoorLock MakeDoor(Vector3 pos, float yRot)
        {
            GameObject frame = Make("DoorFrame", pos);
            frame.transform.rotation = Quaternion.Euler(0f, yRot, 0f);
            GameObject hinge = Make("DoorAnimator", pos, frame.transform);
            Animator animator = hinge.AddComponent<Animator>();
            GameObject leaf = Make("DoorMesh", pos + new Vector3(0f, 1.1f, 0f), hinge.transform);
            Mesh mesh = new Mesh();
            // Two opposite corners are enough for the bounds. RecalculateBounds gives a 1.2 × 2.2
            // × 0.1 box centered on the leaf, the same size as the solid collider, with no
            // triangles to draw.
            mesh.SetVertices(new List<Vector3> { new Vector3(-0.6f, -1.1f, -0.05f), new Vector3(0.6f, 1.1f, 0.05f) });
            mesh.RecalculateBounds();
            leaf.AddComponent<MeshFilter>().sharedMesh = mesh;
            leaf.AddComponent<MeshRenderer>();
            // The leaf is on the room layer, which the sight mask includes, so sight checks hit
            // the closed leaf.
            leaf.layer = RoomLayer;
            BoxCollider solid = leaf.AddComponent<BoxCollider>();
            solid.size = new Vector3(1.2f, 2.2f, 0.1f);
            GameObject lockGo = Make("DoorLock", pos, hinge.transform);
            lockGo.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            // The trigger drives the Animator on the hinge, which is the leaf's parent, so
            // animating the hinge moves the leaf and its solid collider together.
            lockGo.AddComponent<AnimatedObjectTrigger>().triggerAnimator = animator;
            DoorLock door = lockGo.AddComponent<DoorLock>();
            door.doorTrigger = lockGo.AddComponent<InteractTrigger>();
            door.doorTriggerB = Make("TriggerB", pos, lockGo.transform).AddComponent<InteractTrigger>();
            // Each trigger gets a box 1.2 wide and 0.4 deep that rises from its object's origin to
            // 2 up.
            foreach (InteractTrigger t in new[] { door.doorTrigger, door.doorTriggerB })
            {
                BoxCollider area = t.gameObject.AddComponent<BoxCollider>();
                area.size = new Vector3(1.2f, 2f, 0.4f);
                area.center = new Vector3(0f, 1f, 0f);
                area.isTrigger = true;
            }
            return door;
        }

        void BuildShip(Transform scene)
        {
            Transform ship = Round.elevatorTransform;
            GameObject lightsGo = Make("ShipLights", new Vector3(0f, 2.8f, 0f), ship);
            // The same ShipLights is stored both in Lights and in Round.shipRoomLights.
            Lights = Round.shipRoomLights = lightsGo.AddComponent<ShipLights>();
            InteractTrigger lightSwitch = Make("LightSwitch", new Vector3(-3f, 1.2f, 2.5f), ship).AddComponent<InteractTrigger>();
            lightSwitch.onInteract.AddPersistentTarget(Lights);

            GameObject monitorGo = Make("Monitors", new Vector3(-1f, 1.5f, 2.6f), ship);
            Monitors = Round.mapScreen = monitorGo.AddComponent<ManualCameraRenderer>();
            Monitors.mesh = Make("Screen", new Vector3(-1f, 1.6f, 2.7f), ship).AddComponent<MeshRenderer>();
            // Adds one radar target per entry in Players, in slot order, named by playerUsername,
            // so the empty slot is listed too.
            foreach (PlayerControllerB p in Players) Monitors.radarTargets.Add(new TransformAndName(p.transform, p.playerUsername));
            InteractTrigger monitorButton = Make("MonitorButton", new Vector3(-0.5f, 1.2f, 2.5f), ship).AddComponent<InteractTrigger>();
            monitorButton.onInteract.AddPersistentTarget(Monitors);

            GameObject leverGo = Make("StartGameLever", new Vector3(-4f, 1f, -2f), ship);
            // The lever's StartMatchLever uses the InteractTrigger on the same object.
            leverGo.AddComponent<StartMatchLever>().triggerScript = leverGo.AddComponent<InteractTrigger>();

            GameObject doorGo = Make("HangarShipDoor", new Vector3(5f, 1.5f, 0f), ship);
            ShipDoor = doorGo.AddComponent<HangarShipDoor>();
            // The obstacle covers x 5 to 5.4, its center 0.2 past the door at x 5. It is 4 high
            // and 6 across, the inner room's full z -3 to 3 width. It starts disabled, so nothing
            // blocks the navmesh at the doorway until it is enabled.
            UnityEngine.AI.NavMeshObstacle doorway = doorGo.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            doorway.center = new Vector3(0.2f, 0f, 0f);
            doorway.size = new Vector3(0.4f, 4f, 6f);
            doorway.enabled = false;
            // At x 7 this point is past the door at x 5 and still inside the ship bounds.
            ShipDoor.outsideDoorPoint = Make("OutsideDoorPoint", new Vector3(7f, 0f, 0f), ship).transform;
            ShipDoor.triggerScript = Make("DoorButton", new Vector3(4.5f, 1.3f, 2f), ship).AddComponent<InteractTrigger>();
            ShipDoor.hydraulicsDisplay = Make("Hydraulics", new Vector3(4.5f, 2f, 2f), ship);

            GameObject tpGo = Make("Teleporter", new Vector3(0f, 0f, -2f), ship);
            ShipTeleporter tp = tpGo.AddComponent<ShipTeleporter>();
            tp.buttonTrigger = Make("TeleportButton", new Vector3(0.8f, 1.2f, -2.5f), ship).AddComponent<InteractTrigger>();

            GameObject tvGo = Make("Television", new Vector3(4f, 1.2f, -2.6f), ship);
            Tv = tvGo.AddComponent<TVScript>();
            Make("SignalTranslator", new Vector3(2f, 1f, -2.6f), ship).AddComponent<SignalTranslator>();
        }

        void BuildTerminal(Transform scene)
        {
            GameObject go = Make("Terminal", new Vector3(3f, 1.2f, 2.6f), Round.elevatorTransform);
            Terminal = go.AddComponent<Terminal>();
            go.AddComponent<InteractTrigger>().playerPositionNode = Make("TerminalStand", new Vector3(3f, 0f, 1.8f), go.transform).transform;
            TerminalKeyword info = ScriptableObject.CreateInstance<TerminalKeyword>();
            info.word = "info";
            info.isVerb = true;
            TerminalKeyword buy = ScriptableObject.CreateInstance<TerminalKeyword>();
            buy.word = "buy";
            buy.isVerb = true;
            Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // The keyword array holds buy first, then info.
            Terminal.terminalNodes.allKeywords = new[] { buy, info };
            TerminalNode bracken = ScriptableObject.CreateInstance<TerminalNode>();
            bracken.creatureName = "Bracken";
            Terminal.enemyFiles.Add(bracken);
            // buyableItemsList and itemSalesPercentages pair up by index, so the shovel is at 80
            // and the others at 100. The 60 starting credits cover the 15-credit flashlight and
            // the 30-credit shovel but not the 700-credit jetpack.
            Terminal.buyableItemsList = new[] { NewItem("Flashlight", false, false, 15), NewItem("Shovel", false, false, 30), NewItem("Jetpack", true, false, 700) };
            Terminal.itemSalesPercentages = new[] { 100, 80, 100 };
            Terminal.groupCredits = 60;
        }

        // The game's start-up in the engine's order: the scene's Start methods run on the first
        // frame; then the level loads and the ship lands.
        public void StartRound(int level = 0)
        {
            // The host starts before the first frame, so the scene's Start methods run with it up.
            // The level then loads with the fixed seed 1234, and the two flags are set directly
            // once the load returns.
            Net.StartHost();
            Engine.Frame();
            // level indexes Round.levels: 0 is Experimentation and 2 is the level without a
            // Bracken. Any value outside 0 to 3 throws.
            Rounds.LoadNewLevel(1234, Round.levels[level]);
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
        }

        // Presses a key on the host's keyboard and runs the frame that sees it.
        public static void Press(Key key)
        {
            // The keyboard is made on the first press only and reused afterwards. Code that reads
            // Keyboard.current during the frame right after the press sees that key.
            if (Keyboard.current == null) Keyboard.current = new Keyboard();
            Keyboard.current.Press(key);
            Engine.Frame();
        }
    }
}
