/*
 * Spawns Chip through RoundManager as the game does, with config that gives weight to only one
 * prank. The frame loop is then stepped through Engine.Frame until his ship visit reaches a given
 * step, and the test checks what the prank did to the ship, players, terminal and HUD. Wander and
 * Visit are behaviour state indices, while the V constants are values of his private visitStep
 * field, read by reflection together with prank. Visits start either with F6 or through his own
 * wander rolls; the roll test sets their chance, interval and cooldown in Plugin's config values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ChipDouglas.Example;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace ChipDouglas.Tests
{
    // J14 ship visits, J15 the pranks, J19 the hints: Chip spawned as the game spawns him, sent
    // to the ship with F6 or by his own rolls, run in the frame loop.
    public class ShipTests
    {
        /// <summary>
        /// Spawn writes one Weight line per name, giving 10 to the named prank and 0 to all others,
        /// so only that prank can be rolled; a null prank leaves every weight at 0.
        /// </summary>
        static readonly string[] Pranks = { "BuyItem", "Lights", "Teleporter", "FacilityDoors", "Lever", "FreeCable", "TV", "SignalTranslator", "Lockout", "Gift" };
        /// <summary>
        /// Steps 0 and 1 have no constant; the arrival test expects them as the first two steps of
        /// a visit.
        /// </summary>
        const int Wander = 3, Visit = 4, VRush = 2, VBang = 3, VDoPrank = 5, VWave = 6, VLeave = 7;

        // A landed moon with only the given prank weighted, Chip spawned in the facility.
        static ChipAI Spawn(out HostWorld w, string prank = null, bool hints = true)
        {
            // The bool concatenates as True or False.
            w = TestHost.World("[Debug]\nEnableDebugKeys = true\n[Interface]\nShowHints = " + hints + "\n[Ship Visits]\n"
                + string.Concat(Pranks.Select(p => "Weight" + p + " = " + (p == prank ? 10 : 0) + "\n")));
            RoundManager.Instance.SpawnEnemyGameObject(new Vector3(70f, HostWorld.FacilityY, -12f), 0f, -1, ChipAssets.Type);
            // One frame lets the spawn finish; the newest entry in ChipAI.All is the one just
            // spawned.
            Engine.Frame();
            return ChipAI.All.Last();
        }

        /// <summary>
        /// The field is read by name and cast to int.
        /// </summary>
        static int Field(ChipAI c, string f) => (int)typeof(ChipAI).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
        static int Step(ChipAI c) => Field(c, "visitStep");
        static bool Until(Func<bool> done, float seconds = 90f)
        {
            // Steps 60 frames per simulated second; the final done() call counts a condition that
            // became true on the last frame.
            for (float t = 0f; t < seconds && !done(); t += 1f / 60f) Engine.Frame();
            return done();
        }
        /// <summary>
        /// Fails the test unless he is in Visit at that step within 90 simulated seconds.
        /// </summary>
        static void To(ChipAI c, int step) => Assert.True(Until(() => c.currentBehaviourStateIndex == Visit && Step(c) == step));
        /// <summary>
        /// When he reaches the wave step, the prank has already run.
        /// </summary>
        static void ToWave(ChipAI c) { HostWorld.Press(Key.F6); To(c, VWave); }
        // Back inside at the main entrance, with or without its door's sound.
        static void BackInside(ChipAI c, int doorSounds)
        {
            // Within 60 s he must be back in Wander, inside and at the main entrance's inside
            // position.
            Assert.True(Until(() => c.currentBehaviourStateIndex == Wander, 60f));
            Assert.False(c.isOutside);
            Assert.True(Vector3.Distance(RoundManager.FindMainEntrancePosition(true, false), c.transform.position) < 0.1f);
            // A normal walk back plays the entrance door's sound once; being shut out of the ship
            // gives no sound.
            Assert.Equal(doorSounds, RoundManager.FindMainEntranceScript(false).entrancePointAudio.Played.Count);
        }
        // A player put outside the facility, aboard or not.
        static PlayerControllerB Put(PlayerControllerB p, float x, float z, bool aboard = false)
        {
            (p.isPlayerControlled, p.isInsideFactory, p.isInHangarShipRoom) = (true, false, aboard);
            p.transform.position = new Vector3(x, 0f, z);
            return p;
        }
        // Sent to the ship: how often a value changes in the prank, and when last.
        static int Changes(ChipAI c, Func<int> value, out float last)
        {
            HostWorld.Press(Key.F6);
            To(c, VDoPrank);
            (float start, int seen, int n) = (Time.time, value(), 0);
            for (last = 0f; Step(c) == VDoPrank; )
            {
                Engine.Frame();
                if (value() != seen) { seen = value(); n++; last = Time.time - start; }
            }
            return n;
        }
        /// <summary>
        /// Exact match, prefix included.
        /// </summary>
        static bool Tip(HostWorld w, string body) => w.Hud.Tips.Contains("Chip Douglas: " + body);

        [Theory]
        [InlineData(60, 0, true, true)]
        [InlineData(60, 0, false, true)]   // the hint only with ShowHints
        [InlineData(14, 0, true, false)]   // none affordable: 15 and 24 (on sale)
        [InlineData(60, 12, true, false)]  // the dropship is full
        public void BuyPrankSpendsTheCreditsOrFindsYouBroke(int credits, int inDropship, bool hints, bool buys)
        {
            ChipAI chip = Spawn(out HostWorld w, "BuyItem", hints);
            Terminal t = w.Terminal;
            (t.groupCredits, t.numberOfItemsInDropship) = (credits, inDropship);
            ToWave(chip);
            if (!buys)
            {
                Assert.Empty(t.orderedItemsFromTerminal);
                Assert.Equal(credits, t.groupCredits);
                Assert.True(Tip(w, "Chip tried to go shopping, but you're broke."));
                return;
            }
            int k = Assert.Single(t.orderedItemsFromTerminal);
            // Prices by store index; for example, k = 1 costs 24 and leaves 60 - 24 = 36.
            int price = new[] { 15, 24 }[k];
            Assert.Equal(60 - price, t.groupCredits);
            Assert.Equal(1, t.numberOfItemsInDropship);
            Assert.Equal(hints, Tip(w, "Chip just ordered a " + t.buyableItemsList[k].itemName + " with your credits! (-$" + price + ")"));
        }

        [Fact]
        public void LightsPrankFlickersThemThenLeavesThemAsRolled()
        {
            ChipAI chip = Spawn(out HostWorld w, "Lights");
            // A flip every 0.3-0.65 s for 5.5 s, then the roll that sets them.
            Assert.InRange(Changes(chip, () => w.Lights.areLightsOn ? 1 : 0, out float last), 9, 20);
            Assert.InRange(last, 4.8f, 5.6f);
            // The state left by the final roll must hold until he leaves Visit.
            bool on = w.Lights.areLightsOn;
            Assert.True(Until(() => chip.currentBehaviourStateIndex != Visit));
            Assert.Equal(on, w.Lights.areLightsOn);   // untouched since
        }

        [Fact]
        public void TeleporterPrankBeamsTheOutsidePlayerAboard()
        {
            ChipAI chip = Spawn(out HostWorld w, "Teleporter");
            // The host stands aboard while the mate is out on the moon, so the mate is the one
            // beamed aboard.
            Put(w.Player, -2f, 0f, true);
            PlayerControllerB mate = Put(w.Players[1], -20f, -20f);
            ToWave(chip);
            // Monitor index 1 is Players[1], the mate, who lands exactly on the teleporter.
            Assert.Equal(1, w.Monitors.targetTransformIndex);
            Assert.Equal(Object.FindObjectOfType<ShipTeleporter>().transform.position, mate.transform.position);
        }

        [Fact]
        public void FacilityDoorsPrankFlipsOneToThreeBigDoors()
        {
            ChipAI chip = Spawn(out HostWorld w, "FacilityDoors");
            for (int i = 0; i < 3; i++)
                HostWorld.Make("Door", new Vector3(60f + 10f * i, HostWorld.FacilityY, -30f)).AddComponent<TerminalAccessibleObject>().isBigDoor = i > 0;
            TerminalAccessibleObject[] doors = Object.FindObjectsOfType<TerminalAccessibleObject>();
            // Alternating open states let a flip be found by comparing each door with its index
            // parity.
            for (int i = 0; i < doors.Length; i++) doors[i].isDoorOpen = i % 2 == 0;
            ToWave(chip);
            var flipped = doors.Where((d, i) => d.isDoorOpen != (i % 2 == 0)).ToList();
            Assert.InRange(flipped.Count, 1, 3);
            Assert.All(flipped, d => Assert.True(d.isBigDoor));
            Assert.True(Tip(w, "Chip is playing with the facility doors from the terminal."));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeverPrankPullsOnlyWithSomeoneAboardAndTheShipLeaves(bool aboard)
        {
            ChipAI chip = Spawn(out HostWorld w, "Lever");
            // The mate is either aboard at (-2, 0) or outside the ship at (12, 0).
            Put(w.Players[1], aboard ? -2f : 12f, 0f, aboard);
            HostWorld.Press(Key.F6);
            To(chip, VLeave);
            // With nobody aboard and every other weight at 0, no prank can be picked, so prank is
            // -1 and the lever stays untouched.
            Assert.Equal(aboard ? 4 : -1, Field(chip, "prank"));
            Assert.Equal(aboard, w.Round.shipIsLeaving);
        }

        [Fact]
        public void FreeCablePrankFlipsTheRadarThenTurnsTheMonitorsOff()
        {
            ChipAI chip = Spawn(out HostWorld w, "FreeCable");
            // Eight extra radar targets give the flipping somewhere to switch to.
            for (int i = 0; i < 8; i++)
                w.Monitors.radarTargets.Add(new TransformAndName(HostWorld.Make("Booster", new Vector3(i, 0f, 30f)).transform, "Booster" + i));
            Assert.InRange(Changes(chip, () => w.Monitors.targetTransformIndex, out _), 1, 6);
            Assert.False(w.Monitors.isScreenOn);
            Assert.True(Tip(w, "Chip hooked you up with free cable. Your monitors are off."));
        }

        [Theory]
        [InlineData(4f, 4f)]
        [InlineData(0.5f, 2f)]   // at least 2 s
        public void TvPrankTurnsItOnAndWatchesForTheWatchTime(float setting, float watched)
        {
            ChipAI chip = Spawn(out HostWorld w, "TV");
            // A setting of 0.5 is raised to the 2 s minimum. The 1.8 s for switching on, sitting
            // and standing comes on top of the watch time.
            Plugin.TVWatchTime.Value = setting;
            HostWorld.Press(Key.F6);
            To(chip, VDoPrank);
            // The TV is still off when the prank step starts.
            Assert.False(w.Tv.tvOn);
            float start = Time.time;
            To(chip, VWave);
            Assert.True(w.Tv.tvOn);
            Assert.InRange(Time.time - start, 1.8f + watched, 1.85f + watched);   // on, sit, watch, stand
        }

        [Theory]
        [InlineData("  hello there friend", 5, "HELLO THERE", 3)]
        [InlineData(" , ,", 1, "HEY BUDDY", 1)]
        public void TranslatorPrankSendsTrimmedUpperCaseMessagesOfTwelve(string messages, int count, string sent, int n)
        {
            ChipAI chip = Spawn(out HostWorld w, "SignalTranslator");
            (Plugin.TranslatorMessages.Value, Plugin.TranslatorMessageCount.Value) = (messages, count);
            ToWave(chip);
            Assert.Equal(Enumerable.Repeat(sent, n), w.Hud.SignalTranslatorMessages);
        }

        [Fact]
        public void LockoutPrankShutsTheDoorOnThePlayerOutsideAndHeVanishesInside()
        {
            ChipAI chip = Spawn(out HostWorld w, "Lockout");
            // The mate is outside the ship, so the door is shut on him.
            Put(w.Players[1], -20f, -20f);
            ToWave(chip);
            Assert.True(w.Round.hangarDoorsClosed);
            Assert.True(Tip(w, "Chip shut the ship door on you!"));
            // Shut in: gone inside at once, without the entrance door's sound.
            float wave = Time.time;
            BackInside(chip, 0);
            // He goes inside between 3.6 and 3.7 s after the wave step.
            Assert.InRange(Time.time - wave, 3.6f, 3.7f);
        }

        [Fact]
        public void GiftPrankLeavesACableBoxOnTheShipWorthTheGiftRange()
        {
            ChipAI chip = Spawn(out HostWorld w, "Gift");
            (Plugin.GiftValueMin.Value, Plugin.GiftValueMax.Value) = (45, 40);
            ToWave(chip);
            CableBoxProp box = Assert.Single(Object.FindObjectsOfType<CableBoxProp>());
            Assert.InRange(box.scrapValue, 40, 45);
            // The box is parented to the ship and marked as in the elevator and ship room, so it
            // counts as ship loot.
            Assert.Same(w.Round.elevatorTransform, box.transform.parent);
            Assert.True(box.isInElevator && box.isInShipRoom && Ship.InShip(box.transform.position));
            Assert.True(Tip(w, "Chip left you a present on the ship."));
        }

        [Fact]
        public void AVisitArrivesOutOfSightShoutsWavesAndWalksBackInThroughTheMainEntrance()
        {
            ChipAI chip = Spawn(out HostWorld w);
            Put(w.Players[1], -20f, -20f);   // sees the nodes at (-40,0,10) and (0,0,-45)
            HostWorld.Press(Key.F6);
            // F6 moves him outside at once, to the spot neither node the mate sees.
            Assert.True(chip.isOutside);
            Assert.True(Vector3.Distance(new Vector3(35f, 0f, 30f), chip.transform.position) < 0.01f);
            var steps = new List<int> { Step(chip) };
            Until(() =>
            {
                if (Step(chip) != steps.Last()) steps.Add(Step(chip));
                return chip.currentBehaviourStateIndex != Visit;
            });
            // Because the doors are open and no prank is weighted, no bang or prank step occurs
            // between rush and wave.
            Assert.Equal(new[] { 0, 1, VRush, VWave, VLeave }, steps);
            BackInside(chip, 1);
        }

        [Fact]
        public void BangsDrainTheShutDoorsPowerAndStopWhenItOpens()
        {
            ChipAI chip = Spawn(out HostWorld w);
            Plugin.DoorBangDrain.Value = 0.05f;
            Put(w.Players[1], -20f, -20f);   // he comes from (35,0,30), the door's side
            HostWorld.Press(Key.F6);
            // The host goes aboard once the visit has started, so someone is inside when the door
            // shuts.
            Put(w.Player, -2f, 0f, true);
            To(chip, VRush);
            w.Round.SetShipDoorsClosed(true);
            float shut = Time.time;
            To(chip, VBang);
            AudioSource bang = chip.transform.Find("Bang").GetComponent<AudioSource>();
            Engine.Run(2f);
            int bangs = bang.Played.Count;
            Assert.InRange(bangs, 5, 6);   // from 0.2 s, every 0.35 s
            // For example, 5 bangs and 2.4 s since shutting give 1 - 0.25 - 0.12 = 0.63.
            float power = 1f - bangs * 0.05f - (Time.time - shut) / 20f;   // and its own 1/20 a second
            Assert.Equal(power, w.ShipDoor.doorPower, 3);
            Assert.Contains(ScreenShakeType.Small, w.Hud.Shakes);

            // Opening the door ends the banging, so the count stays the same through the wave.
            w.Round.SetShipDoorsClosed(false);
            To(chip, VWave);
            Assert.Equal(bangs, bang.Played.Count);
            Ship.DrainDoorLocal(0.5f);   // a bang reaching a peer with the doors open
            // A drain that arrives while the doors are open leaves the power as it was.
            Assert.Equal(power, w.ShipDoor.doorPower, 3);
        }

        [Fact]
        public void APrankNoLongerPossibleOnArrivalIsChosenAgain()
        {
            ChipAI chip = Spawn(out HostWorld w, "Lever");
            Put(w.Players[1], -2f, 0f, true);
            HostWorld.Press(Key.F6);
            To(chip, VRush);
            // Lever is picked on departure while the mate is aboard.
            Assert.Equal(4, Field(chip, "prank"));
            Put(w.Players[1], -20f, -20f);   // nobody aboard now
            // With the mate gone and Gift now weighted, the arrival check picks again: prank 10, a
            // box left, the lever unpulled.
            Plugin.WeightGift.Value = 10;
            To(chip, VWave);
            Assert.Equal(10, Field(chip, "prank"));
            Assert.Single(Object.FindObjectsOfType<CableBoxProp>());
            Assert.False(w.Round.shipIsLeaving);
        }

        [Theory]
        [InlineData(true, true, 1f, 0f, true)]
        [InlineData(true, false, 1f, 0f, false)]    // everyone inside, nobody at the ship
        [InlineData(true, true, 0f, 0f, false)]
        [InlineData(true, true, 1f, 999f, false)]
        [InlineData(false, false, 0f, 0f, true)]    // nobody inside: at least 0.75
        public void WanderingRollsHonourChanceCooldownAndWhoIsWhere(bool hostInside, bool mateAtShip, float chance, float cooldown, bool visits)
        {
            ChipAI chip = Spawn(out HostWorld w);
            // A sight range of 0 rules out seeing players. The F6 visit before the rolls finishes
            // first and is the visit the 999 s cooldown counts from.
            Plugin.SightRange.Value = 0f;
            Plugin.ShipVisitInterval.Value = 3f;
            HostWorld.Press(Key.F6);
            Assert.True(Until(() => chip.currentBehaviourStateIndex == Wander));
            (Plugin.ShipVisitChance.Value, Plugin.ShipVisitCooldown.Value) = (chance, cooldown);
            if (!hostInside) Put(w.Player, -60f, -60f);
            if (mateAtShip) Put(w.Players[1], 12f, 6f);
            // 24.5 s covers 8 rolls at the 3 s interval.
            Assert.Equal(visits, Until(() => chip.currentBehaviourStateIndex == Visit, 24.5f));   // 8 rolls
        }

        [Fact]
        public void FriendTipsShowOnlyToThatPlayer()
        {
            HostWorld w = TestHost.World("[Interface]\nShowHints = true\n");
            // Only the tip addressed to index 0, this host's player, reaches w.Hud.
            Ship.ShowTipLocal(Ship.TipFriend, 1, 0f);
            Ship.ShowTipLocal(Ship.TipFriendHalf, 0, 0f);
            Assert.Equal(new[] { "Chip Douglas: Chip thinks you two are really hitting it off. Stick around..." }, w.Hud.Tips);
        }
    }
}
