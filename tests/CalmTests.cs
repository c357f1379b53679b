/*
 * Checks ChipAI's calm phase frame by frame: roaming between inside nodes, seeing and greeting the
 * host, clinging ahead of him, friendship and its gift, taking dropped scrap, the first anger's
 * snap and teleport, following a player out, and the animator posing bones from loaded clips.
 * Spawn builds a fresh host world with hints and state logging plus the test's settings, places
 * the host, and spawns him at ChipAt facing +z. Tests read his state by name and his private
 * fields by reflection. Time moves on through Until, which gives up without failing, or through
 * Engine.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ChipDouglas.Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ChipDouglas.Tests
{
    // J8 roam and cling, J9 friendship, J10 the snap, J18 the animator: a ChipAI spawned as the game
    // spawns him, run in the frame loop with the host player placed by the test.
    public class CalmTests
    {
        const float Dt = 1f / 60f;
        static readonly Vector3 ChipAt = new Vector3(60f, HostWorld.FacilityY, -40f);
        // Behind him (he faces +z), 7 m away.
        static readonly Vector3 Near = new Vector3(60f, HostWorld.FacilityY, -47f);
        HostWorld w;
        PlayerControllerB P => w.Player;

        ChipAI Spawn(Vector3 player, string cfg = "", Action loaded = null)
        {
            w = TestHost.World("[Interface]\nShowHints = true\n[Debug]\nLogStates = true\n" + cfg);
            // loaded runs after the world and its settings exist but before he spawns, so a test
            // can replace Plugin.Clips before his animator is built.
            loaded?.Invoke();
            P.transform.position = player;
            return RoundManager.Instance.SpawnEnemyGameObject(ChipAt, 0f, -1, ChipAssets.Type).GetComponent<ChipAI>();
        }

        /// <summary>
        /// The name of his current behaviour state, or null while he has none.
        /// </summary>
        static string State(ChipAI c) => c.currentBehaviourState?.name;
        static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        static AudioSource Voice(ChipAI c) => c.transform.Find("Voice").GetComponent<AudioSource>();
        // Whether a clip is one of a sound category's (a user's files may give several).
        static bool Of(int cat, AudioClip clip) => Enumerable.Range(0, ChipSounds.Size(cat)).Any(i => ChipSounds.Get(cat, i) == clip);

        // Runs frames until done (checked before each frame) or the time is up.
        static bool Until(Func<bool> done, float seconds, Action each = null)
        {
            // Unlike the angry tests' Until, running out of time does not fail: done is checked
            // once more and its result returned, so callers assert it, or pass a condition that is
            // always false just to run frames with each applied.
            for (float t = 0f; t < seconds; t += Dt)
            {
                if (done()) return true;
                each?.Invoke();
                Engine.Frame(Dt);
            }
            return done();
        }

        // Spawned, greeted the player standing behind him and done greeting.
        ChipAI Clinging(string cfg = "")
        {
            ChipAI c = Spawn(Near, cfg);
            // 5.5 s covers noticing the host 7 m behind him, greeting him, and settling into
            // Clingy.
            Engine.Run(5.5f);
            Assert.Equal("Clingy", State(c));
            return c;
        }

        [Fact]
        public void RoamsTheInsideNodesWithASearchInProgress()
        {
            // The host stands far off, so he roams rather than clings.
            ChipAI c = Spawn(new Vector3(40f, HostWorld.FacilityY, -95f));
            var reached = new HashSet<GameObject>();
            // Collects the distinct inside nodes he comes within 1.6 m of; reaching two within 60
            // s shows he moves between nodes.
            Assert.True(Until(() => reached.Count >= 2, 60f, () =>
                reached.UnionWith(w.InsideNodes.Where(n => Vector3.Distance(n.transform.position, c.transform.position) < 1.6f))));
            Assert.True(Get<AISearchRoutine>(c, "search").inProgress);
            Assert.Equal("Roaming", State(c));
        }

        [Theory]
        [InlineData(20f, false, true)]
        [InlineData(20f, true, false)]
        [InlineData(30f, false, false)]
        public void SeesAPlayerBehindHimWithinRoamSightRangeAndNotThroughAWall(float behind, bool wall, bool sees)
        {
            ChipAI c = Spawn(ChipAt - new Vector3(0f, 0f, behind));
            // The optional wall is 8 m wide and 6 m tall, 10 m behind him between the two; he
            // notices the host at 20 m but not through the wall and not at 30 m.
            if (wall) HostWorld.Box("Wall", ChipAt + new Vector3(0f, 3f, -10f), new Vector3(8f, 6f, 0.4f), HostWorld.RoomLayer);
            Engine.Run(2f);
            Assert.Equal(sees ? "Clingy" : "Roaming", State(c));
        }

        [Fact]
        public void GreetsThenBlocksClingDistanceAheadOfAWalkingPlayer()
        {
            ChipAI c = Spawn(Near);
            // The greeting must begin within 2 s, with a greet sound and the greet overlay.
            Assert.True(Until(() => State(c) == "Clingy", 2f));
            Assert.Contains(Voice(c).Played, a => Of(ChipSounds.Greet, a));
            Assert.True(c.GetComponent<ChipAnimator>().OverlayPlaying("greet"));
            Engine.Run(3.5f);
            // After the greeting the host walks +x at 3 m/s for 6 s.
            Until(() => false, 6f, () => P.transform.position += new Vector3(3f * Dt, 0f, 0f));
            Vector3 gap = c.transform.position - P.transform.position - new Vector3(Plugin.ClingDistance.Value, 0f, 0f);
            // He must end ClingDistance further along +x than the host, within 1 m on the flat,
            // playing block.
            Assert.InRange(new Vector3(gap.x, 0f, gap.z).magnitude, 0f, 1f);
            Assert.True(c.GetComponent<ChipAnimator>().OverlayPlaying("block"));
        }

        [Fact]
        public void TimeBesideHimGivesTheTipThenAFriendWithACableBoxWhoIsOnlyGreetedLater()
        {
            ChipAI c = Spawn(Near);
            // Both are set to 10 s after the spawn and before any frame has run.
            Plugin.FriendshipTime.Value = 10f;
            Plugin.FriendGreetCooldown.Value = 10f;
            List<string> tips = w.Hud.Tips;
            // The hitting-it-off tip must come within 12 s without the best-friend tip, then the
            // best-friend tip within 8 s more.
            Assert.True(Until(() => tips.Any(t => t.Contains("hitting it off")), 12f));
            Assert.DoesNotContain(tips, t => t.Contains("best friend"));
            Assert.True(Until(() => tips.Any(t => t.Contains("best friend")), 8f));
            Assert.Contains(Voice(c).Played, a => Of(ChipSounds.Friend, a));
            // Exactly one CableBoxProp appears, valued within the gift range, and within a second
            // it lands within 2 m of the host.
            CableBoxProp box = Assert.Single(UnityEngine.Object.FindObjectsOfType<CableBoxProp>());
            Assert.InRange(box.scrapValue, Plugin.FriendGiftValueMin.Value, Plugin.FriendGiftValueMax.Value);
            Engine.Run(1f);
            Assert.True(box.hasHitGround);
            Assert.InRange(Vector3.Distance(box.transform.position, P.transform.position), 0f, 2f);

            // He lets his friend go and roams again, not yet angry, so his first anger still snaps.
            Assert.True(Until(() => State(c) == "Roaming", 20f));
            Assert.False(Get<bool>(c, "everAngry"));
            var states = new HashSet<string>();
            // For 10 s the host is kept 3 m in front of his face while each state is recorded; he
            // must neither cling nor chase, the host keeps 100 health, and a second friend
            // greeting has played.
            Until(() => false, 10f, () => { P.transform.position = c.transform.position + c.transform.forward * 3f; states.Add(State(c)); });
            Assert.DoesNotContain("Clingy", states);
            Assert.DoesNotContain("Chasing", states);
            Assert.Equal(100, P.health);
            Assert.Equal(2, Voice(c).Played.Count(a => Of(ChipSounds.Friend, a)));
        }

        [Fact]
        public void ScrapDroppedBesideHimGoesIntoHisHandAndCountsTowardFriendship()
        {
            ChipAI c = Clinging();
            GameObject go = HostWorld.Make("Scrap", P.transform.position + Vector3.up);
            PhysicsProp g = go.AddComponent<PhysicsProp>();
            g.itemProperties = ScriptableObject.CreateInstance<Item>();
            g.itemProperties.isScrap = true;
            // The scrap is worth 80, is networked, and is held by the host for 0.5 s before he
            // drops it.
            g.SetScrapValue(80);
            go.AddComponent<NetworkObject>().Spawn();
            P.currentlyHeldObjectServer = g;
            g.isHeld = true;
            Engine.Run(0.5f);
            // The host's friendship, under key 0, before the drop.
            float before = Get<Dictionary<int, float>>(c, "friendship")[0];
            P.currentlyHeldObjectServer = null;
            g.isHeld = false;
            // Dropped 1 m in front of his face.
            g.transform.position = c.transform.position + c.transform.forward;
            Engine.Run(0.5f);
            Assert.True(g.isHeldByEnemy);
            Assert.Equal("HoldPoint", g.parentObject.name);
            // The item must sit within 0.01 m of his HoldPoint.
            Assert.InRange(Vector3.Distance(g.transform.position, g.parentObject.position), 0f, 0.01f);
            float gained = Get<Dictionary<int, float>>(c, "friendship")[0] - before;
            // The gain must be GiftBonus plus a quarter of the value, 80 × 0.25 = 20, with 0.6 of
            // slack above for anything the half second beside him adds.
            Assert.InRange(gained, Plugin.GiftBonus.Value + 80 * 0.25f, Plugin.GiftBonus.Value + 80 * 0.25f + 0.6f);
        }

        // The first anger, from each way of leaving him: the angry line, then a teleport to an
        // inside node far from everyone that nobody sees, wandering.
        [Theory]
        [InlineData("sprint")]
        [InlineData("sight")]
        [InlineData("leave")]
        public void TheFirstAngerIsASnapThenATeleportToAFarHiddenNode(string how)
        {
            // With FollowYouOut off, the leave case ends in the teleport rather than a ship visit.
            ChipAI c = Clinging("[Ship Visits]\nFollowYouOut = false\n");
            Action each = null;
            if (how == "sprint") each = () => P.transform.position += new Vector3(0f, 0f, -10f * Dt);
            if (how == "sight") HostWorld.Box("Wall", (P.transform.position + c.transform.position) * 0.5f, new Vector3(4f, 8f, 0.3f), HostWorld.RoomLayer);
            // sprint: the host runs along -z, away from him, at 10 m/s; sight: a 4 × 8 m wall
            // halfway between them; leave: the host is put outside at (32, 0, 0).
            if (how == "leave") { P.isInsideFactory = false; P.transform.position = new Vector3(32f, 0f, 0f); }
            Assert.True(Until(() => State(c) == "Snapping", 10f, each));
            float snapAt = Time.time;
            Vector3 from = c.transform.position;
            // The last clip on his voice when Snapping begins must be an angry line.
            AudioClip angry = Voice(c).Played.Last();
            Assert.True(Of(ChipSounds.Angry, angry));

            Assert.True(Until(() => State(c) == "Wandering", 8f));
            // He waits out the whole angry line before he is wandering.
            Assert.True(Time.time - snapAt >= angry.length);
            Vector3 to = c.transform.position;
            // He must land exactly on an inside node, at least SnapTeleportDistance from where he
            // snapped.
            Assert.Contains(w.InsideNodes, n => Vector3.Distance(n.transform.position, to) < 0.01f);
            Assert.True(Vector3.Distance(from, to) >= Plugin.SnapTeleportDistance.Value);
            if (!P.isInsideFactory) return;
            Vector3 head = P.gameplayCamera.transform.position;
            // While the host is still inside, the node must also be that far from the host, and
            // either 70 m from the host's camera or blocked from it up to a point 1.6 m above the
            // node.
            Assert.True(Vector3.Distance(P.transform.position, to) >= Plugin.SnapTeleportDistance.Value);
            Assert.True(Vector3.Distance(head, to) >= 70f || Physics.Linecast(head, to + Vector3.up * 1.6f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));
        }

        [Fact]
        public void WithoutTheSnapTeleportHeChasesTheSprinter()
        {
            ChipAI c = Clinging("[Phase 3 - Angry]\nTeleportAwayOnSnap = false\n");
            var states = new HashSet<string>();
            // With the teleport off he chases the sprinting host without ever passing through
            // Snapping, and target holds the host.
            Assert.True(Until(() => State(c) == "Chasing", 8f, () => { states.Add(State(c)); P.transform.position += new Vector3(0f, 0f, -10f * Dt); }));
            Assert.DoesNotContain("Snapping", states);
            Assert.Same(P, Get<PlayerControllerB>(c, "target"));
        }

        [Fact]
        public void FollowYouOutSendsHimOutsideOnHisWayToTheShip()
        {
            ChipAI c = Clinging();
            P.isInsideFactory = false;
            P.transform.position = new Vector3(32f, 0f, 0f);
            // Under default settings the host leaving makes him snap within 1 s, then within 8 s
            // he is outside in ShipVisit, standing on an outside AI node.
            Assert.True(Until(() => State(c) == "Snapping", 1f));
            Assert.True(Until(() => State(c) == "ShipVisit", 8f));
            Assert.True(c.isOutside);
            Assert.Contains(w.Rounds.outsideAINodes, n => Vector3.Distance(n.transform.position, c.transform.position) < 0.01f);
            Vector3 door = w.ShipDoor.outsideDoorPoint.position;
            float away = Vector3.Distance(c.transform.position, door);
            Engine.Run(2f);
            // Two seconds later he must be at least 5 m nearer the ship's outside door.
            Assert.True(Vector3.Distance(c.transform.position, door) < away - 5f);
        }

        // A CHA1 file with the embedded clips' names, order, loops and strides; each bone of clip k
        // is turned 10 + 5k degrees about the vertical, and greet moves only Hand.R.
        static Dictionary<string, ChipClip> TestClips()
        {
            var m = new MemoryStream();
            var b = new BinaryWriter(m);
            // Every frame holds one rotation per bone, in BoneNames order.
            int bones = Plugin.BodyMesh.BoneNames.Length;
            // Clips are written in Index order, so clip k gets the pose 10 + 5k degrees.
            List<ChipClip> clips = Plugin.Clips.Values.OrderBy(c => c.Index).ToList();
            b.Write("CHA1"u8.ToArray()); b.Write(bones); b.Write(clips.Count);
            foreach (ChipClip c in clips)
            {
                byte[] name = Encoding.UTF8.GetBytes(c.Name);
                b.Write((byte)name.Length); b.Write(name); b.Write(0.25f); b.Write(2); b.Write(c.Loop);
                b.Write(c.Name == "greet" ? 1u << Plugin.BodyMesh.Bone("Hand.R") : c.Mask); b.Write(c.Stride);
                // Half the turn in radians, because the quaternion (0, sin, 0, cos) of a half
                // angle is a whole turn about y; for clip 0, 10 degrees gives a half of 5 degrees.
                double half = (10 + 5 * c.Index) * Math.PI / 360;
                for (int f = 0; f < 2; f++)
                {
                    // Each frame begins with the root position, copied from bone 0's rest.
                    b.Write(Plugin.BodyMesh.Rest[0].x); b.Write(Plugin.BodyMesh.Rest[0].y); b.Write(Plugin.BodyMesh.Rest[0].z);
                    // Each component is written x, y, z, w as a short scaled by 32767: for clip 0,
                    // sin 5° × 32767 truncates to 2855 and cos 5° × 32767 to 32642.
                    for (int i = 0; i < bones; i++) { b.Write((short)0); b.Write((short)(Math.Sin(half) * 32767)); b.Write((short)0); b.Write((short)(Math.Cos(half) * 32767)); }
                }
            }
            // Rewound so LoadAll reads from the start.
            m.Position = 0;
            return ChipClip.LoadAll(m);
        }

        /// <summary>
        /// The yaw, in degrees, that a clip's pose gives every bone it moves.
        /// </summary>
        static float Pose(string clip) => 10 + 5 * Plugin.Clips[clip].Index;
        /// <summary>
        /// Euler y comes back between 0 and 360; folding it to -180..180 lets small turns either
        /// way be compared.
        /// </summary>
        static float Yaw(Transform bone) { float y = bone.localRotation.eulerAngles.y; return y > 180f ? y - 360f : y; }

        // His animator, with his AI held still so the test gives the inputs the AI would.
        [Fact]
        public void TheAnimatorPosesHisBonesFromTheLoadedClips()
        {
            // The clips are swapped in through loaded, before he spawns, so his animator is built
            // on the test clips.
            ChipAI c = Spawn(new Vector3(40f, HostWorld.FacilityY, -95f), "", () => Plugin.Clips = TestClips());
            c.enabled = false;
            Transform body = c.transform;
            ChipAnimator a = c.GetComponent<ChipAnimator>();
            Transform Bone(string n) => body.GetComponentsInChildren<Transform>(true).First(t => t.name == n);
            Transform hips = Bone("Hips"), hand = Bone("Hand.R"), neck = Bone("Neck"), head = Bone("Head");

            Engine.Run(0.5f);
            // At rest the hips settle on the idle pose.
            Assert.Equal(Pose("idle"), Yaw(hips), 1);
            Action walk = () => body.position += new Vector3(0f, 0f, 2f * Dt);
            // Moving the body along +z at 2 m/s each frame must switch the base clip to walk
            // within a second.
            Assert.True(Until(() => Get<ChipClip>(a, "baseCur").Name == "walk", 1f, walk));
            Until(() => false, 0.11f, walk);
            float part = (Yaw(hips) - Pose("idle")) / (Pose("walk") - Pose("idle"));
            // 0.11 s into the switch the hips must be only 15 to 75 percent of the way from idle
            // to walk, so the pose blends rather than jumps.
            Assert.InRange(part, 0.15f, 0.75f);
            Until(() => false, 0.6f, walk);
            // After 0.6 s more the walk pose is fully in; 2 s after the moving stops, the hips are
            // back on idle.
            Assert.Equal(Pose("walk"), Yaw(hips), 1);
            Engine.Run(2f);
            Assert.Equal(Pose("idle"), Yaw(hips), 1);

            // The clipboard starts hidden, scaled to 0.0001.
            Assert.Equal(0.0001f, Bone("Clipboard").localScale.x);
            a.PlayOverlay("greet", false);
            a.DrillOut = true;
            var target = new GameObject("Look").transform;
            // The look target is 5 m away, 40 degrees toward +x from his +z facing, and 2.2 m up.
            target.position = body.position + new Vector3(Mathf.Sin(40f * Mathf.Deg2Rad) * 5f, 2.2f, Mathf.Cos(40f * Mathf.Deg2Rad) * 5f);
            a.LookTarget = target;
            Engine.Run(2f);
            Assert.Equal(Pose("greet"), Yaw(hand), 1);
            Assert.Equal(Pose("idle"), Yaw(hips), 1);
            Assert.Equal(1f, Bone("Clipboard").localScale.x);
            Assert.Equal(1f, Bone("Drill").localScale.x);
            // After 2 s greet has turned only the hand, the hips stay idle, the clipboard and
            // drill are shown, and neck and head together turn the 40 degrees on top of their idle
            // poses, some of it in the head.
            Assert.Equal(40f, Yaw(neck) + Yaw(head) - 2 * Pose("idle"), 0);
            Assert.True(Yaw(head) > Pose("idle"));

            a.StopOverlay();
            a.DrillOut = false;
            Engine.Run(0.5f);
            // Stopping the overlay and putting the drill away must return the hand to idle and
            // hide both props within 0.5 s.
            Assert.Equal(Pose("idle"), Yaw(hand), 1);
            Assert.Equal(0.0001f, Bone("Clipboard").localScale.x);
            Assert.Equal(0.0001f, Bone("Drill").localScale.x);
        }
    }
}
