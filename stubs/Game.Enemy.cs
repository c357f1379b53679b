// Stand-in for the game's enemy base and enemy data (global namespace): EnemyAI runs the AI
// interval, walks its agent to its destination or target player, searches the AI nodes, keeps
// the stun, hits and death; the trigger script hands player contacts to the enemy.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }
public enum EnemySize { Tiny, Medium, Giant }
public enum EnemyWaterType { Floating, WalkOnTopOfWater, Underwater }

[Serializable] public class MiscAnimation { }

[Serializable]
public class EnemyBehaviourState
{
    public string name;
}

[Serializable]
public class AISearchRoutine
{
    public bool randomized;
    public float searchPrecision = 5f;
    public bool inProgress;
    [NonSerialized] internal List<GameObject> unsearched = new List<GameObject>();
    [NonSerialized] internal GameObject currentNode;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public bool spawningDisabled;
    public float PowerLevel = 1f;
    public float DiversityPowerLevel;
    public int MaxCount = 1;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie = true, canBeStunned = true, canBeDestroyed, destroyOnDeath, canSeeThroughFog, disableAnimatorWhenFar;
    public float stunTimeMultiplier = 1f, doorSpeedMultiplier = 1f, timeToPlayAudio, loudnessMultiplier = 1f;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
    public AudioClip stunSFX;
    public AudioClip hitBodySFX;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Animator creatureAnimator;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float exitVentAnimationTime = 1f;
    public int enemyHP = 3;
    public AISearchRoutine currentSearch;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex;
    public EnemyBehaviourState currentBehaviourState;
    public bool ventAnimationFinished;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;
    public AudioClip dieSFX;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public float openDoorSpeedMultiplier;
    public int agentMask = -1;
    public NavMeshPath path1;
    public Vector3 serverPosition;

    [NonSerialized] float spawnTime, aiTimer;
    [NonSerialized] AISearchRoutine activeSearch;

    public virtual void Start()
    {
        spawnTime = Time.time;
        path1 = new NavMeshPath();
        serverPosition = transform.position;
        // Until it is sent somewhere, it stays where it spawned.
        destination = transform.position;
        if (agent != null) agentMask = agent.areaMask;
        if (enemyType != null)
        {
            isOutside = enemyType.isOutsideEnemy;
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
        }
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (!ventAnimationFinished && Time.time - spawnTime >= exitVentAnimationTime) ventAnimationFinished = true;
        if (stunNormalizedTimer > 0f)
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime / Mathf.Max(0.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f));
        if (!IsOwner || !ventAnimationFinished) return;
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        StepSearch();
        aiTimer -= Time.deltaTime;
        if (aiTimer <= 0f) { aiTimer = AIIntervalTime; DoAIInterval(); }
    }

    // Sends the agent to the destination while moveTowardsDestination is set.
    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    /// <summary>
    /// In this stub checkForPath is ignored and the result is always true. The game's EnemyAI, with
    /// checkForPath set, first finds a navmesh path and returns false when the position cannot be
    /// reached.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    // Walks the AI nodes of his side of the building, one after another, over and over.
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        newSearch = newSearch ?? new AISearchRoutine();
        newSearch.inProgress = true;
        newSearch.unsearched.Clear();
        newSearch.currentNode = null;
        activeSearch = currentSearch = newSearch;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) { search.unsearched.Clear(); search.currentNode = null; }
        if (activeSearch == search) activeSearch = null;
    }

    void StepSearch()
    {
        AISearchRoutine s = activeSearch;
        if (s == null || !s.inProgress) return;
        if (s.currentNode != null)
        {
            Vector3 gap = s.currentNode.transform.position - transform.position;
            gap.y = 0f;
            if (gap.magnitude > 1.5f) return;
        }
        if (s.unsearched.Count == 0)
        {
            GameObject[] nodes = RoundManager.Instance == null ? null : isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
            if (nodes == null) return;
            foreach (GameObject n in nodes)
                if (n != null && n != s.currentNode) s.unsearched.Add(n);
            if (s.unsearched.Count == 0) return;
        }
        int pick = 0;
        if (s.randomized) pick = UnityEngine.Random.Range(0, s.unsearched.Count);
        else
            for (int i = 1; i < s.unsearched.Count; i++)
                if (Vector3.Distance(s.unsearched[i].transform.position, transform.position) < Vector3.Distance(s.unsearched[pick].transform.position, transform.position)) pick = i;
        s.currentNode = s.unsearched[pick];
        s.unsearched.RemoveAt(pick);
        SetDestinationToPosition(s.currentNode.transform.position);
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkVisibility = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    public void SetEnemyOutside(bool outside = false) { isOutside = outside; }

    // The local player behind the collider, when it can be touched; otherwise null.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation) return null;
        PlayerControllerB p = other.GetComponent<PlayerControllerB>();
        if (p == null || GameNetworkManager.Instance == null || p != GameNetworkManager.Instance.localPlayerController) return null;
        return PlayerIsTargetable(p, false, overrideIsInsideFactoryCheck) ? p : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    // Only plays the hit sound; the enemy itself takes the HP off.
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType != null && enemyType.hitBodySFX != null && creatureSFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemy(overrideDestroy);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (dieSFX != null && creatureVoice != null) creatureVoice.PlayOneShot(dieSFX);
        if (destroy && enemyType != null && enemyType.canBeDestroyed) Destroy(gameObject);
    }

    // Marks an item in or out of the ship for the loot count.
    public static void SetItemInElevatorNonPlayer(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
    {
        gObject.isInShipRoom = droppedInShipRoom;
        gObject.isInElevator = droppedInElevator;
    }
}

public class FlowermanAI : EnemyAI { }

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.GetComponent<PlayerControllerB>() != null) mainScript.OnCollideWithPlayer(other);
    }
}
