// Stand-in for the engine's netcode package (Unity.Netcode) and Unity.Collections' Allocator: a
// host and remote clients exchanging byte packets that the launcher carries between the peers.
// Spawns, despawns, variable changes, ownership changes and named messages travel in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }
    public interface INetworkSerializeByMemcpy { }

    public struct NetworkTime
    {
        public double Time;
        public NetworkTime(double time) { Time = time; }
    }

    public sealed class NetworkClient
    {
        public ulong ClientId;
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        /// <summary>
        /// The size and allocator are ignored and the stream grows as needed, so writing past size
        /// never throws here. Unity's writer differs: its WriteValueSafe throws OverflowException
        /// once its capacity is used up.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) { stream = new MemoryStream(Math.Max(size, 0)); }
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }
        public byte[] ToArray() => stream.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        private int position;
        public FastBufferReader(byte[] data) { this.data = data; }
        public bool TryBeginRead(int bytes) => bytes >= 0 && position + bytes <= data.Length;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(position, size));
            position += size;
        }
    }

    public static class NetworkVariableSerializationTypes
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void InitializeSerializer_UnmanagedByMemcpy<T>() where T : unmanaged => Registered.Add(typeof(T));
        public static void InitializeEqualityChecker_UnmanagedValueEquals<T>() where T : unmanaged { }
        public static void InitializeEqualityChecker_UnmanagedIEquatable<T>() where T : unmanaged, IEquatable<T> { }
    }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Owner;
        public string Name { get; internal set; }
        public void Initialize(NetworkBehaviour behaviour) => Owner = behaviour;
        internal abstract byte[] Serialize();
        internal abstract void Deserialize(byte[] data, bool raise);
    }

    public class NetworkVariable<T> : NetworkVariableBase where T : unmanaged
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        private T value;
        private readonly NetworkVariableWritePermission write;
        public OnValueChangedDelegate OnValueChanged;

        /// <summary>
        /// readPerm is dropped, so every client receives the value, unlike Unity, where Owner read
        /// permission sends it only to the owner.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
            write = writePerm;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Owner && Owner.IsSpawned && write == NetworkVariableWritePermission.Server && !Owner.IsServer)
                    throw new InvalidOperationException($"Client is not allowed to write to the NetworkVariable {Name}");
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                if (!Owner || !Owner.IsSpawned) return;
                OnValueChanged?.Invoke(previous, value);
                // Each change goes out at once, unlike Unity, which collects dirty variables and
                // sends them on its network tick.
                Owner.NetworkManager.SendVariable(Owner, this);
            }
        }

        internal override byte[] Serialize()
        {
            if (!typeof(T).IsPrimitive && !typeof(INetworkSerializeByMemcpy).IsAssignableFrom(typeof(T))
                && !NetworkVariableSerializationTypes.Registered.Contains(typeof(T)))
                throw new InvalidOperationException("No serializer for " + typeof(T));
            T copy = value;
            return MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray();
        }

        internal override void Deserialize(byte[] data, bool raise)
        {
            T previous = value;
            value = MemoryMarshal.Read<T>(data);
            if (raise && !EqualityComparer<T>.Default.Equals(previous, value)) OnValueChanged?.Invoke(previous, value);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private bool variablesReady;
        [NonSerialized] private NetworkObject ownObject;
        protected readonly List<NetworkVariableBase> NetworkVariableFields = new();

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => ownObject ? ownObject : ownObject = GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public bool IsHost => NetworkManager && NetworkManager.IsHost;
        public bool IsOwner => NetworkManager && IsSpawned && OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        public virtual void OnDestroy() { }

        protected virtual void __initializeVariables() { }
        protected void __nameNetworkVariable(NetworkVariableBase variable, string name) => variable.Name = name;

        internal List<NetworkVariableBase> Variables
        {
            get
            {
                if (!variablesReady) { variablesReady = true; __initializeVariables(); }
                return NetworkVariableFields;
            }
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public bool DontDestroyWithOwner;
        public bool AutoObjectParentSync = true;
        [NonSerialized] internal bool isPlayerObject, spawning;
        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }

        internal NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        /// <summary>
        /// destroyWithScene is passed on but never used, unlike Unity, where it decides whether a
        /// scene unload destroys the object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) { isPlayerObject = true; SpawnWithOwnership(clientId, destroyWithScene); }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!manager || !manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            manager.Register(this, manager.NextObjectId++, clientId);
            spawning = true;
            try { foreach (NetworkBehaviour behaviour in Behaviours) behaviour.OnNetworkSpawn(); }
            finally { spawning = false; }
            if (IsSpawned) manager.SendSpawn(this, null);
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!manager || !manager.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            ulong id = NetworkObjectId;
            manager.Unregister(this);
            manager.Broadcast(NetworkManager.Kind.Despawn, w => { w.Write(id); w.Write(destroy); });
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!manager || !manager.IsServer) throw new InvalidOperationException("Only the server can change ownership");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            manager.SetOwner(this, newOwnerClientId);
            ulong id = NetworkObjectId;
            manager.Broadcast(NetworkManager.Kind.Ownership, w => { w.Write(id); w.Write(newOwnerClientId); });
        }

        /// <summary>With automatic parent sync, the server carries a reparenting to the clients.</summary>
        private void OnTransformParentChanged()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!AutoObjectParentSync || !IsSpawned || !manager || !manager.IsServer) return;
            NetworkObject parent = transform.parent ? transform.parent.GetComponentInParent<NetworkObject>() : null;
            ulong id = NetworkObjectId, parentId = parent && parent.IsSpawned ? parent.NetworkObjectId : 0;
            manager.Broadcast(NetworkManager.Kind.Parent, w => { w.Write(id); w.Write(parentId); });
        }

        private void OnDestroy()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (IsSpawned && manager && manager.IsServer && !manager.ShutdownInProgress) Despawn(false);
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager ??= NetworkManager.Singleton;
            networkObject = null;
            return networkManager && networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            // networkDelivery is ignored: every message is queued in order like the other packets,
            // unlike Unity, which applies the chosen delivery mode.
            manager.Send(clientId, NetworkManager.Kind.Named, w => { w.Write(messageName); w.Write(payload.Length); w.Write(payload); });
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong client in clientIds) SendNamedMessage(messageName, client, messageStream, networkDelivery);
        }

        internal void Receive(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        internal enum Kind : byte { Hello, Welcome, Spawn, Despawn, Variable, Ownership, Parent, Named, Bye }
        public const ulong ServerClientId = 0;
        /// <summary>Packets waiting for the launcher to carry them: (destination client, bytes).</summary>
        private static readonly List<(ulong To, byte[] Data)> Outbox = new();
        private static readonly Queue<byte[]> Inbox = new();
        internal static readonly List<GameObject> Prefabs = new();
        private readonly Dictionary<ulong, NetworkClient> clients = new();
        private double clockOffset;
        internal ulong NextObjectId = 1;
        private ulong nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

        public Dictionary<ulong, NetworkClient> ConnectedClients
            => IsServer ? clients : throw new InvalidOperationException("ConnectedClients should only be accessed on server.");
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? clients.Keys.ToList() : IsConnectedClient ? new List<ulong> { ServerClientId, LocalClientId } : new List<ulong>();
        public NetworkTime ServerTime => new(Time.timeAsDouble + clockOffset);

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void OnDestroy() { if (Singleton == this) Singleton = null; }

        public void AddNetworkPrefab(GameObject prefab) => RegisterPrefab(prefab);

        internal static void RegisterPrefab(GameObject prefab)
        {
            NetworkObject network = prefab.GetComponent<NetworkObject>();
            if (!network) throw new InvalidOperationException("A network prefab needs a NetworkObject");
            uint hash = 2166136261;
            // The hash comes only from the prefab's name, so two prefabs sharing a name get the
            // same hash, unlike Unity, which assigns it per prefab asset.
            foreach (char c in prefab.name) hash = (hash ^ c) * 16777619;
            network.GlobalObjectIdHash = hash;
            if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
        }

        public bool StartHost()
        {
            // Always succeeds here, with no transport, whereas Unity's StartHost returns false
            // when the host cannot start.
            IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            clients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            IsClient = IsListening = true;
            Send(ServerClientId, Kind.Hello, _ => { });
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            if (!IsServer) Send(ServerClientId, Kind.Bye, _ => { });
            foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.ToArray())
            {
                Unregister(spawned);
                Destroy(spawned.gameObject);
            }
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            clients.Clear();
            ShutdownInProgress = false;
        }

        /// <summary>Takes the packets that the launcher carries to the other peers.</summary>
        public static (ulong To, byte[] Data)[] TakeOutgoing()
        {
            var packets = Outbox.ToArray();
            Outbox.Clear();
            return packets;
        }

        /// <summary>Hands a packet from another peer to this one; it is read at the start of the next frame.</summary>
        public static void Deliver(byte[] packet) => Inbox.Enqueue(packet);

        internal void Send(ulong to, Kind kind, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)kind);
                writer.Write(LocalClientId);
                body(writer);
            }
            bool local = IsServer ? to == ServerClientId : IsConnectedClient && to == LocalClientId;
            if (local) Inbox.Enqueue(stream.ToArray());
            else Outbox.Add((to, stream.ToArray()));
        }

        /// <summary>From the server to every connected remote client.</summary>
        internal void Broadcast(Kind kind, Action<BinaryWriter> body)
        {
            foreach (ulong client in clients.Keys.ToArray()) if (client != ServerClientId) Send(client, kind, body);
        }

        internal void Register(NetworkObject network, ulong id, ulong owner)
        {
            network.NetworkObjectId = id;
            network.OwnerClientId = owner;
            network.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = network;
            foreach (NetworkBehaviour behaviour in network.Behaviours) _ = behaviour.Variables;
        }

        internal void Unregister(NetworkObject network)
        {
            foreach (NetworkBehaviour behaviour in network.Behaviours) behaviour.OnNetworkDespawn();
            network.IsSpawned = false;
            SpawnManager.SpawnedObjects.Remove(network.NetworkObjectId);
        }

        internal void SetOwner(NetworkObject network, ulong owner)
        {
            ulong previous = network.OwnerClientId;
            network.OwnerClientId = owner;
            foreach (NetworkBehaviour behaviour in network.Behaviours)
            {
                if (previous == LocalClientId && owner != LocalClientId) behaviour.OnLostOwnership();
                if (owner == LocalClientId && previous != LocalClientId) behaviour.OnGainedOwnership();
            }
        }

        internal void SendSpawn(NetworkObject network, ulong? only)
        {
            NetworkBehaviour[] behaviours = network.Behaviours;
            void Body(BinaryWriter w)
            {
                w.Write(network.GlobalObjectIdHash); w.Write(network.NetworkObjectId); w.Write(network.OwnerClientId);
                w.Write(network.isPlayerObject); w.Write(network.DontDestroyWithOwner);
                Vector3 p = network.transform.position; Quaternion r = network.transform.rotation;
                foreach (float f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w }) w.Write(f);
                foreach (NetworkBehaviour behaviour in behaviours)
                    foreach (NetworkVariableBase variable in behaviour.Variables)
                    {
                        byte[] data = variable.Serialize();
                        w.Write(data.Length); w.Write(data);
                    }
            }
            if (only.HasValue) Send(only.Value, Kind.Spawn, Body);
            else Broadcast(Kind.Spawn, Body);
        }

        internal void SendVariable(NetworkBehaviour owner, NetworkVariableBase variable)
        {
            NetworkObject network = owner.NetworkObject;
            // Only the server sends, so a client writing a variable with Owner write permission
            // changes just its own copy. Unity instead carries owner writes to the server and the
            // other clients.
            if (!IsServer || network.spawning) return;
            int behaviour = Array.IndexOf(network.Behaviours, owner), index = owner.Variables.IndexOf(variable);
            byte[] data = variable.Serialize();
            ulong id = network.NetworkObjectId;
            Broadcast(Kind.Variable, w => { w.Write(id); w.Write(behaviour); w.Write(index); w.Write(data.Length); w.Write(data); });
        }

        internal void Receive()
        {
            while (Inbox.Count > 0)
            {
                using var reader = new BinaryReader(new MemoryStream(Inbox.Dequeue()));
                var kind = (Kind)reader.ReadByte();
                ulong sender = reader.ReadUInt64();
                if (!IsListening) continue;
                try { Handle(kind, sender, reader); }
                catch (Exception error) { Debug.LogException(error); }
            }
        }

        private void Handle(Kind kind, ulong sender, BinaryReader reader)
        {
            NetworkObject found;
            switch (kind)
            {
                case Kind.Hello when IsServer:
                    ulong client = nextClientId++;
                    clients[client] = new NetworkClient { ClientId = client };
                    double now = Time.timeAsDouble;
                    Send(client, Kind.Welcome, w => { w.Write(client); w.Write(now); });
                    foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId).ToArray())
                        SendSpawn(spawned, client);
                    OnClientConnectedCallback?.Invoke(client);
                    break;
                case Kind.Welcome:
                    LocalClientId = reader.ReadUInt64();
                    // The offset is set once from the welcome packet, with no allowance for travel
                    // time, unlike Unity, which keeps adjusting server time from measured round
                    // trips.
                    clockOffset = reader.ReadDouble() - Time.timeAsDouble;
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Kind.Spawn when !IsServer:
                    uint hash = reader.ReadUInt32();
                    ulong id = reader.ReadUInt64(), owner = reader.ReadUInt64();
                    bool player = reader.ReadBoolean(), keep = reader.ReadBoolean();
                    float[] pose = Enumerable.Range(0, 7).Select(_ => reader.ReadSingle()).ToArray();
                    GameObject prefab = Prefabs.Find(p => p.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
                    if (!prefab) throw new InvalidOperationException("Unknown network prefab " + hash);
                    GameObject instance = Instantiate(prefab, new Vector3(pose[0], pose[1], pose[2]), new Quaternion(pose[3], pose[4], pose[5], pose[6]));
                    NetworkObject network = instance.GetComponent<NetworkObject>();
                    network.isPlayerObject = player;
                    network.DontDestroyWithOwner = keep;
                    foreach (NetworkBehaviour behaviour in network.Behaviours)
                        foreach (NetworkVariableBase variable in behaviour.Variables)
                            variable.Deserialize(reader.ReadBytes(reader.ReadInt32()), false);
                    Register(network, id, owner);
                    foreach (NetworkBehaviour behaviour in network.Behaviours) behaviour.OnNetworkSpawn();
                    break;
                case Kind.Despawn when !IsServer:
                    if (!SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out found)) break;
                    bool destroy = reader.ReadBoolean();
                    Unregister(found);
                    if (destroy) Destroy(found.gameObject);
                    break;
                case Kind.Variable when !IsServer:
                    if (!SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out found)) break;
                    NetworkBehaviour target = found.Behaviours[reader.ReadInt32()];
                    NetworkVariableBase changed = target.Variables[reader.ReadInt32()];
                    changed.Deserialize(reader.ReadBytes(reader.ReadInt32()), true);
                    break;
                case Kind.Ownership when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out found)) SetOwner(found, reader.ReadUInt64());
                    break;
                case Kind.Parent when !IsServer:
                    if (!SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out found)) break;
                    SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out NetworkObject parent);
                    found.transform.SetParent(parent ? parent.transform : null, true);
                    break;
                case Kind.Named:
                    string name = reader.ReadString();
                    CustomMessagingManager.Receive(sender, name, reader.ReadBytes(reader.ReadInt32()));
                    break;
                case Kind.Bye when IsServer:
                    DisconnectClient(sender);
                    break;
            }
        }

        /// <summary>The server drops a client: its player object goes, and so does what it owned unless kept.</summary>
        public void DisconnectClient(ulong clientId)
        {
            // Nothing is sent to the dropped client, so it stays connected on its side, unlike
            // Unity, whose DisconnectClient also closes that client's connection.
            if (!clients.Remove(clientId)) return;
            foreach (NetworkObject owned in SpawnManager.SpawnedObjects.Values.Where(o => o.OwnerClientId == clientId).ToArray())
            {
                if (owned.isPlayerObject || !owned.DontDestroyWithOwner) owned.Despawn(true);
                else owned.ChangeOwnership(ServerClientId);
            }
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }
}
