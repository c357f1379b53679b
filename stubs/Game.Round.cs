// Stand-in for the game's round, level, terminal and HUD classes (global namespace and
// GameNetcodeStuff): plain fields and the least behaviour that makes each call the plug-in makes
// mean what it expects.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public enum ScreenShakeType { Small, Big, Long, VeryStrong }
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }
    void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool allPlayersDead;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool shipLeftAutomatically;
    public bool hangarDoorsClosed;
    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipInnerRoomBounds;
    public Collider shipBounds;
    public Transform[] insideShipPositions = new Transform[0];
    public Transform shipDoorNode;
    public ShipLights shipRoomLights;
    public ManualCameraRenderer mapScreen;
    // Default, room and collider layers (0, 8, 11) plus the walls layer (28).
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11 | 1 << 28;

    void Awake() { Instance = this; }
    void Start() { }

    public void SetShipDoorsClosed(bool closed) { hangarDoorsClosed = closed; }

    // The lever pull: the ship takes off and the round ends.
    public void EndGameServerRpc(int playerClientId)
    {
        // Here the flags change at once on the caller and playerClientId is ignored, whereas a
        // Netcode server RPC runs only on the server.
        shipIsLeaving = true;
        shipHasLanded = false;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public Transform spawnedScrapContainer;
    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public bool powerOffPermanently;

    void Awake() { Instance = this; }

    /// <summary>
    /// Only stores the level here; the seed is ignored and nothing is generated, unlike the game,
    /// which builds the level from that seed.
    /// </summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) { currentLevel = newLevel; }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI), r = UnityEngine.Random.Range(0f, radius);
        return GetNavMeshPosition(pos + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r), navHit, radius);
    }

    // Refreshes the outside nodes from the scene; with none tagged the list stays as it is.
    public void GetOutsideAINodes(bool forceRefresh = false)
    {
        GameObject[] found = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (found.Length > 0) outsideAINodes = found;
    }

    public GameObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject go = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f), null);
        go.GetComponent<NetworkObject>().Spawn(true);
        return go;
    }

    /// <summary>
    /// Empty in this stub, so no enemy ever hears the noise; the game passes the noise to listeners
    /// within range.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    // The main entrance (id 0): its outside or inside point, or zero when there is none.
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsidePosition = false)
    {
        EntranceTeleport e = FindMainEntranceScript(getOutsidePosition);
        if (e == null) return Vector3.zero;
        return getTeleportPosition && e.entrancePoint != null ? e.entrancePoint.position : e.transform.position;
    }

    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false)
    {
        foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance) return e;
        return null;
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public AudioClip[] doorAudios = new AudioClip[0];
    public AudioSource entrancePointAudio;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    // What the HUD showed (host's part: what the player saw).
    public readonly List<string> Tips = new List<string>();
    public readonly List<ScreenShakeType> Shakes = new List<ScreenShakeType>();
    public readonly List<string> SignalTranslatorMessages = new List<string>();

    void Awake() { Instance = this; }

    /// <summary>
    /// Records header and body joined by a colon; isWarning, useSave and prefsKey are ignored and
    /// nothing is drawn, where the game shows the tip on screen.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Tips.Add(headerText + ": " + bodyText);

    public void ShakeCamera(ScreenShakeType shakeType) => Shakes.Add(shakeType);

    // The signal translator shows the text on every client.
    public void UseSignalTranslatorServerRpc(string signalMessage) => SignalTranslatorMessages.Add(signalMessage);
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioMixer diageticMixer;

    void Awake() { Instance = this; }
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages;
    public int groupCredits;
    public int numberOfItemsInDropship;
    public List<int> orderedItemsFromTerminal = new List<int>();

    void Start() { }

    /// <summary>
    /// Sets both values directly on the caller here, whereas a Netcode client RPC is called on the
    /// server and runs on the clients.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

}

public class TerminalNode : ScriptableObject
{
    public string creatureName;
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public int creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalKeyword defaultVerb;
    public CompatibleNoun[] compatibleNouns;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID = -1;
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public float movementSpeed = 4.6f;
        public Camera gameplayCamera;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public GrabbableObject currentlyHeldObjectServer;
        public Vector3 externalForceAutoFade;

        // Takes health and kills at 0, leaving a body where the player fell.
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health > 0) return;
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
            var body = new GameObject(playerUsername + " (body)");
            body.transform.position = transform.position;
            deadBody = body.AddComponent<DeadBodyInfo>();
        }

        // Host's part: the player picking up an item, as the game's grab does: only an item that
        // is grabbable and held by nobody, into empty hands; it then follows the player's hand.
        public bool GrabObject(GrabbableObject item)
        {
            if (item == null || !item.grabbable || item.isHeld || currentlyHeldObjectServer != null) return false;
            item.isHeld = true;
            item.playerHeldBy = this;
            item.parentObject = gameplayCamera != null ? gameplayCamera.transform : transform;
            currentlyHeldObjectServer = item;
            return true;
        }

        // A push that moves the player and fades out.
        void Update()
        {
            if (externalForceAutoFade.sqrMagnitude < 0.0001f) return;
            transform.position = transform.position + externalForceAutoFade * Time.deltaTime;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * Time.deltaTime);
        }
    }
}

public class DeadBodyInfo : MonoBehaviour { }
