/*
 * Commands travel between host and clients as one fixed-size named message over Unity Netcode's
 * custom messaging. The host broadcasts with ToAll, and a client reports to the host with
 * ToServer. Both sends first call Register, which attaches OnMessage once per messaging manager.
 * OnMessage unpacks the bytes and routes by the command byte. On the host, only drill-hit reports
 * from other clients reach ChipAI; on a client, only server messages are applied, either to door,
 * ship and prop handlers or to the ChipAI matching the id. Each send and receive catches and logs
 * its own exceptions.
 */
using System;
using System.Collections.Concurrent;
using GameNetcodeStuff;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using Unity.Collections;
using Random = UnityEngine.Random;

namespace ChipDouglas
{
    // Network sync: the host broadcasts commands so that every client drives
    // the same visuals, audio and kills; clients report drill hits back.

    internal static class ChipNet
    {
        public const string MsgName = "CalmeTix.ChipDouglas.Cmd";
        /// <summary>
        /// Payload size is 8 bytes of id, 1 command byte, two 4-byte ints and six 4-byte floats: 8
        /// + 1 + 8 + 24 = 41.
        /// </summary>
        private const int Size = 41;

        /// <summary>
        /// Command codes travel in byte 8 of the payload; codes that OnMessage does not route to a
        /// door, ship or prop handler go to ChipAI.ApplyCommand.
        /// </summary>
        public const byte State      = 1;
        public const byte Action     = 2;
        public const byte StopAction = 3;
        public const byte Overlay    = 4;
        public const byte StopOverlay= 5;
        public const byte Sfx        = 6;
        public const byte Drill      = 7;
        public const byte Teleport   = 8;
        public const byte BreakDoor  = 9;
        public const byte DoorScrap  = 10;
        public const byte BangDrain  = 11;
        public const byte Tip        = 12;
        public const byte Look       = 13;
        public const byte Loco       = 14;
        public const byte Grab       = 15;
        public const byte Drop       = 16;
        public const byte ShipDoor    = 17;
        public const byte Walkie      = 18;
        public const byte Friend      = 19;
        public const byte DrillHit    = 20;
        public const byte GiftScrap   = 21;

        /// <summary>
        /// Holds the manager the handler was registered on, so Register does nothing until
        /// NetworkManager exposes a different one.
        /// </summary>
        static CustomMessagingManager registeredOn;

        /// <summary>
        /// Splits a 64-bit id into two ints so it fits the a and b slots; for example
        /// 0x0000000500000007 gives lo 7 and hi 5.
        /// </summary>
        public static void SplitId(ulong id, out int lo, out int hi)
        {
            lo = (int)(id & 0xffffffffUL);
            hi = (int)((id >> 32) & 0xffffffffUL);
        }
        /// <summary>
        /// The uint casts stop a negative lo or hi from sign-extending, so JoinId exactly reverses
        /// SplitId.
        /// </summary>
        public static ulong JoinId(int lo, int hi) { return ((ulong)(uint)hi << 32) | (uint)lo; }

        /// <summary>Registered lazily, once per messaging manager.</summary>
        public static void Register()
        {
            try
            {
                NetworkManager m = NetworkManager.Singleton;
                if (m == null) return;
                // With no messaging manager yet this returns without registering, and the next
                // send tries again.
                if (m.CustomMessagingManager == null || registeredOn == m.CustomMessagingManager) return;
                m.CustomMessagingManager.RegisterNamedMessageHandler(MsgName, OnMessage);
                registeredOn = m.CustomMessagingManager;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not register network messages: " + e);
            }
        }

