/*
 * Gives the mod one place to find the ship's objects, answer whether a prank can run right now,
 * and carry the prank out. Objects are found by scanning the scene on every call, and round state
 * is read from StartOfRound.Instance and RoundManager.Instance. The class keeps no state of its
 * own apart from two reflection handles. The Can… and Any… predicates are meant to be checked
 * before the matching action, and AimRadarAt must come before PressTeleporter. BuyRandomItem and
 * ToggleFacilityDoors also show a tip here through ShowTipLocal and pass the same tip kind and
 * argument to ChipNet.ToAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace ChipDouglas
{
    /// <summary>
    /// Static helpers only; every lookup hits the live scene, so a result can change between two
    /// calls in the same frame.
    /// </summary>
    internal static class Ship
    {
        // Ship messages
        public const int TipBought = 1;
        /// <summary>
        /// These are the kind values that ShowTipLocal switches on and that are handed to
        /// ChipNet.ToAll alongside the tip.
        /// </summary>
        public const int TipDoors = 2;
        public const int TipNoCredits = 3;
        public const int TipCable = 4;
        public const int TipLockout = 6;
        public const int TipGift = 7;
        public const int TipFriendHalf = 8;
        public const int TipFriend = 9;
        public const int TipPower = 10;

        /// <summary>
        /// Each accessor rescans the scene and returns the first active match, or null when there
        /// is none; nothing is cached.
        /// </summary>
        public static Terminal Terminal() => UnityEngine.Object.FindObjectOfType<Terminal>();
        public static StartMatchLever Lever() => UnityEngine.Object.FindObjectOfType<StartMatchLever>();
        public static HangarShipDoor Door() => UnityEngine.Object.FindObjectOfType<HangarShipDoor>();

        // The outside loading-dock teleporter, never the inside-to-inside one.
        public static ShipTeleporter Teleporter()
        {
            // Inactive or disabled teleporters are skipped, so without an active outside one this
            // returns null and both CanTeleport and PrankObject case 2 report false.
            foreach (ShipTeleporter t in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
                if (t != null && !t.isInverseTeleporter && t.isActiveAndEnabled) return t;
            return null;
        }

        // ------------------------------------------------------------------ places

        public static bool InShip(Vector3 p)
        {
            // False when there is no round instance or room collider; the test is against the
            // collider's axis-aligned bounds box.
            StartOfRound r = StartOfRound.Instance;
            return r != null && r.shipInnerRoomBounds != null && r.shipInnerRoomBounds.bounds.Contains(p);
        }

        /// <summary>
        /// Inside the wider ship bounds counts at once; otherwise it is straight-line distance to
        /// ShipCenter. With the 18 that AnyoneAtShip passes, a player 17 m from the room center
        /// counts as at the ship.
        /// </summary>
        public static bool NearShip(Vector3 p, float r)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null) return false;
            if (s.shipBounds != null && s.shipBounds.bounds.Contains(p)) return true;
            return Vector3.Distance(p, ShipCenter()) < r;
        }

        /// <summary>
        /// Fallback order: inner room bounds center, then the elevator transform, then the world
        /// origin, so NearShip and the look targets still get a point when parts are missing.
        /// </summary>
        public static Vector3 ShipCenter()
        {
            StartOfRound r = StartOfRound.Instance;
            if (r == null) return Vector3.zero;
            if (r.shipInnerRoomBounds != null) return r.shipInnerRoomBounds.bounds.center;
            if (r.elevatorTransform != null) return r.elevatorTransform.position;
            return Vector3.zero;
        }

        /// <summary>
        /// Random.Range with ints excludes the maximum, so the index is always valid. The pick is
        /// snapped to the navmesh within 3 units; a null pick or an empty list falls back to the
        /// ship center with a 4-unit search.
        /// </summary>
        public static Vector3 InsidePoint()
        {
            StartOfRound r = StartOfRound.Instance;
            if (r != null && r.insideShipPositions != null && r.insideShipPositions.Length > 0)
            {
                Transform pick = r.insideShipPositions[UnityEngine.Random.Range(0, r.insideShipPositions.Length)];
                if (pick != null) return RoundManager.Instance.GetNavMeshPosition(pick.position, RoundManager.Instance.navHit, 3f);
            }
            return RoundManager.Instance.GetNavMeshPosition(ShipCenter(), RoundManager.Instance.navHit, 4f);
        }

        /// <summary>
        /// Prefers the door's outside point, then the ship's door node, then ShipCenter.
        /// </summary>
        public static Vector3 DoorOutside()
        {
            HangarShipDoor d = Door();
            if (d != null && d.outsideDoorPoint != null) return d.outsideDoorPoint.position;
            StartOfRound r = StartOfRound.Instance;
            return r != null && r.shipDoorNode != null ? r.shipDoorNode.position : ShipCenter();
        }

        /// <summary>
        /// Uses the switch found by LightSwitchTrigger when there is one, else the lights object
        /// itself, else ShipCenter.
        /// </summary>
        public static Vector3 LightSwitch()
        {
            InteractTrigger t = LightSwitchTrigger();
            if (t != null) return t.transform.position;
            StartOfRound r = StartOfRound.Instance;
            return r != null && r.shipRoomLights != null ? r.shipRoomLights.transform.position : ShipCenter();
        }

        /// <summary>
        /// Identifies the light switch by wiring rather than by name: the first in-ship
        /// InteractTrigger whose inspector-set onInteract listeners target a ShipLights. Listeners
        /// added at runtime are not persistent and are not seen here.
        /// </summary>
        public static InteractTrigger LightSwitchTrigger()
        {
            foreach (InteractTrigger t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
            {
                if (t == null || t.onInteract == null || !InShip(t.transform.position)) continue;
                // Counts down from the last persistent listener to index 0; a trigger with no
                // listeners runs no iterations.
                for (int i = t.onInteract.GetPersistentEventCount(); i-- > 0; )
                    if (t.onInteract.GetPersistentTarget(i) is ShipLights) return t;
            }
            return null;
        }

        // ------------------------------------------------------------------ the host's own terminal, locally

        // Prank index -> the trigger to flick and the spot to point the camera at.
        public static bool PrankObject(int prank, out Vector3 look, out InteractTrigger trigger)
        {
            // Defaults returned when the target object is missing, so look is still a usable point
            // on a false result.
            look = ShipCenter();
            trigger = null;
            switch (prank)
            {
                // Buy and Doors both use the terminal, so both aim at it and use its
                // InteractTrigger.
                case 0: // Buy
                case 3: // Doors
                {
                    Terminal t = Terminal();
                    if (t == null) return false;
                    trigger = t.GetComponent<InteractTrigger>();
                    look = t.transform.position;
                    return true;
                }
                // Always true, even when no switch trigger was found; trigger may then be null
                // while look falls back through LightSwitch.
                case 1: // Lights
                    trigger = LightSwitchTrigger();
                    look = LightSwitch();
                    return true;
                case 2: // Teleport
                {
                    ShipTeleporter tp = Teleporter();
                    if (tp == null || tp.buttonTrigger == null) return false;
                    trigger = tp.buttonTrigger;
                    look = tp.buttonTrigger.transform.position;
                    return true;
                }
                // Any index other than 0 to 3, including negative ones, lands on the lever.
                default: // Pull back
                {
                    StartMatchLever l = Lever();
                    if (l == null) return false;
                    trigger = l.triggerScript;
                    look = l.transform.position;
                    return true;
                }
            }
        }

        /// <summary>
        /// Counts only living, player-controlled players, found by the room flag or by position
        /// inside the inner room bounds.
        /// </summary>
        public static bool AnyoneOnShip()
        {
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (p.isInHangarShipRoom || InShip(p.transform.position)) return true;
            }
            return false;
        }

        /// <summary>
        /// Looser than AnyoneOnShip: players inside the facility are skipped, and anyone within 18
        /// units of the ship center counts.
        /// </summary>
        public static bool AnyoneAtShip()
        {
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory) continue;
                if (p.isInHangarShipRoom || NearShip(p.transform.position, 18f)) return true;
            }
            return false;
        }

        /// <summary>
        /// True only while landed, not leaving, not in the orbit phase and not departed
        /// automatically; false with no round instance.
        /// </summary>
        public static bool RoundActive()
        {
            StartOfRound r = StartOfRound.Instance;
            return r != null && r.shipHasLanded && !r.shipIsLeaving && !r.inShipPhase && !r.shipLeftAutomatically;
        }

        /// <summary>
        /// Returns the store index it bought, or -1 when nothing was bought.
        /// </summary>
        public static int BuyRandomItem()
        {
            Terminal t = Terminal();
            if (t == null || t.buyableItemsList == null) return -1;
            List<int> affordable = new List<int>();
            for (int i = 0; i < t.buyableItemsList.Length; i++)
                if (t.buyableItemsList[i] != null)
                {
                    // Filters by the sale-adjusted price, so a 60-credit item at 80% (48) is
                    // affordable with 50 credits. Zero-price items are never picked.
                    int price = Price(t, i);
                    if (price > 0 && price <= t.groupCredits) affordable.Add(i);
                }
            // The dropship cap of 12 blocks a purchase even when credits suffice; both failures
            // show the no-credits tip.
            if (affordable.Count == 0 || t.numberOfItemsInDropship >= 12)
            {
                ShowTipLocal(TipNoCredits, -1, 0f);
                ChipNet.ToAll(0, ChipNet.Tip, TipNoCredits, -1, Vector3.zero, Vector3.zero);
                return -1;
            }
            int k = affordable[UnityEngine.Random.Range(0, affordable.Count)];
            // Recomputed the same way as in the filter, so cost never exceeds groupCredits; in the
            // 48-of-50 example credits drop to 2.
            int cost = Price(t, k);
            t.orderedItemsFromTerminal.Add(k);
            // Credits and dropship count are changed on the host's Terminal and then pushed to
            // clients in one SyncGroupCreditsClientRpc, so the order of these steps matters.
            t.groupCredits = Mathf.Max(0, t.groupCredits - cost);
            t.numberOfItemsInDropship = Mathf.Min(12, t.numberOfItemsInDropship + 1);
            t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            ShowTipLocal(TipBought, k, cost);
            // The cost travels in the x component of the first vector.
            ChipNet.ToAll(0, ChipNet.Tip, TipBought, k, new Vector3(cost, 0, 0), Vector3.zero);
            return k;
        }

        /// <summary>
        /// A missing or too-short sales array counts as 100%. The result is truncated, so 25
        /// credits at 50% costs 12.
        /// </summary>
        static int Price(Terminal t, int i)
        {
            int pct = t.itemSalesPercentages != null && i < t.itemSalesPercentages.Length ? t.itemSalesPercentages[i] : 100;
            return (int)(t.buyableItemsList[i].creditsWorth * (pct / 100f));
        }

        /// <summary>
        /// Only checks that the store lists items; affordability is decided later in BuyRandomItem.
        /// </summary>
        public static bool CanBuy()
        {
            Terminal t = Terminal();
            return t != null && t.buyableItemsList != null && t.buyableItemsList.Length > 0;
        }

        // ------------------------------------------------------------------ lights

        public static void SetLights(bool on)
        {
            StartOfRound r = StartOfRound.Instance;
            // The ship's own lights object keeps the networked "which switch" state, so the
            // clients' ShipLights sync themselves.
            if (r != null && r.shipRoomLights != null) r.shipRoomLights.SetShipLightsServerRpc(on);
        }

        /// <summary>
        /// Reports on when no round or lights object exists, so callers treat missing lights as
        /// already on.
        /// </summary>
        public static bool LightsOn()
        {
            StartOfRound r = StartOfRound.Instance;
            return r == null || r.shipRoomLights == null || r.shipRoomLights.areLightsOn;
        }

        // ------------------------------------------------------------------ the ship teleporting someone

        public static PlayerControllerB TeleportVictim()
        {
            // Candidates are living, player-controlled players outside the ship by both the flag
            // and the bounds test; null when there are none.
            var pick = new List<PlayerControllerB>();
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInHangarShipRoom && !InShip(p.transform.position))
                    pick.Add(p);
            return pick.Count == 0 ? null : pick[UnityEngine.Random.Range(0, pick.Count)];
        }

        /// <summary>
        /// Needs the teleporter button to be interactable and someone to send back, so it picks a
        /// throwaway victim just to check.
        /// </summary>
        public static bool CanTeleport()
        {
            ShipTeleporter t = Teleporter();
            return t != null && t.buttonTrigger != null && t.buttonTrigger.interactable && TeleportVictim() != null;
        }

        // Vanilla TeleportPlayer() extracts its target with `cursorUser as PlayerControllerB`.
        // Point the radar at the victim first and the victim becomes a normal (if unexplained)
        // vanilla teleport target.
        public static bool AimRadarAt(PlayerControllerB p)
        {
            // A linear match on transform; false when the player is not among the radar targets,
            // in which case the teleporter should not be pressed.
            ManualCameraRenderer m = StartOfRound.Instance.mapScreen;
            if (m == null || p == null) return false;
            for (int i = 0; i < m.radarTargets.Count; i++)
            {
                if (m.radarTargets[i] != null && m.radarTargets[i].transform == p.transform)
                {
                    // Switches and syncs the radar, so the teleporter's cursorUser becomes this
                    // player.
                    m.SwitchRadarTargetAndSync(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the vanilla button press; the radar should already point at the victim.
        /// </summary>
        public static void PressTeleporter()
        {
            ShipTeleporter t = Teleporter();
            if (t != null) t.PressTeleportButtonServerRpc();
        }

        // ------------------------------------------------------------------ facility doors through the terminal

        public static List<TerminalAccessibleObject> BigDoors()
        {
            // Only doors flagged isBigDoor are collected.
            var found = new List<TerminalAccessibleObject>();
            foreach (TerminalAccessibleObject t in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                if (t != null && t.isBigDoor) found.Add(t);
            return found;
        }

        /// <summary>
        /// Resolved once when the class loads; null if the game has no field by that name.
        /// </summary>
        static readonly FieldInfo BigDoorOpenField = typeof(TerminalAccessibleObject).GetField("isDoorOpen",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Returns how many doors were toggled, 0 when there are none.
        /// </summary>
        public static int ToggleFacilityDoors()
        {
            // Each picked door is set to the opposite of its current state, so every one of
            // them visibly changes.
            List<TerminalAccessibleObject> doors = BigDoors();
            if (doors.Count == 0) return 0;
            // Range(1, 4) gives 1 to 3, capped by the door count.
            int n = Mathf.Min(doors.Count, UnityEngine.Random.Range(1, 4));
            for (int i = 0; i < n; i++)
            {
                // A partial Fisher–Yates shuffle: slot i gets a random door from the part not yet
                // used, so no door is picked twice. With 5 doors and n = 2, j is drawn from 0..4
                // and then from 1..4.
                int j = UnityEngine.Random.Range(i, doors.Count);
                TerminalAccessibleObject tmp = doors[i]; doors[i] = doors[j]; doors[j] = tmp;
                // If the field is missing or the read throws, the door is assumed open and is told
                // to close.
                bool open = true;
                try { if (BigDoorOpenField != null) open = (bool)BigDoorOpenField.GetValue(doors[i]); }
                catch (Exception) { }
                doors[i].SetDoorOpenServerRpc(!open);
            }
            ShowTipLocal(TipDoors, n, 0f);
            ChipNet.ToAll(0, ChipNet.Tip, TipDoors, n, Vector3.zero, Vector3.zero);
            return n;
        }

        // ------------------------------------------------------------------ pulling the lever

        public static bool CanPullLever()
        {
            // Requires the lever, a live round and at least one player on board.
            return Lever() != null && RoundActive() && AnyoneOnShip();
        }

        public static void PullLever()
        {
            StartMatchLever l = Lever();
            StartOfRound r = StartOfRound.Instance;
            // RoundActive is checked again because time may pass between CanPullLever and this
            // call.
            if (l == null || r == null || !RoundActive()) return;
            // Plays the lever effects first, then calls the round's EndGameServerRpc.
            l.PlayLeverPullEffectsServerRpc(false);
            r.EndGameServerRpc(0);
        }

        // ------------------------------------------------------------------ the monitors and the radar feed

        public static ManualCameraRenderer Monitors()
        {
            StartOfRound r = StartOfRound.Instance;
            return r != null ? r.mapScreen : null;
        }

        // A spot for the camera, plus the radar-room button when there is one. Failing that,
        // the screens themselves.
        public static Vector3 MonitorSpot(out InteractTrigger trigger)
        {
            // The map screen is fetched first but used only in the final fallback.
            trigger = null;
            ManualCameraRenderer m = Monitors();
            // Same wiring search as LightSwitchTrigger, looking for a listener that targets a
            // ManualCameraRenderer.
            foreach (InteractTrigger t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
            {
                if (t == null || t.onInteract == null || !InShip(t.transform.position)) continue;
                for (int i = t.onInteract.GetPersistentEventCount(); i-- > 0; )
                    if (t.onInteract.GetPersistentTarget(i) is ManualCameraRenderer)
                    {
                        trigger = t;
                        return t.transform.position;
                    }
            }
            // Without a button the camera aims at the screen mesh, or at ShipCenter when that is
            // missing too.
            return m != null && m.mesh != null ? m.mesh.transform.position : ShipCenter();
        }

        public static void FlipRadar()
        {
            ManualCameraRenderer m = Monitors();
            // Needs at least two targets. The random index can equal the current one, so the feed
            // may not visibly change.
            if (m == null || m.radarTargets == null || m.radarTargets.Count < 2) return;
            m.SwitchRadarTargetAndSync(UnityEngine.Random.Range(0, m.radarTargets.Count));
        }

        /// <summary>
        /// Resolved once when the class loads; null if the field is absent.
        /// </summary>
        static readonly FieldInfo ScreenOnField = typeof(ManualCameraRenderer).GetField("isScreenOn",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// A missing field gives false, while a read that throws gives true whenever monitors
        /// exist.
        /// </summary>
        public static bool MonitorsOn()
        {
            ManualCameraRenderer m = Monitors();
            try { return m != null && ScreenOnField != null && (bool)ScreenOnField.GetValue(m); }
            catch (Exception) { return m != null; }
        }

        /// <summary>
        /// Failures are logged as warnings and never thrown to the caller.
        /// </summary>
        public static void MonitorsOff()
        {
            ManualCameraRenderer m = Monitors();
            if (m == null) return;
            try
            {
                // Local switch first so the radar feeds stop even if the ServerRpc is rejected,
                // then the networked level so vanilla keeps matching.
                m.SwitchScreenOn(false);
                m.SwitchScreenOnServerRpc(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Monitors: " + e.Message); }
        }

        // ------------------------------------------------------------------ the TV

        public static TVScript TV()
        {
            // Returns the first active TV inside the ship bounds, ignoring any placed elsewhere.
            foreach (TVScript t in UnityEngine.Object.FindObjectsOfType<TVScript>())
                if (t != null && t.isActiveAndEnabled && InShip(t.transform.position)) return t;
            return null;
        }

        /// <summary>
        /// The tvOn check keeps a TV that is already on from getting another call.
        /// </summary>
        public static void TVOn(TVScript t)
        {
            if (t == null || t.tvOn) return;
            try { t.TurnOnTVServerRpc(); }
            catch (Exception e) { Plugin.Log.LogWarning("TV: " + e.Message); }
        }

        // ------------------------------------------------------------------ the signal translator

        // Any translator counts, ship or scrap - having one is what makes the joke land.
        public static bool HasTranslator()
        {
            // A scene-wide search, so one held as scrap counts as well.
            return UnityEngine.Object.FindObjectOfType<SignalTranslator>() != null;
        }

        // Real multiplayer text, sent through the vanilla signal translator RPC.
        public static void SendTranslator(string msg)
        {
            // Null or empty text is dropped before any RPC.
            if (string.IsNullOrEmpty(msg) || HUDManager.Instance == null) return;
            msg = msg.Trim().ToUpperInvariant();
            // Trimmed, upper-cased and cut to 12 characters: " hello there chip " becomes "HELLO
            // THERE ".
            if (msg.Length > 12) msg = msg.Substring(0, 12);
            try { HUDManager.Instance.UseSignalTranslatorServerRpc(msg); }
            catch (Exception e) { Plugin.Log.LogWarning("Translator: " + e.Message); }
        }

        // ------------------------------------------------------------------ hydraulics / breaker

        // Where Chip walks off to before slamming the door: the button at the airlock wall, or
        // the door itself if it has none.
        public static Vector3 DoorButton()
        {
            // Fallbacks run from the door's trigger, to the hydraulics display, to DoorOutside.
            HangarShipDoor d = Door();
            if (d != null && d.triggerScript != null) return d.triggerScript.transform.position;
            if (d != null && d.hydraulicsDisplay != null) return d.hydraulicsDisplay.transform.position;
            return DoorOutside();
        }

        // Somebody outside, the round live, and the doors actually open for Chip to close.
        public static bool CanLockOut()
        {
            // The doors must be open, their buttons enabled and not overheated, with the round
            // live.
            StartOfRound r = StartOfRound.Instance;
            HangarShipDoor d = Door();
            if (r == null || d == null || r.hangarDoorsClosed || !d.buttonsEnabled || d.overheated || !RoundActive()) return false;
            foreach (PlayerControllerB p in r.allPlayerScripts)
            {
                // A player inside the facility does not count as outside for this prank.
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInsideFactory
                    && !p.isInHangarShipRoom && !InShip(p.transform.position)) return true;
            }
            return false;
        }

        // Slams the door locally: plays the door animation and marks the ship doors closed.
        public static void CloseDoorLocal()
        {
            // Nothing here goes over the network; only this machine's door animation and closed
            // flag change.
            HangarShipDoor d = Door();
            StartOfRound r = StartOfRound.Instance;
            if (d == null || r == null) return;
            d.PlayDoorAnimation(true);
            r.SetShipDoorsClosed(true);
        }

        /// <summary>
        /// The first breaker box in the scene, or null.
        /// </summary>
        public static BreakerBox Breaker()
        {
            return UnityEngine.Object.FindObjectOfType<BreakerBox>();
        }

        /// <summary>
        /// False when power is already off, permanently cut, or no switch has boolValue set.
        /// </summary>
        public static bool CanCutPower()
        {
            BreakerBox b = Breaker();
            RoundManager r = RoundManager.Instance;
            if (b == null || r == null || r.powerOffPermanently || !b.isPowerOn || b.breakerSwitches == null) return false;
            foreach (Animator a in b.breakerSwitches)
            {
                AnimatedObjectTrigger t = a != null ? a.GetComponent<AnimatedObjectTrigger>() : null;
                if (t != null && t.boolValue) return true;
            }
            return false;
        }

        /// <summary>
        /// Triggers one switch at random among those whose boolValue is true. It returns false when
        /// there are none or the trigger call throws.
        /// </summary>
        public static bool FlipBreakerSwitch()
        {
            BreakerBox b = Breaker();
            if (b == null || b.breakerSwitches == null) return false;
            var up = new List<AnimatedObjectTrigger>();
            foreach (Animator a in b.breakerSwitches)
            {
                AnimatedObjectTrigger t = a != null ? a.GetComponent<AnimatedObjectTrigger>() : null;
                if (t != null && t.boolValue) up.Add(t);
            }
            if (up.Count == 0) return false;
            try { up[UnityEngine.Random.Range(0, up.Count)].TriggerAnimationNonPlayer(); }
            catch (Exception e) { Plugin.Log.LogWarning("Breaker: " + e.Message); return false; }
            return true;
        }

        // ------------------------------------------------------------------ someone's walkie

        public static bool AnyWalkieOn()
        {
            // Needs a walkie that is in use and held by a living player.
            foreach (WalkieTalkie w in WalkieTalkie.allWalkieTalkies)
                if (w != null && w.isBeingUsed && w.playerHeldBy != null && !w.playerHeldBy.isPlayerDead) return true;
            return false;
        }

        // Plays one of Chip's clips through every walkie that's on.
        public static void WalkieLocal(int index)
        {
            // A static class cannot host a coroutine, so it runs on the plugin's runner; without a
            // clip or runner nothing plays.
            AudioClip clip = ChipSounds.Get(ChipSounds.Walkie, index);
            if (clip == null || Plugin.RunnerInstance == null) return;
            Plugin.RunnerInstance.StartCoroutine(WalkieRoutine(clip));
        }

        /// <summary>
        /// Sequence: start-transmission sound, 0.3 s pause, the clip, a wait for its length plus
        /// 0.1 s, then the stop sound.
        /// </summary>
        static IEnumerator WalkieRoutine(AudioClip clip)
        {
            // Snapshots the walkies that are in use and have an output source; the later steps
            // reuse this list.
            var on = new List<WalkieTalkie>();
            foreach (WalkieTalkie w in WalkieTalkie.allWalkieTalkies)
                if (w != null && w.isBeingUsed && w.target != null) on.Add(w);
            if (on.Count == 0) yield break;
            foreach (WalkieTalkie w in on)
                if (w.startTransmissionSFX != null && w.startTransmissionSFX.Length > 0)
                    w.target.PlayOneShot(w.startTransmissionSFX[UnityEngine.Random.Range(0, w.startTransmissionSFX.Length)]);
            yield return new WaitForSeconds(0.3f);
            // VoiceVolume sets this side's playback volume.
            float v = Mathf.Clamp01(Plugin.VoiceVolume.Value);
            // Each walkie is rechecked, since one may be destroyed or switched off during the
            // pause.
            foreach (WalkieTalkie w in on)
                if (w != null && w.isBeingUsed) w.target.PlayOneShot(clip, v);
            // Waits for the clip's full length plus a short gap before the stop sound.
            yield return new WaitForSeconds(clip.length + 0.1f);
            foreach (WalkieTalkie w in on)
                if (w != null && w.isBeingUsed && w.stopTransmissionSFX != null && w.stopTransmissionSFX.Length > 0)
                    w.target.PlayOneShot(w.stopTransmissionSFX[UnityEngine.Random.Range(0, w.stopTransmissionSFX.Length)]);
        }

        // ------------------------------------------------------------------ the door losing power

        // The door's own doorPower - not the breaker box.
        public static void DrainDoorLocal(float amount)
        {
            // Power drops only while the hangar doors are closed and is clamped to 0..1, so 0.1
            // minus 0.25 becomes 0.
            HangarShipDoor d = Door();
            if (d != null && StartOfRound.Instance.hangarDoorsClosed)
            {
                d.doorPower = Mathf.Clamp01(d.doorPower - amount);
            }
            // The shake runs whether or not power changed, for a local player standing in the
            // ship.
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && local.isInHangarShipRoom) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }

        // ------------------------------------------------------------------ screens

        public static void ShowTipLocal(int kind, int arg, float extra)
        {
            // Turning hints off in config suppresses every tip, and any exception inside is
            // swallowed.
            if (!Plugin.ShowHints.Value) return;
            try
            {
                switch (kind)
                {
                    case TipBought:
                    {
                        Terminal t = Terminal();
                        // Falls back to "something" when there is no terminal or the index is
                        // outside the store list.
                        string nm = t != null && arg >= 0 && arg < t.buyableItemsList.Length ? t.buyableItemsList[arg].itemName : "something";
                        // extra carries the cost and is truncated to an int for display.
                        HUDManager.Instance.DisplayTip("Chip Douglas", "Chip just ordered a " + nm + " with your credits! (-$" + (int)extra + ")", true);
                        break;
                    }
                    case TipDoors:
                        HUDManager.Instance.DisplayTip("Chip Douglas", "Chip is playing with the facility doors from the terminal.", true);
                        break;
                    case TipNoCredits:
                        HUDManager.Instance.DisplayTip("Chip Douglas", "Chip tried to go shopping, but you're broke.", false);
                        break;
                    case TipCable:
                        HUDManager.Instance.DisplayTip("Chip Douglas", "Chip hooked you up with free cable. Your monitors are off.", true);
                        break;
                    case TipLockout:
                        HUDManager.Instance.DisplayTip("Chip Douglas", "Chip shut the ship door on you!", true);
                        break;
                    case TipGift:
                        HUDManager.Instance.DisplayTip("Chip Douglas", "Chip left you a present on the ship.", false);
                        break;
                    case TipFriendHalf:
                    // Both friend tips go only to the player whose playerClientId equals arg;
                    // everyone else sees nothing.
                    case TipFriend:
                    {
                        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                        if (local != null && (int)local.playerClientId == arg)
                        {
                            if (kind == TipFriendHalf)
                                HUDManager.Instance.DisplayTip("Chip Douglas", "Chip thinks you two are really hitting it off. Stick around...", false);
                            else
                                HUDManager.Instance.DisplayTip("Chip Douglas", "You're Chip's best friend now. He won't hurt you this round, and he left you a present.", false);
                        }
                        break;
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
