/*
 * Each test builds a fresh host world from config text, puts doors in place and then starts Chip's
 * chase. It runs frames until a log line or a thrown DoorProp appears, then checks door state,
 * scrap flight and landing. TestHost.Log and the Engine clock are the shared state read between
 * steps. Because Angry turns on state logging, the order of logged lines is what proves the order
 * of his actions.
 */
using System;
using System.Linq;
using ChipDouglas.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ChipDouglas.Tests
{
    // J12: a chasing Chip knocks on, then breaks, a shut door on his way and flings it as scrap.
    public class DoorTests
    {
        /// <summary>
        /// Every door, spawn and landing height is set from this floor height; the upstairs case
        /// adds 3 m to it.
        /// </summary>
        const float Y = HostWorld.FacilityY;
        /// <summary>
        /// State logging makes transitions readable from TestHost.Log, and door scrap value is
        /// bounded to 30 to 35, which the throw test checks. Text appended to this string falls
        /// under [Doors], its last section.
        /// </summary>
        const string Angry = "[Debug]\nLogStates = true\n[Phase 3 - Angry]\nTeleportAwayOnSnap = false\n[Doors]\nDoorValueMin = 30\nDoorValueMax = 35\n";

        // He is spawned as the game does, 16 m from the host player at (40, -100, 0), and a hit
        // sends him chasing straight at the player along -x.
        static ChipAI StartChase(HostWorld w)
        {
            // Spawned at x 56, which is 16 m east of the player at x 40, so his chase runs along
            // -x through x 48.
            GameObject go = RoundManager.Instance.SpawnEnemyGameObject(new Vector3(56f, Y, 0f), 0f, -1, ChipAssets.Type);
            // One frame lets the spawned enemy start before it is hit.
            Engine.Frame();
            ChipAI chip = go.GetComponent<ChipAI>();
            // A single hit is enough; the log assertion fails the test early if he did not switch
            // to chasing the host.
            chip.HitEnemy(1, w.Player);
            Assert.Contains("Chip -> Chasing (target Host)", TestHost.Log);
            return chip;
        }

        /// <summary>
        /// Steps at 60 frames per second, so 4 s is about 240 frames. The condition is checked
        /// before each frame and once after the loop, so a condition already true returns at once
        /// without advancing time.
        /// </summary>
        static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                if (done()) return true;
                Engine.Frame();
            }
            return done();
        }

        /// <summary>
        /// Gives -1 when the line is absent, so an order check such as At(b) &gt; At(a) also fails
        /// if either line is missing.
        /// </summary>
        static int At(string line) => TestHost.Log.IndexOf(line, StringComparison.Ordinal);
        /// <summary>
        /// Searches inactive children too, and every clip each source has played, so a sound played
        /// earlier in the test still counts.
        /// </summary>
        static bool Heard(ChipAI chip, string clip) =>
            chip.GetComponentsInChildren<AudioSource>(true).Any(s => s.Played.Any(c => c.name == clip));

        // A double door across his way at x = 48: two leaves, each the other's twin.
        static DoorLock[] DoubleDoor(HostWorld w)
        {
            // Two leaves 1.2 m apart in z, both turned 90° so they stand across his path along x.
            DoorLock a = w.MakeDoor(new Vector3(48f, Y, -0.6f), 90f), b = w.MakeDoor(new Vector3(48f, Y, 0.6f), 90f);
            // The link is set both ways so that breaking one leaf can reach the other.
            a.twinDoor = b;
            b.twinDoor = a;
            return new[] { a, b };
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AShutDoorOnHisWayIsKnockedOnThenBrokenAndFlungAsDoorScrap(bool knockFirst)
        {
            // Runs once with a knock before the break and once without it.
            HostWorld w = TestHost.World(Angry + "KnockFirst = " + (knockFirst ? "true" : "false") + "\n");
            DoorLock[] doors = DoubleDoor(w);
            ChipAI chip = StartChase(w);

            // He reaches the breaking state within 4 s of the chase starting.
            Assert.True(RunUntil(() => At("Chip -> BreakingDoor") >= 0, 4f));
            // Between 48.3 and 51 he is still east of the door, on the side he came from, with
            // neither leaf open yet.
            Assert.InRange(chip.transform.position.x, 48.3f, 51f);          // stopped at the door, on his side
            Assert.All(doors, d => Assert.False(Doors.IsOpen(d)));
            ChipAnimator anim = chip.GetComponent<ChipAnimator>();
            if (knockFirst)
            {
                Assert.Equal("knock", anim.ActionName);
                Assert.True(Heard(chip, "chip_knock_sfx"));
                // The trailing newline keeps "step 10" from matching a longer step number.
                Assert.True(At("Chip door step 10\n") > At("Chip -> BreakingDoor"));
            }
            else Assert.DoesNotContain("Chip door step 10", TestHost.Log);

            // Left shut: aim, back off, stance, charge, slam.
            float nearest = float.MaxValue, farthest = 0f;
            // Records his nearest and farthest distance from the door plane at x 48 on every frame
            // until a DoorProp exists, with up to 20 s allowed.
            Assert.True(RunUntil(() =>
            {
                float d = Mathf.Abs(chip.transform.position.x - 48f);
                nearest = Mathf.Min(nearest, d);
                farthest = Mathf.Max(farthest, d);
                return UnityEngine.Object.FindObjectOfType<DoorProp>() != null;
            }, 20f));
            Assert.Equal(knockFirst, Heard(chip, "chip_knock_sfx"));
            int last = At("Chip -> BreakingDoor");
            // Steps 0 to 4 must each be logged after the previous one, starting after the switch
            // to BreakingDoor. The "\n" stops "step 1" from matching inside "step 10".
            foreach (int step in new[] { 0, 1, 2, 3, 4 })
            {
                int at = At("Chip door step " + step + "\n");
                Assert.True(at > last, "step " + step + " out of order");
                last = at;
            }
            // The back-off must take him more than 2.8 m from the door, and the charge must bring
            // him within 1.5 m.
            Assert.True(farthest > 2.8f, "he backed off only to " + farthest);
            Assert.True(nearest < 1.5f, "he charged only to " + nearest);

            // The door he picked is opened and broken, its twin broken too, and both leaves are gone.
            Assert.Single(doors, Doors.IsOpen);
            foreach (DoorLock d in doors)
            {
                // The leaf is the transform of the trigger's animator. Its renderers and
                // colliders, inactive ones included, must all be off, neither trigger may be
                // usable, and the nav obstacle must be off.
                Transform leaf = d.GetComponent<AnimatedObjectTrigger>().triggerAnimator.transform;
                Assert.True(Doors.IsBroken(d));
                Assert.All(leaf.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
                Assert.All(leaf.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
                Assert.False(d.doorTrigger.interactable || d.doorTriggerB.interactable);
                Assert.False(d.GetComponent<NavMeshObstacle>().enabled);
            }
            Assert.Contains(ScreenShakeType.Big, w.Hud.Shakes);

            // The scrap flies, cannot be taken mid-air, then lands beyond the doorway.
            DoorProp prop = UnityEngine.Object.FindObjectOfType<DoorProp>();
            // At the moment it appears the scrap is neither grabbable nor takeable.
            Assert.False(prop.grabbable);
            Assert.False(w.Player.GrabObject(prop));
            // 0.3 s into the flight it is more than 1 m above the floor.
            Engine.Run(0.3f);
            Assert.True(prop.transform.position.y > Y + 1f);                // in the air, mid-arc
            Assert.False(w.Player.GrabObject(prop));
            // By 0.8 s it has landed and is grabbable.
            Engine.Run(0.5f);
            Vector3 p = prop.transform.position;
            Assert.True(prop.grabbable && prop.hasHitGround);
            // West of 47 means it went past the door at 48, towards the player.
            Assert.True(p.x < 47f, "landed at " + p);
            // It rests at floor height plus the item's vertical offset, to 3 decimals.
            Assert.Equal(Y + ChipAssets.DoorItem.verticalOffset, p.y, 3);
            Assert.InRange(prop.scrapValue, 30, 35);
            // It must be flagged as in the factory and spawned on the network before the player
            // can hold it.
            Assert.True(prop.isInFactory && prop.GetComponent<Unity.Netcode.NetworkObject>().IsSpawned);
            Assert.True(w.Player.GrabObject(prop));
            Assert.Same(prop, w.Player.currentlyHeldObjectServer);
        }

        [Fact]
        public void OpeningTheDoorDuringTheKnockSavesItAndHeChasesOn()
        {
            HostWorld w = TestHost.World(Angry);
            DoorLock door = w.MakeDoor(new Vector3(48f, Y, 0f), 90f);
            ChipAI chip = StartChase(w);
            // Waits for the knock step, then 0.5 s more so the knock is under way when the player
            // opens the door.
            Assert.True(RunUntil(() => At("Chip door step 10") >= 0, 4f));
            Engine.Run(0.5f);

            door.OpenOrCloseDoor(w.Player);
            Engine.Run(0.2f);
            // Within 0.2 s of the door opening, a Chasing line is logged after the knock step and
            // the knock animation has stopped.
            Assert.True(TestHost.Log.LastIndexOf("Chip -> Chasing", StringComparison.Ordinal) > At("Chip door step 10"));
            Assert.NotEqual("knock", chip.GetComponent<ChipAnimator>().ActionName);

            Engine.Run(1.5f);
            // 1.5 s later he is west of 46, through the open doorway. No break step was logged, no
            // scrap exists and the door's mesh is still shown.
            Assert.True(chip.transform.position.x < 46f, "he is still at " + chip.transform.position);
            Assert.False(Doors.IsBroken(door));
            Assert.DoesNotContain("Chip door step 0", TestHost.Log);
            Assert.Null(UnityEngine.Object.FindObjectOfType<DoorProp>());
            Assert.True(door.transform.parent.GetComponentInChildren<MeshRenderer>(true).enabled);
        }

        // Doors he must leave alone while he runs from x 56 to the player at x 40.
        [Theory]
        [InlineData("locked")]
        [InlineData("broken")]
        [InlineData("behind")]
        [InlineData("upstairs")]
        public void ADoorThatIsLockedBrokenBehindHimOrOnAnotherFloorIsNotPicked(string which)
        {
            HostWorld w = TestHost.World(Angry);
            // "behind" is at 57.5, east of his spawn at 56 while he runs west. "upstairs" is 3 m
            // above his floor. The other cases are on his path at x 48.
            Vector3 pos = which == "behind" ? new Vector3(57.5f, Y, 0f) : which == "upstairs" ? new Vector3(48f, Y + 3f, 0f) : new Vector3(48f, Y, 0f);
            DoorLock door = w.MakeDoor(pos, 90f);
            if (which == "locked") door.isLocked = true;
            if (which == "broken")
            {
                // Breaks the door and then shuts it again, so only its broken state keeps it from
                // being picked.
                Doors.BreakDoorLocal(pos, Vector3.left);
                door.OpenOrCloseDoor(w.Player);                             // shut again after the break
                Assert.False(Doors.IsOpen(door));
            }
            ChipAI chip = StartChase(w);
            // He must get past x 45, beyond the door at 48, within 4 s and never enter
            // BreakingDoor.
            Assert.True(RunUntil(() => chip.transform.position.x < 45f, 4f), "he stopped at " + chip.transform.position);
            Assert.DoesNotContain("BreakingDoor", TestHost.Log);
            Assert.Null(UnityEngine.Object.FindObjectOfType<DoorProp>());
        }

        // The scrap flies 3.4 m along the throw, or stops 0.6 m short of a wall in the way (never
        // nearer than 0.6 m), and lands on the floor below.
        [Theory]
        [InlineData(0f, 3.4f)]
        [InlineData(2f, 1.4f)]
        [InlineData(0.9f, 0.6f)]
        public void AWallBetweenTheDoorAndTheLandingSpotStopsTheScrapShort(float wallAt, float landsAt)
        {
            HostWorld w = TestHost.World(Angry);
            DoorLock door = w.MakeDoor(new Vector3(48f, Y, 0f), 90f);
            // The wall is 0.2 m thick and centred at 48 - wallAt - 0.1, so its near face is at 48
            // - wallAt. With wallAt 2 the face is at 46 and the scrap stops 0.6 m short, 1.4 m
            // out. With wallAt 0.9, 0.9 - 0.6 = 0.3 is raised to the 0.6 minimum. With wallAt 0
            // there is no wall and the full 3.4 m applies.
            if (wallAt > 0f) HostWorld.Box("Wall", new Vector3(48f - wallAt - 0.1f, Y + 1.5f, 0f), new Vector3(0.2f, 3f, 4f), HostWorld.RoomLayer);
            Vector3 center = Doors.LeafCenter(door);

            // Breaks and throws on the server directly, with no Chip involved, along -x.
            Doors.ServerBreakAndThrow(door, Vector3.left);
            Engine.Run(1f);
            DoorProp prop = UnityEngine.Object.FindObjectOfType<DoorProp>();
            // Only the horizontal offset from the leaf centre is compared: its length to 2
            // decimals and its direction as exactly -x.
            Vector3 flat = prop.transform.position - center;
            flat.y = 0f;
            Assert.Equal(landsAt, flat.magnitude, 2);
            Assert.Equal(-1f, flat.normalized.x, 3);
            Assert.Equal(Y + ChipAssets.DoorItem.verticalOffset, prop.transform.position.y, 3);
        }
    }
}
