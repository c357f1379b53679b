/*
 * Hooks startup and level-loading points of the game so the mod's assets are ready when they are
 * needed. It registers the network prefabs once, adds the door and cable box items to the item
 * list, hands level registration and message registration to other code, sets up the bestiary
 * entry, and clears per-round door state. Each hook catches its own exceptions and logs them, so a
 * failure does not stop the game's original method.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChipDouglas
{
    [HarmonyPatch]
    internal static class Patches
    {
        // ---- prefab and assets -------------------------------------------------------------

        private static bool prefabsRegistered;

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        static void GameNetworkManagerStart(GameNetworkManager __instance)
        {
            try
            {
                // Assets are built before anything is registered; if building fails, nothing is
                // added.
                if (!ChipAssets.EnsureBuilt()) return;
                Unity.Netcode.NetworkManager nm = __instance.GetComponent<Unity.Netcode.NetworkManager>()
                                               ?? Unity.Netcode.NetworkManager.Singleton;
                if (nm == null) { Plugin.Log.LogError("No NetworkManager found; Chip cannot be registered."); return; }
                // The flag stops the prefabs from being added a second time when this Start runs
                // again.
                if (prefabsRegistered) return;
                nm.AddNetworkPrefab(ChipAssets.Prefab);
                nm.AddNetworkPrefab(ChipAssets.DoorPrefab);
                if (ChipAssets.CableBoxPrefab != null) nm.AddNetworkPrefab(ChipAssets.CableBoxPrefab);
                prefabsRegistered = true;
                Plugin.Log.LogInfo("Network prefabs registered.");
            }
            catch (Exception e) { Plugin.Log.LogError("Could not register the network prefabs: " + e); }
        }

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        static void StartOfRoundAwake(StartOfRound __instance)
        {
            // Awake and Start both register, because RegisterItem checks for the item first and so
            // adds it only once.
            try { Doors.ResetRound(); RegisterItem(__instance); Plugin.RegisterLevels(__instance, true); ChipNet.Register(); }
            catch (Exception e) { Plugin.Log.LogError("Registration failed: " + e); }
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        static void StartOfRoundStart(StartOfRound __instance)
        {
            try { RegisterItem(__instance); Plugin.RegisterLevels(__instance, true); ChipNet.Register(); }
            catch (Exception e) { Plugin.Log.LogError("Registration failed: " + e); }
        }

        [HarmonyPatch(typeof(Terminal), "Start")]
        [HarmonyPostfix]
        static void TerminalStart(Terminal __instance)
        {
            Bestiary.Register(__instance);
        }

        // Reset the doors and refresh the level registration before a level loads.
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPrefix]
        static void BeforeLoadNewLevel()
        {
            // Running as a prefix clears the broken-door set and the door cache before the new
            // level's doors exist.
            try { Doors.ResetRound(); Plugin.RegisterLevels(StartOfRound.Instance, false); }
            catch (Exception e) { Plugin.Log.LogError("Spawn weight refresh failed: " + e); }
        }

        private static void RegisterItem(StartOfRound sor)
        {
            if (sor == null || sor.allItemsList == null || ChipAssets.DoorItem == null) return;
            // The vanilla details are adopted only on the call that actually adds the item to this
            // list.
            if (!sor.allItemsList.itemsList.Contains(ChipAssets.DoorItem))
            {
                sor.allItemsList.itemsList.Add(ChipAssets.DoorItem);
                ChipAssets.AdoptVanillaItemDetails(sor);
            }
            // The cable box is optional, so it is registered only when its item was built.
            if (ChipAssets.CableBoxItem != null && !sor.allItemsList.itemsList.Contains(ChipAssets.CableBoxItem))
            {
                sor.allItemsList.itemsList.Add(ChipAssets.CableBoxItem);
                ChipAssets.AdoptVanillaCableBoxDetails(sor);
            }
        }
    }
}
