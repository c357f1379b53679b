/*
 * Drives a spawned ChipAI through his angry phase frame by frame and checks chasing and the drill,
 * a kill and the linger after it, losing sight, breaker and walkie errands, carrying off held
 * scrap, and his answers to hits, stuns and death. Each test builds a fresh host world from Base
 * plus its own settings, spawns him with Spawn, and angers him with HitEnemy. Base turns off the
 * snap teleport, so the first anger chases at once. His private state is read by reflection
 * through F and State, and game time moves on through Until and Engine.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ChipDouglas.Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ChipDouglas.Tests
{
    // J11 chase and drill, J13 wander errands, J16 hits, stun and death: a spawned ChipAI in the
    // frame loop, angered the way the plug-in angers him, with the first anger chasing.
    public class AngryTests
    {
        /// <summary>
        /// Every test starts from these settings and may append more lines, repeating a section
        /// header where it needs to; the snap teleport and ship visits are both off.
        /// </summary>
        const string Base = "[Phase 3 - Angry]\nTeleportAwayOnSnap = false\n[Ship Visits]\nEnabled = false\n[Debug]\nLogStates = true\n";
        const float Y = HostWorld.FacilityY;

        /// <summary>
        /// Reads a non-public instance field by name; a misspelt or renamed field makes GetField
        /// return null, so the call throws and the test fails.
        /// </summary>
        static T F<T>(ChipAI c, string name) => (T)typeof(ChipAI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);
        static int State(ChipAI c) => F<int>(c, "chipState");
        /// <summary>
        /// Horizontal distance only: a and b are copies, so zeroing their heights leaves the
        /// caller's vectors untouched.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
        /// <summary>
        /// His audio sources sit on named direct children of his body, such as Voice, SFX and
        /// Drill.
        /// </summary>
        static AudioSource Src(ChipAI c, string n) => c.transform.Find(n).GetComponent<AudioSource>();

        /// <summary>
        /// Spawns him on the facility floor at the given x with z 0, facing -x by default (a yaw of
        /// 270 degrees), and lets one frame pass before the test reads him.
        /// </summary>
        static ChipAI Spawn(float x, float yRot = 270f)
        {
            GameObject go = RoundManager.Instance.SpawnEnemyGameObject(new Vector3(x, Y, 0f), yRot, -1, ChipAssets.Type);
            Engine.Frame();
            return go.GetComponent<ChipAI>();
        }

        // Runs frames until the condition holds; the game time it took.
        static float Until(Func<bool> done, float max)
        {
            float t0 = Time.time;
            // The condition is checked before each frame, so a condition that already holds
            // returns 0; running out of time is asserted, failing the test rather than returning.
            while (!done()) { Assert.True(Time.time - t0 < max, "timed out"); Engine.Frame(); }
            return Time.time - t0;
        }

        static PlayerControllerB AddPlayer(HostWorld w, string name, ulong id, Vector3 pos)
        {
            PlayerControllerB p = w.MakePlayer(name, id, pos, true);
            // Appends the player to the round's allPlayerScripts; the tests then expect targetId
            // to hold that player's id, as 2 for the added players and 0 for the host.
            w.Round.allPlayerScripts = w.Round.allPlayerScripts.Append(p).ToArray();
            return p;
        }

        /// <summary>
        /// Being outside takes both the flag and a position at y 0, 20 m along -z.
        /// </summary>
        static void GoOutside(PlayerControllerB p) { p.isInsideFactory = false; p.transform.position = new Vector3(0f, 0f, -20f); }

        // Wandering: a hit by a player who is outside the building angers him with nobody to chase.
        static ChipAI Wandering(HostWorld w)
        {
            // The host is outside before the hit, so the anger finds nobody to chase and leaves
            // him in Wander, as the assert checks.
            GoOutside(w.Player);
            ChipAI chip = Spawn(60f);
            chip.HitEnemy(1, w.Player);
            Assert.Equal(ChipAI.Wander, State(chip));
            return chip;
        }

        // Clinging to the host, holding scrap the host dropped beside him.
        static GrabbableObject Gift(HostWorld w, out ChipAI chip)
        {
            chip = Spawn(50f);
            // Five seconds lets him notice the host and settle into Cling.
            Engine.Run(5f);
            Assert.Equal(ChipAI.Cling, State(chip));
            GameObject go = HostWorld.Make("Scrap", w.Player.transform.position);
            go.AddComponent<NetworkObject>().Spawn();
            GrabbableObject g = go.AddComponent<PhysicsProp>();
            // A networked PhysicsProp carrying the round's Remote item, first held by the host for
            // 0.3 s.
            g.itemProperties = w.Round.allItemsList.itemsList.First(i => i.itemName == "Remote");
            w.Player.currentlyHeldObjectServer = g; g.isHeld = true;
            Engine.Run(0.3f);
            w.Player.currentlyHeldObjectServer = null; g.isHeld = false;
            // Once it is let go and placed 0.5 m beside him, he must have taken it into his hand
            // within 0.3 s.
            g.transform.position = chip.transform.position + new Vector3(0.5f, 0f, 0f);
            Engine.Run(0.3f);
            Assert.True(g.isHeldByEnemy);
            return g;
        }

        [Theory]
        [InlineData(20f, true)]    // ahead, in his cone
        [InlineData(-10f, false)]  // behind, beyond 4 m
        [InlineData(-3f, true)]    // behind, within 4 m
        [InlineData(40f, false)]   // ahead, beyond SightRange
        public void WanderingHeChasesAPlayerInHisCone(float ahead, bool chases)
        {
            HostWorld w = TestHost.World(Base);
            ChipAI chip = Wandering(w);
            Engine.Run(1.3f);
            w.Player.isInsideFactory = true;
            // forward is his current facing after wandering, not his spawn facing; a negative
            // distance puts the host behind him.
            w.Player.transform.position = chip.transform.position + chip.transform.forward * ahead;
            Engine.Run(0.25f);
            Assert.Equal(chases ? ChipAI.Chase : ChipAI.Wander, State(chip));
            // 0 is the host's id, and -1 means he has no target.
            Assert.Equal(chases ? 0 : -1, F<int>(chip, "targetId"));
        }

        [Fact]
        public void TheDrillGoesAwaySixSecondsAfterTheTargetIsFarAndItsSoundStops()
        {
            HostWorld w = TestHost.World(Base);
            ChipAI chip = Spawn(60f);
            chip.HitEnemy(1, w.Player);
            // The drill must be out within 5 s of the hit.
            Until(() => F<bool>(chip, "drillOut"), 5f);
            // The target keeps 25 m ahead of him, beyond three times the 7 m draw distance.
            float far = Until(() => { w.Player.transform.position = chip.transform.position + new Vector3(-25f, 0f, 0f); return !F<bool>(chip, "drillOut"); }, 8f);
            Assert.InRange(far, 5.9f, 6.3f);
            // A second later the drill's looping sound must have stopped as well, while he still
            // chases.
            Engine.Run(1f);
            Assert.False(Src(chip, "Drill").isPlaying);
            Assert.Equal(ChipAI.Chase, State(chip));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HeChasesDrawsTheDrillAndEachTouchHurtsAndPushes(bool friend)
        {
            // The measured chase speed must equal the player's speed times 2.25 times
            // ChaseSpeedFraction: 4 × 2.25 × 0.5 = 4.5 m/s, checked to one decimal.
            HostWorld w = TestHost.World(Base + "[Phase 3 - Angry]\nChaseSpeedFraction = 0.5\nDrillDamage = 7\nDrillTickSeconds = 0.4\n");
            w.Player.movementSpeed = 4f;
            ChipAI chip = Spawn(60f);
            chip.HitEnemy(1, w.Player);
            Engine.Run(1.2f);
            Vector3 a = chip.transform.position;
            // After 1.2 s of chasing, the time he takes to cover 4 m on the flat gives his speed.
            float took = Until(() => Flat(a, chip.transform.position) > 4f, 2f);
            Assert.Equal(4f * 2.25f * 0.5f, Flat(a, chip.transform.position) / took, 1);

            Until(() => F<bool>(chip, "drillOut"), 3f);
            // He draws the drill while the host is still 3 to 7 m away, with the attack line and
            // the rev sound.
            Assert.InRange(Flat(chip.transform.position, w.Player.transform.position), 3f, 7f);
            Assert.Contains(Src(chip, "Voice").Played, c => c.name == "chip_attack");
            Assert.Contains(Src(chip, "SFX").Played, c => c.name == "chip_drill_rev");
            Engine.Run(0.6f);
            Assert.True(Src(chip, "Drill").isPlaying);
            Assert.True(chip.GetComponent<ChipAnimator>().OverlayPlaying("drill_aim"));

            // In the friend case the command with cmd 19 and a 0 is applied once the drill is out;
            // the host must then take no hits and stay at x 40.
            if (friend) chip.ApplyCommand(new ChipNet.Cmd { cmd = 19, a = 0 });
            var hits = new List<float>();
            int hp = w.Player.health;
            // Three seconds of single frames: every drop in health must be exactly DrillDamage, 7,
            // and its game time is kept so the spacing can be checked.
            for (float t = 0f; t < 3f; t += 1f / 60f)
            {
                Engine.Frame();
                if (w.Player.health == hp) continue;
                Assert.Equal(7, hp - w.Player.health);
                hp = w.Player.health;
                hits.Add(Time.time);
            }
            if (friend) { Assert.Empty(hits); Assert.Equal(40f, w.Player.transform.position.x); return; }
            Assert.InRange(hits.Count, 3, 8);
            // Consecutive hits must be at least DrillTickSeconds, 0.4 s, apart, less a small float
            // tolerance.
            for (int i = 1; i < hits.Count; i++) Assert.True(hits[i] - hits[i - 1] >= 0.4f - 1e-4f);
            // The host starts at x 40, so ending below 37 shows the touches moved him more than 3
            // m along -x.
            Assert.True(w.Player.transform.position.x < 37f, "pushed away from him");
        }

        [Fact]
        public void APlayerHeKillsMakesHimLingerByTheBodyThenWander()
        {
            // Touches of 60 damage kill the host quickly, and equal BodyLingerMin and
            // BodyLingerMax make the linger exactly 2 s.
            HostWorld w = TestHost.World(Base + "[Phase 3 - Angry]\nDrillDamage = 60\nBodyLingerMin = 2\nBodyLingerMax = 2\n");
            ChipAI chip = Spawn(50f);
            chip.HitEnemy(1, w.Player);
            Until(() => State(chip) == ChipAI.Linger, 6f);
            Assert.True(w.Player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Stabbing, w.Player.causeOfDeath);
            Vector3 at = chip.transform.position;
            // He stops within 3 m of the body.
            Assert.True(Flat(at, w.Player.deadBody.transform.position) < 3f);
            Assert.Equal("tweak", chip.GetComponent<ChipAnimator>().ActionName);
            float lingered = Until(() => State(chip) == ChipAI.Wander, 3f);
            // He goes to Wander after about 2 s and must not have moved while lingering.
            Assert.Equal(2f, lingered, 1);
            Assert.True(Flat(at, chip.transform.position) < 0.05f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OutOfSightPastLoseSightTimeHeWandersOrTakesAnotherInHisCone(bool another)
        {
            HostWorld w = TestHost.World(Base + "[Phase 3 - Angry]\nLoseSightTime = 1\n");
            w.Player.transform.position = new Vector3(30f, Y, 0f);
            // The host stands at x 30 inside a 6 × 4 × 6 m box on the room layer that hides him;
            // the other player, if added, stands 10 m ahead of Chip and 6 m to the side.
            HostWorld.Box("Closet", new Vector3(30f, Y + 1.5f, 0f), new Vector3(6f, 4f, 6f), HostWorld.RoomLayer);
            if (another) AddPlayer(w, "Other", 2, new Vector3(50f, Y, 6f));
            ChipAI chip = Spawn(60f);
            chip.HitEnemy(1, w.Player);
            Engine.Run(1.8f);
            // 1.8 s after the hit he still targets the host.
            Assert.Equal(0, F<int>(chip, "targetId"));
            Engine.Run(0.5f);
            // By 2.3 s the 1 s LoseSightTime has run out, so he either takes the other player, id
            // 2, or, with nobody in view, wanders with no target.
            Assert.Equal(another ? ChipAI.Chase : ChipAI.Wander, State(chip));
            Assert.Equal(another ? 2 : -1, F<int>(chip, "targetId"));
        }

        [Theory]
        [InlineData("cuts")]
        [InlineData("power off for good")]
        [InlineData("cooldown")]
        public void WanderingHeWalksToTheBreakerAndFlipsSwitchesUntilThePowerIsOff(string mode)
        {
            // With CutPowerChance 1 every check sends him to the breaker; the check comes every 5
            // s, and walkie lines are off.
            HostWorld w = TestHost.World(Base + "[Phase 3 - Angry]\nCutPowerChance = 1\nCutPowerCheckInterval = 5\nWalkieTalkieLines = false\n");
            w.Rounds.powerOffPermanently = mode == "power off for good";
            ChipAI chip = Wandering(w);
            if (mode == "power off for good")
            {
                // With the power off for good, he must leave it on through 60 s of frames at 30
                // per second.
                Engine.Run(60f, 1f / 30f);
                Assert.True(w.Breaker.isPowerOn);
                return;
            }
            Until(() => !w.Breaker.isPowerOn, 80f);
            // Otherwise the power must go off within 80 s, with him within 1.5 m of the breaker
            // and every switch off.
            Assert.True(Flat(chip.transform.position, w.Breaker.transform.position) < 1.5f);
            Assert.All(w.Breaker.breakerSwitches, s => Assert.False(s.GetComponent<AnimatedObjectTrigger>().boolValue));
            // The errand field must return to 0 within 5 s once the power is off.
            Until(() => F<int>(chip, "errand") == 0, 5f);
            if (mode != "cooldown") return;
            // Toggling every switch back turns the power on; for the next 20 s the cooldown keeps
            // it on, and only once PowerCutCooldown is 0 does he cut it again within 30 s.
            foreach (Animator s in w.Breaker.breakerSwitches) s.GetComponent<AnimatedObjectTrigger>().TriggerAnimationNonPlayer();
            Assert.True(w.Breaker.isPowerOn);
            Engine.Run(20f, 1f / 30f);
            Assert.True(w.Breaker.isPowerOn);
            Plugin.PowerCutCooldown.Value = 0f;
            Until(() => !w.Breaker.isPowerOn, 30f);
        }

        [Theory]
        [InlineData("on")]
        [InlineData("off")]
        [InlineData("holder dead")]
        public void WanderingHeTalksThroughASwitchedOnWalkie(string mode)
        {
            // WalkieChance 1 makes every chance at the walkie succeed, and CutsPower false keeps
            // power cuts out of the way.
            HostWorld w = TestHost.World(Base + "[Phase 3 - Angry]\nWalkieChance = 1\nCutsPower = false\n");
            ChipAI chip = Wandering(w);
            GameObject go = HostWorld.Make("Walkie", w.Player.transform.position);
            WalkieTalkie wt = go.AddComponent<WalkieTalkie>();
            wt.target = go.AddComponent<AudioSource>();
            // Each click is 441 samples at 44100 Hz, so it lasts 0.01 s.
            AudioClip[] Click(string n) => new[] { AudioClip.Create(n, 441, 1, 44100, false) };
            wt.startTransmissionSFX = Click("click_on");
            wt.stopTransmissionSFX = Click("click_off");
            wt.playerHeldBy = w.Player;
            // on: switched on and held by a living host; off: switched off; holder dead: switched
            // on, but its holder is dead.
            wt.isBeingUsed = mode != "off";
            w.Player.isPlayerDead = mode == "holder dead";
            var at = new List<float>();
            for (float t = 0f; t < 28f; t += 1f / 60f)
            {
                Engine.Frame();
                while (at.Count < wt.target.Played.Count) at.Add(Time.time);
            }
            if (mode != "on") { Assert.Empty(wt.target.Played); return; }
            Assert.Equal(new[] { "click_on", "chip_walkie", "click_off" }, wt.target.Played.Select(c => c.name));
            // 0.3 s from the on-click to his line, then the line's length plus 0.1 s from the line
            // to the off-click.
            Assert.Equal(0.3f, at[1] - at[0], 1);
            Assert.Equal(wt.target.Played[1].length + 0.1f, at[2] - at[1], 1);
        }

        [Fact]
        public void AnItemHeHoldsIsCarriedToAFarNodeAndDroppedThere()
        {
            HostWorld w = TestHost.World(Base);
            GrabbableObject g = Gift(w, out ChipAI chip);
            Vector3 took = chip.transform.position;
            // The host walking out angers him; with nobody left to chase he wanders, still holding
            // the gift.
            GoOutside(w.Player);
            Engine.Run(0.5f);
            Assert.Equal(ChipAI.Wander, State(chip));
            // Within 60 s he must let go and the item must land more than 30 m from the main
            // entrance, more than 12 m from where he took it, and within 2 m of an inside node.
            Until(() => !g.isHeldByEnemy && g.hasHitGround, 60f);
            Vector3 p = g.transform.position;
            Assert.True(Flat(p, RoundManager.FindMainEntrancePosition(true, false)) > 30f);
            Assert.True(Flat(p, took) > 12f);
            Assert.Contains(w.InsideNodes, n => Flat(n.transform.position, p) < 2f);
        }

        [Theory]
        [InlineData("stranger")]
        [InlineData("friend")]
        [InlineData("while chasing")]
        public void AHitInACalmStateAngersHimAtTheHitter(string who)
        {
            HostWorld w = TestHost.World(Base);
            // The other player, id 2, stands 40 m behind him and 30 m to the side.
            PlayerControllerB other = AddPlayer(w, "Other", 2, new Vector3(120f, Y, 30f));
            ChipAI chip = Spawn(80f);
            Engine.Run(1.2f);
            Assert.Equal(ChipAI.Roam, State(chip));
            // friend: the command with cmd 19 and a 2 is applied for the other player first; while
            // chasing: the host's hit angers him before the other player's hit.
            if (who == "friend") chip.ApplyCommand(new ChipNet.Cmd { cmd = 19, a = 2 });
            if (who == "while chasing") chip.HitEnemy(1, w.Player);
            chip.HitEnemy(1, other);
            // A friend's hit leaves him roaming with no target, a stranger's makes him chase id 2,
            // and when he is already chasing he keeps the host.
            Assert.Equal(who == "friend" ? ChipAI.Roam : ChipAI.Chase, State(chip));
            Assert.Equal(who == "friend" ? -1 : who == "stranger" ? 2 : 0, F<int>(chip, "targetId"));
            // Every hit still costs 1 HP, so he ends at Health less 1, or less 2 after the two
            // hits.
            Assert.Equal(Plugin.Health.Value - (who == "while chasing" ? 2 : 1), chip.enemyHP);
            Assert.Contains(Src(chip, "Voice").Played, c => c.name == "chip_hurt");
        }

        [Fact]
        public void AStunStopsHimThenAngersHimAtTheStunner()
        {
            HostWorld w = TestHost.World(Base);
            ChipAI chip = Spawn(80f);
            Engine.Run(1.2f);
            // A full stun timer credited to the host; one frame later he plays the stunned action.
            chip.stunNormalizedTimer = 1f;
            chip.stunnedByPlayer = w.Player;
            Engine.Frame();
            Vector3 at = chip.transform.position;
            Assert.Equal("stunned", chip.GetComponent<ChipAnimator>().ActionName);
            // Still in place and roaming at 0.9 s, and chasing the host by 1.1 s, so the stun ends
            // between those two times.
            Engine.Run(0.9f);
            Assert.Equal(at, chip.transform.position);
            Assert.Equal(ChipAI.Roam, State(chip));
            Engine.Run(0.2f);
            Assert.Equal(ChipAI.Chase, State(chip));
            Assert.Equal(0, F<int>(chip, "targetId"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EnoughHitsKillHimOnlyWhenHeCanDie(bool canDie)
        {
            // Health 3 with CanDie taken from the theory data: when he can die, three hits are
            // enough.
            HostWorld w = TestHost.World(Base + "[Spawning]\nHealth = 3\nCanDie = " + canDie + "\n");
            GrabbableObject g = Gift(w, out ChipAI chip);
            PlayerControllerB friend = AddPlayer(w, "Friend", 2, new Vector3(42f, Y, 0f));
            // The friend, player 2 at x 42, is made a friend by the command and then hits twice:
            // he keeps clinging and holding the gift, though the two hits still cost HP.
            chip.ApplyCommand(new ChipNet.Cmd { cmd = 19, a = 2 });
            chip.HitEnemy(1, friend);
            chip.HitEnemy(1, friend);
            Assert.True(State(chip) == ChipAI.Cling && g.isHeldByEnemy);
            // The host's hit is the third: he drops the gift, and when CanDie is true he dies on
            // it.
            chip.HitEnemy(1, w.Player);
            Assert.False(g.isHeldByEnemy);
            Engine.Run(1f);
            Assert.True(g.hasHitGround);
            // When he cannot die, five more hits must still leave him alive and chasing, with no
            // action playing.
            for (int i = 0; i < 5 && !canDie; i++) chip.HitEnemy(1, w.Player);
            Assert.Equal(canDie, chip.isEnemyDead);
            Assert.Equal(canDie ? ChipAI.Dead : ChipAI.Chase, State(chip));
            Assert.Equal(canDie ? "die" : null, chip.GetComponent<ChipAnimator>().ActionName);
        }
    }
}
