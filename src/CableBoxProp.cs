using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace ChipDouglas
{
    /// <summary>
    /// The Cable Box loot item. The server spawns it and sends its value, flags and fall path to every
    /// client, which place it as soon as the object exists.
    /// </summary>
    public class CableBoxProp : PhysicsProp
    {
        /// <summary>Item flags.</summary>
        public const int OnShip = 1;
        /// <summary>
        /// These are bit flags and may be combined: 3 means both OnShip and InFactory.
        /// </summary>
        public const int InFactory = 2;

        // The placement, applied once the object has started or spawned.
        private bool hasPlacement;
        /// <summary>
        /// Makes sure the elevator registration runs once per box, even when the placement is
        /// applied twice.
        /// </summary>
        private bool elevatorDone;
        private bool started;
        private int placedValue;
        private int placedFlags;
        private Vector3 placedFrom;
        private Vector3 placedTo;

        // A client can receive the spawn and the placement in either order.
        private struct Pending
        {
            public int value;
            public int flags;
            public Vector3 from;
            public Vector3 to;
        }
        /// <summary>
        /// Keyed by NetworkObjectId; an entry is removed only when Start consumes it.
        /// </summary>
        private static readonly Dictionary<ulong, Pending> pending = new Dictionary<ulong, Pending>();

        public override void Start()
        {
            base.Start();
            started = true;
            // The id is only meaningful once spawned, so held placements are looked up only then.
            if (IsSpawned && pending.TryGetValue(NetworkObjectId, out Pending held))
            {
                pending.Remove(NetworkObjectId);
                Place(held.value, held.flags, held.from, held.to);
            }
            else if (hasPlacement)
            {
                // Re-applied after base.Start so the placement is the last thing written to the
                // box.
                ApplyPlacement();
            }
        }

        /// <summary>Server only: spawn one, place it and send the placement to everyone.</summary>
        internal static void ServerSpawn(Vector3 from, Vector3 to, int value, int flags)
        {
            if (ChipAssets.CableBoxPrefab == null)
            {
                return;
            }
            try
            {
                // Ship boxes get no parent here; ApplyPlacement parents them to the elevator.
                Transform parent = (flags & OnShip) == 0 && RoundManager.Instance != null
                    ? RoundManager.Instance.spawnedScrapContainer : null;
                GameObject obj = Object.Instantiate(ChipAssets.CableBoxPrefab, from,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), parent);
                obj.SetActive(true);
                CableBoxProp prop = obj.GetComponent<CableBoxProp>();
                NetworkObject no = obj.GetComponent<NetworkObject>();
                // Spawn comes before Place and the send because NetworkObjectId is assigned on
                // spawn.
                no.Spawn();
                prop.Place(value, flags, from, to);
                ChipNet.ToAll(no.NetworkObjectId, ChipNet.GiftScrap, value, flags, from, to);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Could not spawn the Cable Box: " + e);
            }
        }

        /// <summary>Client: position one we already have, or remember it for the spawn.</summary>
        internal static void ApplyFromServer(ulong id, int value, int flags, Vector3 from, Vector3 to)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.SpawnManager != null
                && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no)
                && no != null)
            {
                CableBoxProp live = no.GetComponent<CableBoxProp>();
                if (live != null)
                {
                    live.Place(value, flags, from, to);
                    return;
                }
            }
            // A later message for the same id replaces the held one.
            pending[id] = new Pending { value = value, flags = flags, from = from, to = to };
        }

        private void Place(int value, int flags, Vector3 from, Vector3 to)
        {
            hasPlacement = true;
            placedValue = value;
            placedFlags = flags;
            placedFrom = from;
            placedTo = to;
            // Before Start, on an unspawned box, only the values are stored and Start applies
            // them.
            if (started || IsSpawned)
            {
                ApplyPlacement();
            }
        }

        /// <summary>
        /// Sets the scrap value and flags, parents the box to the ship or the scrap container, and starts
        /// its fall from one point to the other.
        /// </summary>
        private void ApplyPlacement()
        {
            int value = placedValue;
            int flags = placedFlags;
            Vector3 from = placedFrom;
            Vector3 to = placedTo;

            base.SetScrapValue(value);
            bool onShip = (flags & OnShip) != 0;
            isInFactory = (flags & InFactory) != 0;

            StartOfRound sor = StartOfRound.Instance;
            if (onShip && sor != null && sor.elevatorTransform != null)
            {
                // Passing true keeps the world position when reparenting.
                transform.SetParent(sor.elevatorTransform, true);
                if (!elevatorDone)
                {
                    elevatorDone = true;
                    EnemyAI.SetItemInElevatorNonPlayer(true, true, this);
                }
            }
            else if (!onShip && RoundManager.Instance != null
                && RoundManager.Instance.spawnedScrapContainer != null && transform.parent == null)
            {
                transform.SetParent(RoundManager.Instance.spawnedScrapContainer, true);
            }
            transform.position = from;
            Transform parent = transform.parent;
            // With a parent, the fall points are stored in its local space. For example, an
            // unrotated, unscaled parent at (10,0,0) turns a world point (12,1,0) into (2,1,0).
            startFallingPosition = parent != null ? parent.InverseTransformPoint(from) : from;
            targetFloorPosition = parent != null ? parent.InverseTransformPoint(to) : to;
            // Resetting these restarts the fall from the start point, even if it had already
            // landed.
            fallTime = 0f;
            hasHitGround = false;
            reachedFloorTarget = false;
            floorYRot = -1;
        }
    }
}
