// Stand-in for the engine's netcode (Unity.Netcode, Unity.Collections): one network manager in the
// role the host's part gives it, spawned objects with ids, and named messages kept in an outbox
// for the host's part to carry to a peer.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        readonly List<GameObject> prefabs = new List<GameObject>();

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public IReadOnlyList<GameObject> NetworkPrefabs => prefabs;

        void Awake() { Singleton = this; }

        public void AddNetworkPrefab(GameObject prefab)
        {
            // Any game object is accepted here and a duplicate is skipped silently; Netcode
            // expects a prefab carrying a NetworkObject.
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
        }

        // Host's part: start as the host (server and client 0) or as client clientId.
        public bool StartHost() => Start(true, ServerClientId);
        public bool StartClient(ulong clientId) => Start(false, clientId);

        bool Start(bool server, ulong clientId)
        {
            // No transport starts and the call always succeeds; peers exchange messages only
            // through each side's Outbox and Deliver.
            Singleton = this;
            IsServer = server;
            IsListening = true;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager();
            SpawnManager = new NetworkSpawnManager();
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong lastId;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public bool AutoObjectParentSync { get; set; } = true;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        // On the server: the next id, listed with the spawned objects.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Netcode throws NotListeningException or NotServerException here; this stub throws
            // InvalidOperationException, ignores destroyWithScene and tells no client of the
            // spawn.
            if (nm == null || !nm.IsListening || !nm.IsServer) throw new InvalidOperationException("Only a listening server can spawn.");
            SpawnWithId(++nm.SpawnManager.lastId);
        }

        // Host's part on a client: the server's spawn of this object arrives with its id.
        public void SpawnWithId(ulong id)
        {
            NetworkObjectId = id;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }

        void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (IsSpawned && nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && o == this)
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject Net => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        // The server owns everything spawned here.
        public bool IsOwner => IsServer;
        public bool IsSpawned => Net != null && Net.IsSpawned;
        public ulong NetworkObjectId => Net != null ? Net.NetworkObjectId : 0;
        public virtual void OnDestroy() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // A sent message: its name, bytes and destination (null for every client).
        public sealed class Message
        {
            public string Name;
            public ulong? Destination;
            public byte[] Bytes;
        }

        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public List<Message> Outbox { get; } = new List<Message>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// Both sends only append to Outbox and ignore networkDelivery.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Outbox.Add(new Message { Name = messageName, Bytes = messageStream.ToArray() });

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Outbox.Add(new Message { Name = messageName, Destination = clientId, Bytes = messageStream.ToArray() });

        // Host's part: a message arriving from senderClientId.
        public void Deliver(string name, ulong senderClientId, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate h)) h(senderClientId, new FastBufferReader(bytes, Allocator.Temp));
        }
    }

    // The bytes live in a shared buffer, so copies of the struct (as in a using block) see the
    // same position.
    internal sealed class ByteBuffer
    {
        internal byte[] Data;
        internal int Position;
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly ByteBuffer buffer;

        /// <summary>
        /// The allocator and maxSize are ignored: the buffer is a managed array of exactly size
        /// bytes that never grows, while Netcode lets a writer grow up to maxSize.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new ByteBuffer { Data = new byte[size] }; }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int n = size < 0 ? value.Length : size;
            if (buffer.Position + n > buffer.Data.Length) throw new OverflowException("Writing past the end of the buffer.");
            Array.Copy(value, offset, buffer.Data, buffer.Position, n);
            buffer.Position += n;
        }

        internal byte[] ToArray() { var d = new byte[buffer.Position]; Array.Copy(buffer.Data, d, d.Length); return d; }
        /// <summary>
        /// Empty here since the bytes are managed; Netcode's Dispose frees the native allocation.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly ByteBuffer buffer;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            this.buffer = new ByteBuffer { Data = new byte[length < 0 ? buffer.Length - offset : length] };
            Array.Copy(buffer, offset, this.buffer.Data, 0, this.buffer.Data.Length);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (buffer.Position + size > buffer.Data.Length) throw new OverflowException("Reading past the end of the buffer.");
            Array.Copy(buffer.Data, buffer.Position, value, offset, size);
            buffer.Position += size;
        }

        public void Dispose() { }
    }
}
