// Stand-in for Unity Netcode for GameObjects: a NetworkManager as host or client whose wire is
// in memory (the example links the peers' Transport and Deliver), named messages over bytes,
// and spawns replicated to clients by GlobalObjectIdHash with the host's id and world pose.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId;
        public bool IsOwner => NetworkManager.Singleton && NetworkManager.Singleton.LocalClientId == OwnerClientId;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }

        /// <summary>
        /// Any peer can spawn here, and destroyWithScene is ignored; Netcode throws when a client
        /// calls Spawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.Spawn(this);

        /// <summary>
        /// destroy is ignored and the object is always destroyed; Netcode keeps the GameObject when
        /// destroy is false.
        /// </summary>
        public void Despawn(bool destroy = true) => NetworkManager.Singleton.Despawn(this);
    }

    public struct NetworkObjectReference
    {
        private readonly ulong id;
        public NetworkObjectReference(NetworkObject networkObject) => id = networkObject.NetworkObjectId;
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            return NetworkManager.Singleton && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject) && networkObject;
        }
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkClient { }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        public FastBufferWriter(int size, Allocator allocator) => stream = new MemoryStream(size);

        /// <summary>
        /// The stream grows past the size given; Netcode's writer made with only a size throws
        /// OverflowException when a Safe write does not fit.
        /// </summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged =>
            stream.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

        public void WriteBytesSafe(byte[] value, int size) => stream.Write(value, 0, size);

        internal byte[] ToArray() => stream.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly byte[] data;
        internal FastBufferReader(byte[] data) { this.data = data; Position = 0; }
        public int Length => data.Length;
        public int Position { get; private set; }

        public bool TryBeginRead(int bytes) => Position + bytes <= data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(data.AsSpan(Position));
            Position += Unsafe.SizeOf<T>();
        }

        public void ReadBytesSafe(ref byte[] value, int size)
        {
            Array.Copy(data, Position, value, 0, size);
            Position += size;
        }
    }

    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager network;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager network) => this.network = network;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) =>
            network.Send(clientId, NetworkManager.Named, w => { w.Write(messageName); var bytes = messageStream.ToArray(); w.Write(bytes.Length); w.Write(bytes); });
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const byte Connect = 0, Approved = 1, Named = 2, Spawned = 3, Despawned = 4, Bye = 5;

        /// <summary>Network prefabs registered in this game instance, found by their hash.</summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        public static NetworkManager Singleton { get; private set; }

        /// <summary>The wire: (to, frame). The example delivers each frame to the other peer's Deliver.</summary>
        public Action<ulong, byte[]> Transport;
        private readonly Queue<(ulong from, byte[] frame)> inbox = new Queue<(ulong, byte[])>();
        private readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        private ulong nextObjectId = 1;

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        /// <summary>
        /// Readable on any peer here, and empty on a client; Netcode throws when a client reads
        /// ConnectedClients.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clients.Keys.ToList();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            clients[ServerClientId] = new NetworkClient();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            Send(ServerClientId, Connect, w => { });
            return true;
        }

        /// <summary>A client leaves: the host is told, and this peer's replicas are gone.</summary>
        public void Shutdown()
        {
            // A host returns at once in this stub and stays listening; Netcode's Shutdown also
            // stops a host.
            if (IsServer || !IsListening) return;
            Send(ServerClientId, Bye, w => { });
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            foreach (var replica in SpawnManager.SpawnedObjects.Values) Destroy(replica.gameObject);
            SpawnManager.SpawnedObjects.Clear();
            IsListening = IsConnectedClient = false;
        }

        public void Deliver(ulong from, byte[] frame) => inbox.Enqueue((from, frame));

        internal void Send(ulong to, byte kind, Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream)) { w.Write(kind); write(w); }
            Transport?.Invoke(to, stream.ToArray());
        }

        internal void Spawn(NetworkObject networkObject)
        {
            networkObject.NetworkObjectId = nextObjectId++;
            networkObject.IsSpawned = true;
            SpawnManager.SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
            foreach (var client in clients.Keys.Where(id => id != LocalClientId)) SendSpawn(client, networkObject);
        }

        internal void Despawn(NetworkObject networkObject)
        {
            SpawnManager.SpawnedObjects.Remove(networkObject.NetworkObjectId);
            networkObject.IsSpawned = false;
            foreach (var client in clients.Keys.Where(id => id != LocalClientId))
                Send(client, Despawned, w => w.Write(networkObject.NetworkObjectId));
            Destroy(networkObject.gameObject);
        }

        private void SendSpawn(ulong client, NetworkObject networkObject)
        {
            var t = networkObject.transform;
            Send(client, Spawned, w =>
            {
                w.Write(networkObject.GlobalObjectIdHash);
                w.Write(networkObject.NetworkObjectId);
                foreach (var f in new[] { t.position.x, t.position.y, t.position.z, t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w })
                    w.Write(f);
            });
        }

        private void Update()
        {
            while (IsListening && inbox.Count > 0)
            {
                var (from, frame) = inbox.Dequeue();
                using var r = new BinaryReader(new MemoryStream(frame));
                switch (r.ReadByte())
                {
                    case Connect when IsServer:
                        clients[from] = new NetworkClient();
                        Send(from, Approved, w => w.Write(from));
                        foreach (var spawned in SpawnManager.SpawnedObjects.Values) SendSpawn(from, spawned);
                        OnClientConnectedCallback?.Invoke(from);
                        break;
                    case Approved:
                        LocalClientId = r.ReadUInt64();
                        IsConnectedClient = true;
                        OnClientConnectedCallback?.Invoke(LocalClientId);
                        break;
                    case Named:
                        string name = r.ReadString();
                        var payload = r.ReadBytes(r.ReadInt32());
                        if (CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                            handler(from, new FastBufferReader(payload));
                        break;
                    case Spawned:
                        uint hash = r.ReadUInt32();
                        ulong id = r.ReadUInt64();
                        var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        var q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        var prefab = Prefabs.FirstOrDefault(o => o.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
                        if (!prefab) { Debug.Log($"[Netcode] No network prefab with hash {hash}; object {id} not spawned."); break; }
                        var replica = Instantiate(prefab, p, q, null).GetComponent<NetworkObject>();
                        replica.NetworkObjectId = id;
                        replica.IsSpawned = true;
                        SpawnManager.SpawnedObjects[id] = replica;
                        break;
                    case Despawned:
                        if (SpawnManager.SpawnedObjects.Remove(r.ReadUInt64(), out var gone)) Destroy(gone.gameObject);
                        break;
                    case Bye when IsServer:
                        clients.Remove(from);
                        OnClientDisconnectCallback?.Invoke(from);
                        break;
                }
            }
        }
    }
}
