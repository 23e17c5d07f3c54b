// Stand-in for Unity Netcode for GameObjects and Unity.Collections: a host or client session,
// network prefabs, spawning with ids, ownership, byte-exact buffers and named messages. The
// transport is an in-process wire: a message sent to another client id waits there until the
// host's part calls Receive on the receiving session, which hands it to that session's handler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Imitates a Netcode session in one process: sends queue packets on the shared Wire until
    /// Receive on the addressed session runs its handlers, and spawning only numbers objects
    /// locally.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] _buf;
        private readonly int _max;
        public int Length { get; private set; }

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _buf = new byte[Math.Max(1, size)];
            _max = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (Length + n > _max) throw new OverflowException("Writing past the end of the buffer");
            if (Length + n > _buf.Length) Array.Resize(ref _buf, Math.Min(_max, Math.Max(Length + n, _buf.Length * 2)));
            T v = value;
            MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref v, 1)).CopyTo(_buf.AsSpan(Length));
            Length += n;
        }

        public byte[] ToArray() => _buf.Take(Length).ToArray();
        /// <summary>
        /// Dispose frees nothing and the allocator is ignored, whereas the real writer holds and
        /// releases native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _data;
        private int _pos;
        public FastBufferReader(byte[] data) { _data = data; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (_pos + n > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = default;
            _data.AsSpan(_pos, n).CopyTo(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
            _pos += n;
        }
    }

    public class NetworkPrefab { public GameObject Prefab; }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> _list = new();
        public IReadOnlyList<NetworkPrefab> Prefabs => _list;
        public void Add(NetworkPrefab p) => _list.Add(p);
    }

    public class NetworkConfig { public NetworkPrefabs Prefabs = new(); }

    public class NetworkSpawnManager
    {
        internal ulong nextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private static NetworkManager _singleton;
        private readonly List<ulong> _clients = new();

        public static NetworkManager Singleton => _singleton != null ? _singleton : null;
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkConfig NetworkConfig { get; } = new();
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;

        private void Awake() => _singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        public bool StartHost() => Begin(true, ServerClientId);

        /// <summary>Starts a client session; the client id is what the host would assign.</summary>
        public bool StartClient(ulong localClientId = 1) => Begin(false, localClientId);

        /// <summary>
        /// Nothing is sent or awaited. Netcode's client gets its id from the server after
        /// connecting, while here the caller picks it.
        /// </summary>
        private bool Begin(bool host, ulong id)
        {
            _singleton = this;
            IsServer = IsHost = host;
            IsClient = IsListening = true;
            LocalClientId = id;
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            _clients.Clear();
            _clients.Add(ServerClientId);
            if (!host) _clients.Add(id);
            return true;
        }

        /// <summary>On the host: a client joins the session.</summary>
        public void ConnectClient(ulong clientId) { if (!_clients.Contains(clientId)) _clients.Add(clientId); }

        /// <summary>
        /// Spawned objects stay in SpawnManager here, whereas Netcode's shutdown despawns and
        /// destroys them.
        /// </summary>
        public void Shutdown()
        {
            IsServer = IsHost = IsClient = IsListening = false;
            _clients.Clear();
        }

        private void OnDestroy() { if (_singleton == this) _singleton = null; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public sealed class Packet
        {
            public ulong From, To;
            public string Name;
            public byte[] Bytes;
        }

        /// <summary>Messages sent and not yet received, across sessions.</summary>
        public static readonly List<Packet> Wire = new();
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        private readonly NetworkManager _nm;

        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public IReadOnlyCollection<string> Handlers => _handlers.Keys;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored, so every message is kept in order whatever its
        /// channel.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter w, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => Wire.Add(new Packet { From = _nm.LocalClientId, To = clientId, Name = name, Bytes = w.ToArray() });

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter w, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong c in clientIds) SendNamedMessage(name, c, w, delivery);
        }

        /// <summary>Hands every waiting message for this session's client to its handler; a name
        /// with no handler here is dropped. Returns how many were handled.</summary>
        public int Receive()
        {
            int handled = 0;
            for (Packet p; (p = Wire.FirstOrDefault(x => x.To == _nm.LocalClientId)) != null;)
            {
                Wire.Remove(p);
                if (!_handlers.TryGetValue(p.Name, out var h)) continue;
                h(p.From, new FastBufferReader(p.Bytes));
                handled++;
            }
            return handled;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;

        // On a client the host's part spawns the mirrored copy itself, in the host's order.
        public void Spawn(bool destroyWithScene = false)
        {
            // There is no server check here, unlike Netcode, which throws NotServerException on a
            // client. destroyWithScene is ignored and no spawn message goes out.
            var nm = NetworkManager.Singleton;
            NetworkObjectId = nm.SpawnManager.nextId++;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Netcode lets only the server change ownership, but here any caller sets it.
        /// </summary>
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;

        private void OnDestroy()
        {
            var nm = NetworkManager.Singleton;
            if (IsSpawned && nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && o == this)
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }

        internal override void Cloned() { IsSpawned = false; NetworkObjectId = 0; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        /// <summary>
        /// Netcode throws ArgumentNullException for null and ArgumentException for an unspawned
        /// object. Here only null throws, as NullReferenceException.
        /// </summary>
        public NetworkObjectReference(NetworkObject o) { NetworkObjectId = o.NetworkObjectId; }
        public bool TryGet(out NetworkObject o, NetworkManager nm = null)
        {
            nm ??= NetworkManager.Singleton;
            o = null;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out o);
        }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
    }
}
