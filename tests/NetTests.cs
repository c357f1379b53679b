/*
 * Each test runs the host's world first and keeps its outbox messages, object ids and results. It
 * then unloads the scene and rebuilds the same moon as client 1. Replicas are spawned there with
 * the host's ids, and the saved messages are delivered with a chosen sender id. Read turns
 * everything a peer shows of Chip into one string, so host and client can be compared whole.
 * Everything from the host must be captured before Client() is called, because it unloads the
 * host's scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ChipDouglas.Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;
using Message = Unity.Netcode.CustomMessagingManager.Message;

namespace ChipDouglas.Tests
{
    // J17: the host's messages carried to a client (the same moon rebuilt, its network manager
    // started as client 1, replicas spawned with the host's ids) and a client's report to the host.
    public class NetTests
    {
        /// <summary>
        /// Receives the host and client readouts so a mismatch can be seen in the test output.
        /// </summary>
        readonly ITestOutputHelper output;
        public NetTests(ITestOutputHelper output) { this.output = output; }

        // The plug-in loaded with user sounds for the greet, the drill hit and walkie lines.
        static void Load(string config = "")
        {
            // Each category gets its own folder under the plug-in's sounds directory. Debug keys
            // are turned on so the F7 presses used later work.
            string root = TestHost.NewRoot();
            foreach (string cat in new[] { "greet", "drill_hit", "walkie" })
                WriteTone(Path.Combine(root, "BepInEx", "config", Plugin.Name, "sounds", cat, cat + ".wav"));
            TestHost.Load("[Debug]\nEnableDebugKeys = true\n" + config, root);
        }

        // The host's moon.
        static HostWorld Host(string config = "")
        {
            Load(config);
            // Unloads any previous scene, then starts a round and runs 0.5 s so the moon is ready.
            Engine.UnloadScene();
            HostWorld w = HostWorld.Build();
            w.StartRound();
            Engine.Run(0.5f);
            return w;
        }

        // The same moon on client 1: its own player is the local one.
        static HostWorld Client()
        {
            Engine.UnloadScene();
            HostWorld c = HostWorld.Build();
            // Started as client 1, with player 1 marked as controlled and set as the local player
            // before the level loads with the same seed as the host.
            c.Net.StartClient(1);
            c.Players[1].isPlayerControlled = true;
            GameNetworkManager.Instance.localPlayerController = c.Players[1];
            Engine.Frame();
            c.Rounds.LoadNewLevel(1234, c.Round.levels[0]);
            Engine.Run(0.5f);
            return c;
        }

        // The netcode on a client: the prefab's copy spawned with the server's id.
        static T Replica<T>(GameObject prefab, ulong id, Vector3 pos) where T : Component
        {
            // Instantiated active and spawned with the server's id, so messages addressed by that
            // id find this copy.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity, null);
            go.SetActive(true);
            go.GetComponent<NetworkObject>().SpawnWithId(id);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// ToList takes a snapshot, so later sends do not change a list already taken; counts of
        /// the outbox are compared by re-reading it.
        /// </summary>
        static List<Message> Sent(HostWorld w) => w.Net.CustomMessagingManager.Outbox.ToList();

        /// <summary>
        /// Hands each saved message to the receiving side by name, as sent by the given sender,
        /// which is the server's id unless stated.
        /// </summary>
        static void Carry(HostWorld to, IEnumerable<Message> messages, ulong sender = NetworkManager.ServerClientId)
        {
            foreach (Message m in messages) to.Net.CustomMessagingManager.Deliver(m.Name, sender, m.Bytes);
        }

        /// <summary>
        /// Reads a private instance field of ChipAI by reflection, so a renamed field makes these
        /// tests fail.
        /// </summary>
        static T Field<T>(ChipAI c, string name) => (T)typeof(ChipAI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);
        static int State(ChipAI c) => Field<int>(c, "chipState");
        // Hurt sounds follow the game's own hit, which every peer runs; ChipNet does not carry them.
        static string Played(Component c, string child) => string.Join(",", c.transform.Find(child).GetComponent<AudioSource>().Played
            .Where(a => !Enumerable.Range(0, ChipSounds.Size(16)).Any(i => ChipSounds.Get(16, i) == a)).Select(a => a.name));

        // What a peer shows of him: replicated state, the animator's clips and the sounds heard.
        static string Read(ChipAI c)
        {
            // Two copies read alike only if every replicated field, animator value and heard sound
            // matches.
            ChipAnimator a = c.GetComponent<ChipAnimator>();
            return "state=" + State(c) + " behaviour=" + c.currentBehaviourStateIndex + " target=" + Field<int>(c, "targetId")
                + " drill=" + Field<bool>(c, "drillOut") + " loco=" + Field<int>(c, "loco") + " outside=" + c.isOutside
                + " serverPos=" + c.serverPosition + " anim.loco=" + a.Locomotion + " anim.drill=" + a.DrillOut
                + " action=" + a.ActionName + " overlay=" + string.Join(",", Plugin.Clips.Keys.Where(a.OverlayPlaying))
                + " look=" + (a.LookTarget != null ? a.LookTarget.parent.name : "none")
                + " voice=[" + Played(c, "Voice") + "] sfx=[" + Played(c, "SFX") + "]";
        }

        [Fact]
        public void HostCommandsBringAClientCopyToTheSameStateAndOnlyFromTheHost()
        {
            // The host: he greets, is hit and snaps (vanishing to a far node), is hit again, chases
            // with the drill and drills the host's player.
            HostWorld h = Host("[Phase 3 - Angry]\nDrillDamage = 1\n");
            // F7 brings him in through the debug keys. Each wait below is capped at 900 frames,
            // about 15 s, so a state that is never reached fails an assertion instead of hanging
            // the test.
            HostWorld.Press(Key.F7);
            ChipAI host = UnityEngine.Object.FindObjectOfType<ChipAI>();
            Vector3 spawnedAt = host.transform.position;
            for (int i = 0; i < 900 && State(host) != ChipAI.Cling; i++) Engine.Frame();
            Engine.Run(1f);
            host.HitEnemy(1, h.Player);
            for (int i = 0; i < 900 && State(host) != ChipAI.Wander; i++) Engine.Frame();
            host.HitEnemy(1, h.Player);
            ChipAnimator hostAnim = host.GetComponent<ChipAnimator>();
            // Waits until the host's player has lost health and the drill-aim overlay is playing.
            for (int i = 0; i < 900 && !(h.Player.health < 100 && hostAnim.OverlayPlaying("drill_aim")); i++) Engine.Frame();
            List<Message> sent = Sent(h);
            string onHost = Read(host);
            ulong id = host.NetworkObjectId;
            Vector3 teleportedTo = host.serverPosition;

            HostWorld c = Client();
            // The replica starts where the host spawned him, so matching the teleported position
            // at the end proves the position was carried.
            ChipAI copy = Replica<ChipAI>(ChipAssets.Prefab, id, spawnedAt);
            Engine.Frame();
            string fresh = Read(copy);
            // Client 2 cannot drive this client's copy.
            Carry(c, sent, 2);
            Engine.Frame();
            Assert.Equal(fresh, Read(copy));

            // The same messages from the server bring the copy to the host's readout.
            Carry(c, sent);
            Engine.Frame();
            string onClient = Read(copy);
            output.WriteLine("host:   " + onHost + "\nclient: " + onClient);
            Assert.Equal(onHost, onClient);
            Assert.Contains("state=2 behaviour=2 target=0 drill=True loco=2", onClient);
            Assert.Contains("overlay=drill_aim", onClient);
            Assert.Contains("voice=[greet", onClient);
            // The hit named the host's player, so this client heard it.
            Assert.EndsWith("drill_hit]", onClient);
            Assert.Equal(teleportedTo, copy.transform.position);
        }

        // A closed door in the facility, the same on every peer.
        static DoorLock Door(HostWorld w) => w.MakeDoor(new Vector3(60f, HostWorld.FacilityY, 10f), 90f);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ADoorBreakAndItsScrapLandAlikeOnAClient(bool placementBeforeScrap)
        {
            HostWorld h = Host();
            Doors.ServerBreakAndThrow(Door(h), Vector3.right);
            List<Message> sent = Sent(h);
            // Byte 8 of each message is compared, following the 8-byte object id; there is one
            // message for the break and then one for the scrap.
            Assert.Equal(new byte[] { ChipNet.BreakDoor, ChipNet.DoorScrap }, sent.Select(m => m.Bytes[8]));
            DoorProp hostProp = UnityEngine.Object.FindObjectOfType<DoorProp>();
            ulong id = hostProp.NetworkObjectId;
            Engine.Run(1f);
            Vector3 hostSpot = hostProp.transform.position;
            int hostValue = hostProp.scrapValue;

            HostWorld c = Client();
            DoorLock door = Door(c);
            DoorProp prop = null;
            // Runs with the scrap's replica spawned either before or after the messages arrive,
            // and both orders must end alike.
            if (!placementBeforeScrap) { prop = Replica<DoorProp>(ChipAssets.DoorPrefab, id, Vector3.zero); Engine.Frame(); }
            Carry(c, sent);
            if (placementBeforeScrap) prop = Replica<DoorProp>(ChipAssets.DoorPrefab, id, Vector3.zero);
            Engine.Run(1f);

            Assert.True(Doors.IsBroken(door));
            Assert.False(door.transform.parent.GetComponentInChildren<MeshRenderer>(true).enabled);
            Assert.False(door.GetComponent<UnityEngine.AI.NavMeshObstacle>().enabled);
            Assert.False(door.doorTrigger.interactable);
            Assert.Equal(hostValue, prop.scrapValue);
            Assert.True(prop.grabbable);
            // The client's scrap lands within 1 cm of the host's spot, which is east of 62 after a
            // throw along +x from the door at 60.
            Assert.True(Vector3.Distance(hostSpot, prop.transform.position) < 0.01f && hostSpot.x > 62f, hostSpot + " vs " + prop.transform.position);
        }

        [Theory]
        [InlineData(CableBoxProp.OnShip, true)]
        [InlineData(CableBoxProp.InFactory, false)]
        public void ACableBoxPlacementReachesAClientEitherWay(int flags, bool placementBeforeBox)
        {
            HostWorld h = Host();
            bool onShip = flags == CableBoxProp.OnShip;
            // The box is dropped 1.1 m, either on the ship or inside the facility.
            Vector3 from = onShip ? new Vector3(1f, 1.5f, 0f) : new Vector3(50f, HostWorld.FacilityY + 1.2f, 5f);
            Vector3 to = from - new Vector3(0f, 1.1f, 0f);
            // Scrap value 77 and the flags must both reach the client.
            CableBoxProp.ServerSpawn(from, to, 77, flags);
            List<Message> sent = Sent(h);
            CableBoxProp hostBox = UnityEngine.Object.FindObjectOfType<CableBoxProp>();
            ulong id = hostBox.NetworkObjectId;
            Engine.Run(1f);
            Assert.True(Vector3.Distance(to, hostBox.transform.position) < 0.01f);

            HostWorld c = Client();
            CableBoxProp box = null;
            if (!placementBeforeBox) { box = Replica<CableBoxProp>(ChipAssets.CableBoxPrefab, id, from); Engine.Frame(); }
            Carry(c, sent);
            if (placementBeforeBox) box = Replica<CableBoxProp>(ChipAssets.CableBoxPrefab, id, from);
            Engine.Run(1f);

            Assert.Equal(77, box.scrapValue);
            Assert.Equal(!onShip, box.isInFactory);
            // On the ship the box is parented to the elevator; otherwise it goes under the round's
            // scrap container.
            Assert.Equal(onShip ? c.Round.elevatorTransform : c.Rounds.spawnedScrapContainer, box.transform.parent);
            Assert.Equal(onShip, box.isInElevator);
            Assert.True(Vector3.Distance(to, box.transform.position) < 0.01f, to + " vs " + box.transform.position);
        }

        [Fact]
        public void ShipCommandsApplyOnAClient()
        {
            HostWorld h = Host("[Interface]\nShowHints = true\n");
            // A bang on the open door (no drain), a lockout's door and tip, a bang, a walkie line.
            ChipNet.ToAll(0UL, ChipNet.BangDrain, 0, 0, new Vector3(0.25f, 0f, 0f));
            ChipNet.ToAll(0UL, ChipNet.ShipDoor);
            ChipNet.ToAll(0UL, ChipNet.Tip, Ship.TipLockout);
            ChipNet.ToAll(0UL, ChipNet.BangDrain, 0, 0, new Vector3(0.25f, 0f, 0f));
            ChipNet.ToAll(0UL, ChipNet.Walkie, 0);
            List<Message> sent = Sent(h);

            HostWorld c = Client();
            // Player 1 is placed in the ship room, and a walkie held by that player is set up
            // before the messages arrive.
            c.Players[1].isInHangarShipRoom = true;
            WalkieTalkie walkie = HostWorld.Make("Walkie", Vector3.zero).AddComponent<WalkieTalkie>();
            walkie.isBeingUsed = true;
            walkie.playerHeldBy = c.Players[1];
            walkie.target = walkie.gameObject.AddComponent<AudioSource>();
            Carry(c, sent);

            Assert.True(c.Round.hangarDoorsClosed);
            Assert.Equal(0.75f, c.ShipDoor.doorPower, 4);
            // One small shake is expected per bang, and one hint, because the host's config
            // enabled hints.
            Assert.Equal(new[] { ScreenShakeType.Small, ScreenShakeType.Small }, c.Hud.Shakes);
            Assert.Equal(new[] { "Chip Douglas: Chip shut the ship door on you!" }, c.Hud.Tips);
            Engine.Run(0.5f);
            // The walkie line is heard on the held walkie's output within 0.5 s.
            Assert.Equal(new[] { "walkie" }, walkie.target.Played.Select(a => a.name));
        }

        [Fact]
        public void AClientsDrillHitIsPlayedAndEchoedByTheHostButNotToThatPlayer()
        {
            // Client 1: his copy chases with the drill out and drills this client's player.
            Load();
            HostWorld c = Client();
            ChipAI copy = Replica<ChipAI>(ChipAssets.Prefab, 1, new Vector3(50f, HostWorld.FacilityY, 0f));
            Engine.Frame();
            // Forces the copy into Chase with the command values shown, and puts player 1 in the
            // factory 1.2 m from him.
            copy.ApplyCommand(new ChipNet.Cmd { cmd = ChipNet.State, a = ChipAI.Chase, b = 1, p = new Vector3(1f, 3f, 0f) });
            PlayerControllerB me = c.Players[1];
            me.isInsideFactory = true;
            me.transform.position = new Vector3(50f, HostWorld.FacilityY, 1.2f);
            Engine.Frame();
            Assert.Equal("drill_hit", Played(copy, "SFX"));
            // One frame later the client has played the hit and sent exactly one report, addressed
            // to the server (0). Bytes 8 and 9 carry DrillHit and 1.
            Message report = Assert.Single(Sent(c));
            Assert.Equal((ulong)0, report.Destination);
            Assert.Equal(new byte[] { ChipNet.DrillHit, 1 }, report.Bytes.Skip(8).Take(2));

            // The host plays the hit and echoes it to all but player 1; its own messages are ignored.
            HostWorld h = Host();
            HostWorld.Press(Key.F7);
            Engine.Frame();
            ChipAI host = UnityEngine.Object.FindObjectOfType<ChipAI>();
            // The report's first 8 bytes are the object id, which must match the host's Chip.
            Assert.Equal(BitConverter.ToUInt64(report.Bytes, 0), host.NetworkObjectId);
            int before = Sent(h).Count;
            // Delivered as from client 1, the report is played on the host, and the last message
            // the host sends afterwards is an Sfx echo whose float at byte 21 is 2.
            Carry(h, new[] { report }, 1);
            Assert.Equal("drill_hit", Played(host, "SFX"));
            Message echo = Sent(h).Skip(before).Last();
            Assert.Equal(new byte[] { ChipNet.Sfx, 8 }, echo.Bytes.Skip(8).Take(2));
            Assert.Equal(2f, BitConverter.ToSingle(echo.Bytes, 21));
            int after = Sent(h).Count;
            // The same report from sender 0 sends nothing new.
            Carry(h, new[] { report }, 0);
            Assert.Equal(after, Sent(h).Count);

            // Back on client 1, which heard its own hit already.
            c = Client();
            copy = Replica<ChipAI>(ChipAssets.Prefab, 1, Vector3.zero);
            Engine.Frame();
            // The echo as sent plays nothing on this client. With the float at byte 21 rewritten
            // to 1, the same echo plays the hit.
            Carry(c, new[] { echo });
            Assert.Equal("", Played(copy, "SFX"));
            BitConverter.GetBytes(1f).CopyTo(echo.Bytes, 21);
            Carry(c, new[] { echo });
            Assert.Equal("drill_hit", Played(copy, "SFX"));
        }

        [Theory]
        [InlineData(0UL)]
        [InlineData(0x80000000UL)]
        [InlineData(0xFFFFFFFFUL)]
        [InlineData(0xDEADBEEF80000001UL)]
        [InlineData(ulong.MaxValue)]
        public void SplitAndJoinRoundTripAnyId(ulong id)
        {
            // The cases cover zero, bit 31 set, the full low half and both halves set, so a
            // sign-extension slip in either int would break the round trip.
            ChipNet.SplitId(id, out int lo, out int hi);
            Assert.Equal(id, ChipNet.JoinId(lo, hi));
        }

        // A user's recording: a 0.2 s 16-bit mono tone.
        static void WriteTone(string path)
        {
            // Writes a standard PCM WAV file. The header gives format 1, one channel, 22050 Hz, a
            // byte rate of 44100, block align 2 and 16 bits. 4410 samples at 22050 Hz make 0.2 s
            // of a sine tone at amplitude 8000.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            const int n = 4410;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVEfmt "u8.ToArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
                w.Write("data"u8.ToArray()); w.Write(n * 2);
                for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 0.1) * 8000));
            }
        }
    }
}