        /// <summary>Host to every client.</summary>
        public static void ToAll(ulong id, byte cmd, int a = 0, int b = 0, Vector3 p = default(Vector3), Vector3 q = default(Vector3))
        {
            NetworkManager m = NetworkManager.Singleton;
            // Only a listening server broadcasts; on a client this returns silently.
            if (m == null || !m.IsServer || !m.IsListening || m.CustomMessagingManager == null) return;
            Register();
            try
            {
                byte[] data = Pack(id, cmd, a, b, p, q);
                // The temporary buffer holds more than the 41 bytes written and is disposed by the
                // using block.
                using (FastBufferWriter w = new FastBufferWriter(Size + 8, Allocator.Temp))
                {
                    w.WriteBytesSafe(data, Size);
                    // ReliableSequenced delivers commands in send order, so a StopAction cannot
                    // overtake the Action it ends.
                    m.CustomMessagingManager.SendNamedMessageToAll(MsgName, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Send failed: " + e.Message); }
        }

        /// <summary>A client asking the host to do something.</summary>
        public static void ToServer(ulong id, byte cmd, int a = 0, int b = 0)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsListening || m.CustomMessagingManager == null) return;
            Register();
            try
            {
                byte[] data = Pack(id, cmd, a, b, default(Vector3), default(Vector3));
                using (FastBufferWriter w = new FastBufferWriter(Size + 8, Allocator.Temp))
                {
                    w.WriteBytesSafe(data, Size);
                    // Client id 0 is the target, and it matches the ServerClientId check in
                    // OnMessage; only id, cmd, a and b are carried, with both vectors left at
                    // zero.
                    m.CustomMessagingManager.SendNamedMessage(MsgName, 0UL, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Send to server failed: " + e.Message); }
        }

        public struct Cmd
        {
            public ulong id;
            public byte cmd;
            public int a, b;
            public Vector3 p, q;
        }

        /// <summary>One 41-byte payload for both directions.</summary>

        static byte[] Pack(ulong id, byte cmd, int a, int b, Vector3 p, Vector3 q)
        {
            // Layout: id at 0, cmd at 8, a at 9, b at 13, then p.x, p.y, p.z, q.x, q.y, q.z at 17,
            // 21, 25, 29, 33 and 37, with the last float ending at byte 41.
            byte[] d = new byte[Size];
            Buffer.BlockCopy(BitConverter.GetBytes(id), 0, d, 0, 8); d[8] = cmd;
            Buffer.BlockCopy(BitConverter.GetBytes(a), 0, d, 9, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(b), 0, d, 13, 4);
            float[] v = new float[6] { p.x, p.y, p.z, q.x, q.y, q.z };
            for (int i = 0; i < 6; i++) Buffer.BlockCopy(BitConverter.GetBytes(v[i]), 0, d, 17 + i * 4, 4);
            return d;
        }

        static Cmd Unpack(byte[] d)
        {
            // Reads the same offsets Pack writes, so any change to the layout must be made in
            // both.
            Cmd c = new Cmd();
            c.id = BitConverter.ToUInt64(d, 0); c.cmd = d[8];
            c.a = BitConverter.ToInt32(d, 9); c.b = BitConverter.ToInt32(d, 13);
            c.p = new Vector3(BitConverter.ToSingle(d, 17), BitConverter.ToSingle(d, 21), BitConverter.ToSingle(d, 25));
            c.q = new Vector3(BitConverter.ToSingle(d, 29), BitConverter.ToSingle(d, 33), BitConverter.ToSingle(d, 37));
            return c;
        }

        static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                NetworkManager m = NetworkManager.Singleton;
                if (m == null) return;
                byte[] d = new byte[Size];
                // Reads exactly Size bytes; a shorter message throws, and the catch below logs it.
                reader.ReadBytesSafe(ref d, Size);
                Cmd c = Unpack(d);
                if (m.IsServer)
                {
                    // The host drops messages from its own id and acts on DrillHit alone, so every
                    // other code sent to the server is discarded.
                    if (sender == NetworkManager.ServerClientId) return;
                    if (c.cmd == DrillHit)
                    {
                        ChipAI chip = ChipAI.Find(c.id);
                        // The hit value reported by the client arrives in a, and the sender's id
                        // is passed along with it.
                        if (chip != null) chip.ServerOnDrillHitReported(sender, c.a);
                    }
                    return;
                }
                // Clients accept only messages from the server.
                if (sender != NetworkManager.ServerClientId) return;
                // Commands not tied to one ChipAI carry their data in a, b and the vectors;
                // BangDrain and Tip, for example, pass a single float in p.x.
                if (c.cmd == DoorScrap)
                    DoorProp.ApplyFromServer(c.id, c.a, c.p, c.q);
                else if (c.cmd == BreakDoor)
                    Doors.BreakDoorLocal(c.p, c.q);
                else if (c.cmd == BangDrain)
                    Ship.DrainDoorLocal(c.p.x);
                else if (c.cmd == Tip)
                    Ship.ShowTipLocal(c.a, c.b, c.p.x);
                else if (c.cmd == GiftScrap)
                    CableBoxProp.ApplyFromServer(c.id, c.a, c.b, c.p, c.q);
                else if (c.cmd == ShipDoor)
                    Ship.CloseDoorLocal();
                else if (c.cmd == Walkie)
                    Ship.WalkieLocal(c.a);
                else
                {
                    // Every other command goes to the ChipAI with this id; if none is found, the
                    // command is dropped.
                    ChipAI ai = ChipAI.Find(c.id);
                    if (ai != null) ai.ApplyCommand(c);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Receive failed: " + e.Message); }
        }
    }
}
