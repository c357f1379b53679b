// Stand-in for the game's items (global namespace): item data, and GrabbableObject following
// its parent, falling to its floor target, and keeping its value, physics and meshes.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Item holds per-item data, and GrabbableObject moves an item: Start leaves it already landed
/// where it spawned, and LateUpdate pins it to parentObject with the item's offsets while held, or
/// else slides it toward targetFloorPosition at a rate scaled by the fall distance. Other methods
/// set the scan text, switch non-trigger colliders and all renderers, and raycast down for a floor.
/// WalkieTalkie keeps a static list of instances, so a sound within 16 m of a switched-on walkie
/// plays on the switched-on ones beyond that.
/// </summary>
[Serializable] public class ItemGroup { }

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public bool isScrap, twoHanded, twoHandedAnimation;
    public float weight = 1f;
    public int minValue, maxValue, creditsWorth;
    public bool itemSpawnsOnGround = true, requiresBattery, isConductiveMetal, canBeGrabbedBeforeGameStart, allowDroppingAheadOfPlayer, saveItemVariable;
    public float verticalOffset;
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public string grabAnim;
    public float grabAnimationTime;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public Sprite itemIcon;
    public List<ItemGroup> spawnPositionTypes;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public GameObject spawnPrefab;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public MeshRenderer mainObjectRenderer;
    public bool isInFactory = true;
    public bool isInShipRoom, isInElevator;
    public bool isHeld, isHeldByEnemy;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool hasHitGround, reachedFloorTarget;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition;
    public int floorYRot = -1;
    public int scrapValue;

    // Placed where it spawned, already on the floor.
    public virtual void Start()
    {
        startFallingPosition = targetFloorPosition = transform.localPosition;
        fallTime = 1f;
        hasHitGround = reachedFloorTarget = true;
    }

    // Follows its parent (a hand) while held; otherwise falls from startFallingPosition to
    // targetFloorPosition, in its parent's space, as fallTime runs from 0 to 1.
    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            Quaternion r = parentObject.rotation;
            Vector3 offset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
            transform.rotation = itemProperties != null ? r * Quaternion.Euler(itemProperties.rotationOffset.x, itemProperties.rotationOffset.y, itemProperties.rotationOffset.z) : r;
            transform.position = parentObject.position + r.Rotate(offset);
            return;
        }
        if (fallTime < 1f)
        {
            float d = Vector3.Distance(startFallingPosition, targetFloorPosition);
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 8f / Mathf.Max(0.1f, d));
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        }
        if (fallTime >= 1f && !hasHitGround)
        {
            transform.localPosition = targetFloorPosition;
            hasHitGround = reachedFloorTarget = true;
        }
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) scan.subText = "Value: $" + setValueTo;
    }

    public virtual void GrabItemFromEnemy(EnemyAI enemy) { }
    public virtual void DiscardItemFromEnemy() { }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponents<Collider>())
            if (!c.isTrigger) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }

    // The floor below a point, raised by the item's resting height; the point itself when there
    // is none within 80 m.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        if (Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, 268437761, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        return startPosition;
    }
}

public class PhysicsProp : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public bool isBeingUsed;
    public AudioSource target;
    public AudioClip[] startTransmissionSFX = new AudioClip[0];
    public AudioClip[] stopTransmissionSFX = new AudioClip[0];

    void Awake() { allWalkieTalkies.Add(this); }
    public override void OnDestroy() { allWalkieTalkies.Remove(this); }

    // A sound near a switched-on walkie goes out through every other switched-on walkie.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        var near = allWalkieTalkies.FindAll(w => w != null && w.isBeingUsed && Vector3.Distance(w.transform.position, audioSource.transform.position) < 16f);
        if (near.Count == 0) return;
        foreach (WalkieTalkie w in allWalkieTalkies)
            if (w != null && w.isBeingUsed && w.target != null && !near.Contains(w)) w.target.PlayOneShot(clip, vol);
    }
}
