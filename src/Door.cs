using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ChipDouglas
{
    // The broken door as scrap: it plays a short flight after the breach and then becomes a
    // normal, physics-bound piece of scrap the player can pick up.
    public class DoorProp : PhysicsProp
    {
        private bool    flying;
        private float   flyT;
        private Vector3 flyFrom, flyTo, flyDir;
        private Quaternion startRot;

        // Only the host computes gameplay values, so a client can receive them through a
        // network message before its own copy has been created.
        // It is placed here and picked up again in Start().
        private struct Pending { public int value; public Vector3 from, to; }
        /// <summary>
        /// Entries are keyed by NetworkObjectId. An entry stays until a DoorProp with that id
        /// starts, and a later message for the same id overwrites it.
        /// </summary>
        private static readonly Dictionary<ulong, Pending> pending = new Dictionary<ulong, Pending>();

        public override void Start()
        {
            base.Start();
            // NetworkObjectId only means something once the object is spawned.
            if (IsSpawned && pending.TryGetValue(NetworkObjectId, out Pending p))
            {
                // The entry is removed before it is applied, so it is used only once.
                pending.Remove(NetworkObjectId);
                SetScrapValue(p.value);
                BeginFlight(p.from, p.to, p.to - p.from);
            }
        }

        internal static void ApplyFromServer(ulong id, int value, Vector3 from, Vector3 to)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // If the object already exists locally, it is updated at once. Otherwise the values
            // wait for its Start().
            if (nm != null && nm.SpawnManager != null
                && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no != null)
            {
                var prop = no.GetComponent<DoorProp>();
                if (prop != null)
                {
                    prop.SetScrapValue(value);
                    prop.BeginFlight(from, to, to - from);
                    return;
                }
            }
            pending[id] = new Pending { value = value, from = from, to = to };
        }

        internal void BeginFlight(Vector3 from, Vector3 to, Vector3 dir)
        {
            // The direction is flattened so the flip axis stays horizontal. A near-zero direction
            // falls back to the object's forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
            flyFrom = from;
            flyTo   = to;
            flyDir  = dir.normalized;
            flyT    = 0f;
            flying  = true;
            // The prop cannot be picked up mid-flight. grabbable comes back when the flight ends
            // or when the prop is taken anyway.
            grabbable = false;
            startRot = Quaternion.LookRotation(flyDir, Vector3.up);
            floorYRot = -1;
            transform.position = from;
            transform.rotation = startRot;
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            if (!flying) return;
            // Once the prop is held or parented, the flight stops so it does not fight the holder.
            if (isHeld || parentObject != null) { flying = false; grabbable = true; return; }

            // The flight lasts 0.6 seconds, which is when flyT reaches 1.
            flyT += Time.deltaTime / 0.6f;
            float k = Mathf.Clamp01(flyT);
            // An arc and a flip, ending on the point the host computed.
            Vector3 p = Vector3.Lerp(flyFrom, flyTo, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.7f);
            // The tilt eases in as k²: 22.5° halfway and 90° on landing. The axis is horizontal
            // and at right angles to flyDir.
            Quaternion q = Quaternion.AngleAxis(90f * k * k, Vector3.Cross(Vector3.up, flyDir).normalized);
            transform.position = p;
            transform.rotation = q * startRot;

            if (k >= 1f)
            {
                flying = false;
                grabbable = true;
                // Hand the settling off to the stock code, with the target in the space
                // this object's parent uses.
                targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(flyTo) : flyTo;
                fallTime = 1f;
                hasHitGround = false;
                reachedFloorTarget = false;
                // On landing, the prop takes the item's resting pitch and roll and the yaw of the
                // throw direction.
                transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x,
                    Quaternion.LookRotation(flyDir).eulerAngles.y, itemProperties.restingRotation.z);
            }
        }
    }

    // Host-side door logic: find the door, open it and keep it open, spawn the scrap and fire it.
    internal static class Doors
    {
        /// <summary>
        /// These fields are found by reflection and stay null if the game type has no such field.
        /// The code below checks for that before using them.
        /// </summary>
        private static readonly FieldInfo OpenedField  = typeof(DoorLock).GetField("isDoorOpened",  BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo ObstacleField = typeof(DoorLock).GetField("navMeshObstacle", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Broken doors are tracked by instance ID until ResetRound clears the set.
        /// </summary>
        private static readonly HashSet<int> broken = new HashSet<int>();

        private static DoorLock[] cache;
        private static float cacheTime = -100f;

        public static void ResetRound()
        {
            broken.Clear();
            cache = null;
        }

        private static DoorLock[] All()
        {
            // The door list is rebuilt after ResetRound or after 10 seconds of real time.
            // Destroyed entries are skipped by the null checks.
            if (cache == null || Time.realtimeSinceStartup - cacheTime > 10f)
            {
                cache = UnityEngine.Object.FindObjectsOfType<DoorLock>();
                cacheTime = Time.realtimeSinceStartup;
            }
            return cache;
        }

        public static bool IsOpen(DoorLock d)
        {
            // A missing door, or one whose state cannot be read, counts as open, so it is never
            // picked as a target.
            if (d == null) return true;
            try
            {
                var trigger = d.GetComponent<AnimatedObjectTrigger>();
                if (trigger != null && trigger.boolValue) return true;
                return OpenedField != null && (bool)OpenedField.GetValue(d);
            }
            catch (Exception) { return true; }
        }

        public static bool IsBroken(DoorLock d) { return d != null && broken.Contains(d.GetInstanceID()); }

        // The nearest closed, unlocked and unbroken door roughly ahead and within reach.
        public static DoorLock ClosedDoorAhead(Vector3 from, Vector3 dir, float reach)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return null;
            dir.Normalize();

            DoorLock best = null;
            // Starting at reach limits the search to reachable doors, and shrinking it keeps the
            // nearest one.
            float bestD = reach;
            foreach (DoorLock d in All())
            {
                if (d == null || IsBroken(d) || IsOpen(d) || d.isLocked) continue;
                Vector3 to = d.transform.position - from;
                to.y = 0f;
                float dist = to.magnitude;
                if (dist > bestD) continue;
                // A door more than 2.5 m above or below counts as being on another floor.
                if (Mathf.Abs(d.transform.position.y - from.y) > 2.5f) continue;
                // Must be roughly ahead, otherwise walking past a door would grab it.
                if (dist > 0.4f && Vector3.Angle(dir, to) > 55f) continue;
                best = d;
                bestD = dist;
            }
            return best;
        }

        public static DoorLock Nearest(Vector3 pos, float within)
        {
            DoorLock best = null;
            float bestD = within;
            // Unlike ClosedDoorAhead, this scans fresh every call and accepts doors in any state.
            foreach (DoorLock d in UnityEngine.Object.FindObjectsOfType<DoorLock>())
            {
                if (d == null) continue;
                float dist = Vector3.Distance(d.transform.position, pos);
                if (dist < bestD) { best = d; bestD = dist; }
            }
            return best;
        }

        // Which hierarchy really holds the door. The animator that controls the opening is usually
        // a parent object, and that is the node that moves away with the door, so it is used when
        // its renderers amount to a door rather than to the whole room. Otherwise the component's
        // own node is the door.
        private static Transform LeafRoot(DoorLock d)
        {
            var trigger = d.GetComponent<AnimatedObjectTrigger>();
            if (trigger != null && trigger.triggerAnimator != null)
            {
                Transform animatorNode = trigger.triggerAnimator.transform;
                bool onNode = d.transform == animatorNode || d.transform.IsChildOf(animatorNode);
                if (onNode)
                {
                    // Six renderers or fewer is taken as a door rather than a room.
                    if (animatorNode.GetComponentsInChildren<Renderer>(true).Length <= 6)
                        return animatorNode;
                }
                else if (!animatorNode.IsChildOf(d.transform.root) || animatorNode.GetComponentsInChildren<Renderer>(true).Length <= 6)
                    return animatorNode;
            }
            return d.transform;
        }

        private static bool IsFrame(Transform t)
        {
            string n = t.name.ToLowerInvariant();
            return n.Contains("frame") || n.Contains("wall") || n.Contains("trim");
        }

        // The visible body of the door, measured in world space and excluding the door frame and
        // the building's own meshes, which would otherwise pull the centre into the doorway.
        public static Vector3 LeafCenter(DoorLock d)
        {
            Transform root = LeafRoot(d);
            bool any = false;
            Bounds b = new Bounds(d.transform.position, Vector3.zero);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (IsFrame(r.transform)) continue;
                if (!r.enabled) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // With no enabled non-frame renderer, the centre falls back to 1.2 m above the door's
            // position.
            return any ? b.center : d.transform.position + Vector3.up * 1.2f;
        }

        // Everything that should happen at the breach, on any machine. Safe to call more than once.
        public static void BreakDoorLocal(Vector3 pos, Vector3 throwDir)
        {
            DoorLock d = Nearest(pos, 1.5f);
            // A door that is already broken makes this a no-op, which is what makes repeat calls
            // harmless.
            if (d == null || !broken.Add(d.GetInstanceID())) return;

            try
            {
                // Opening it properly lets the game open it the same way it would for an enemy.
                d.OpenDoorAsEnemy(true);
                // The twin is marked broken too, so it is never breached separately. The loop
                // below hides both leaves.
                if (d.twinDoor != null) broken.Add(d.twinDoor.GetInstanceID());

                foreach (DoorLock leaf in new[] { d, d.twinDoor })
                {
                    if (leaf == null) continue;

                    NavMeshObstacle ob = ObstacleField != null ? ObstacleField.GetValue(leaf) as NavMeshObstacle
                                                               : leaf.GetComponent<NavMeshObstacle>();
                    // The obstacle is turned off so the navmesh no longer treats the doorway as
                    // blocked.
                    if (ob != null) { ob.carving = false; ob.enabled = false; }

                    // Hide the leaf's meshes and solid colliders; the frame and the building's
                    // own fittings are left in place.
                    Transform root = LeafRoot(leaf);
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                        if (!IsFrame(r.transform)) r.enabled = false;
                    foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                        if (!IsFrame(c.transform) && !c.isTrigger) c.enabled = false;
                    foreach (InteractTrigger t in root.GetComponentsInChildren<InteractTrigger>(true))
                    {
                        t.interactable = false;
                        t.disabledHoverTip = "";
                        t.hoverTip = "";
                        Collider tc = t.GetComponent<Collider>();
                        if (tc != null) tc.enabled = false;
                    }
                    foreach (InteractTrigger t in leaf.GetComponents<InteractTrigger>())
                    {
                        t.interactable = false;
                        Collider tc = t.GetComponent<Collider>();
                        if (tc != null) tc.enabled = false;
                    }
                    if (leaf.doorTrigger != null) leaf.doorTrigger.interactable = false;
                    if (leaf.doorTriggerB != null) leaf.doorTriggerB.interactable = false;
                }

                // Shake the camera for a local player close to the breach.
                PlayerControllerB local = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                // The camera shakes only for a local player within 14 m of the breach.
                if (local != null && Vector3.Distance(local.transform.position, pos) < 14f)
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            }
            catch (Exception e)
            {
                // The door stays in the broken set even after a failure, so it is not tried again.
                Plugin.Log.LogWarning("Breaking the door failed: " + e.Message);
            }
        }

        public static void ServerBreakAndThrow(DoorLock d, Vector3 throwDir)
        {
            if (d == null || IsBroken(d)) return;
            Vector3 doorPos = d.transform.position;
            // The centre must be measured before BreakDoorLocal disables the leaf's renderers.
            // Otherwise it would fall back to the default point.
            Vector3 center = LeafCenter(d);

            throwDir.y = 0f;
            if (throwDir.sqrMagnitude < 0.001f) throwDir = d.transform.forward;
            throwDir.Normalize();

            BreakDoorLocal(doorPos, throwDir);
            ChipNet.ToAll(0, ChipNet.BreakDoor, 0, 0, doorPos, throwDir);

            // Without a door prefab, the door still breaks, but no scrap appears.
            if (ChipAssets.DoorPrefab == null) return;
            try
            {
                Vector3 landing = LandingSpot(center, throwDir, 3.4f);
                // A reversed min/max in the config is tolerated. Random.Range excludes its int
                // upper bound, so 20..60 yields 20 to 60 inclusive.
                int lo = Mathf.Min(Plugin.DoorValueMin.Value, Plugin.DoorValueMax.Value);
                int hi = Mathf.Max(Plugin.DoorValueMin.Value, Plugin.DoorValueMax.Value);
                int value = UnityEngine.Random.Range(lo, hi + 1);

                Transform parent = RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
                GameObject go = UnityEngine.Object.Instantiate(ChipAssets.DoorPrefab, center,
                    Quaternion.LookRotation(throwDir, Vector3.up), parent);
                go.SetActive(true);
                DoorProp prop = go.GetComponent<DoorProp>();
                prop.isInFactory = true;
                prop.SetScrapValue(value);
                // Value and flight are set on the host's copy before Spawn.
                prop.BeginFlight(center, landing, throwDir);

                NetworkObject no = go.GetComponent<NetworkObject>();
                no.Spawn();
                // This is sent after Spawn so NetworkObjectId is valid. Clients apply it directly,
                // or on Start via the pending table.
                ChipNet.ToAll(no.NetworkObjectId, ChipNet.DoorScrap, value, 0, center, landing);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not spawn the Door scrap: " + e);
            }
        }

        // Where to land: a little in front of the spot the door shoved it to, but stopped short of
        // any wall in between, otherwise it would bounce straight back towards the player.
        private static Vector3 LandingSpot(Vector3 from, Vector3 dir, float dist)
        {
            // The ray starts 0.2 m up so it does not graze the floor.
            Vector3 origin = from + Vector3.up * 0.2f;
            if (Physics.Raycast(origin, dir, out RaycastHit h, dist + 0.5f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.6f, h.distance - 0.6f);

            Vector3 probe = origin + dir * dist;
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit g, 8f,
                    268437760, QueryTriggerInteraction.Ignore))
                return g.point + Vector3.up * (ChipAssets.DoorItem != null ? ChipAssets.DoorItem.verticalOffset : 0.04f);

            // If no ground is found within 8 m below, the prop lands 1.1 m below the start height.
            return new Vector3(probe.x, from.y - 1.1f, probe.z);
        }
    }
}
