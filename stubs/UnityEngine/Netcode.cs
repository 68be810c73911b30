// Stand-in for Netcode for GameObjects (Unity.Netcode): in-process peers, named messages, byte buffers, network objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode;

public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
public enum RpcDelivery { Reliable, Unreliable }
public enum NetworkVariableReadPermission { Everyone, Owner }
public enum NetworkVariableWritePermission { Server, Owner }
public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

[AttributeUsage(AttributeTargets.Method)] public class RpcAttribute : Attribute { public RpcDelivery Delivery = RpcDelivery.Reliable; }
public class ServerRpcAttribute : RpcAttribute { public bool RequireOwnership = true; }
public class ClientRpcAttribute : RpcAttribute { }
public struct ServerRpcReceiveParams { public ulong SenderClientId; }
public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
public struct ClientRpcParams { public ClientRpcSendParams Send; }

// Little-endian bytes of unmanaged values, as NGO writes them. Copies of the struct share one buffer.
public struct FastBufferWriter : IDisposable
{
    sealed class Handle { internal byte[] buf; internal int pos, len, max; }
    readonly Handle h;
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { h = new Handle { buf = new byte[Math.Max(0, size)], max = Math.Max(size, maxSize) }; }
    public bool IsInitialized => h != null;
    public int Position => h.pos;
    public int Length => Math.Max(h.len, h.pos);
    public int Capacity => h.buf.Length;
    public int MaxCapacity => h.max;
    public void Seek(int where) { h.len = Length; h.pos = Math.Clamp(where, 0, h.buf.Length); }
    bool Ensure(int bytes, bool throwing)
    {
        int need = h.pos + bytes;
        if (need <= h.buf.Length) return true;
        if (need > h.max) { if (throwing) throw new OverflowException("Writing past the end of the buffer"); return false; }
        Array.Resize(ref h.buf, Math.Min(h.max, Math.Max(need, h.buf.Length * 2)));
        return true;
    }
    public bool TryBeginWrite(int bytes) => Ensure(bytes, false);
    public bool TryBeginWriteValue<T>(in T value) where T : unmanaged => Ensure(Unsafe.SizeOf<T>(), false);
    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        int n = Unsafe.SizeOf<T>();
        Ensure(n, true);
        MemoryMarshal.Write(h.buf.AsSpan(h.pos, n), in value);
        h.pos += n; h.len = Math.Max(h.len, h.pos);
    }
    public void WriteValue<T>(in T value) where T : unmanaged => WriteValueSafe(in value);
    // Strings: uint length, then UTF-16 code units (or one byte each).
    public void WriteValueSafe(string s, bool oneByteChars = false)
    {
        WriteValueSafe((uint)s.Length);
        foreach (var c in s) if (oneByteChars) WriteValueSafe((byte)c); else WriteValueSafe(c);
    }
    public void WriteValue(string s, bool oneByteChars = false) => WriteValueSafe(s, oneByteChars);
    public byte[] ToArray() { var r = new byte[Length]; Array.Copy(h.buf, r, r.Length); return r; }
    public void Dispose() { }
}

public struct FastBufferReader : IDisposable
{
    sealed class Handle { internal byte[] buf; internal int pos; }
    readonly Handle h;
    public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0, Allocator internalAllocator = Allocator.Temp) : this(writer.ToArray(), copyAllocator, length, offset) { }
    public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
    {
        int n = length < 0 ? buffer.Length - offset : length;
        var b = new byte[n];
        Array.Copy(buffer, offset, b, 0, n);
        h = new Handle { buf = b };
    }
    public bool IsInitialized => h != null;
    public int Length => h.buf.Length;
    public int Position => h.pos;
    public void Seek(int where) => h.pos = Math.Clamp(where, 0, h.buf.Length);
    public bool TryBeginRead(int bytes) => h.pos + bytes <= h.buf.Length;
    public bool TryBeginReadValue<T>(in T value) where T : unmanaged => TryBeginRead(Unsafe.SizeOf<T>());
    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        int n = Unsafe.SizeOf<T>();
        if (h.pos + n > h.buf.Length) throw new OverflowException("Reading past the end of the buffer");
        value = MemoryMarshal.Read<T>(h.buf.AsSpan(h.pos, n));
        h.pos += n;
    }
    public void ReadValue<T>(out T value) where T : unmanaged => ReadValueSafe(out value);
    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        ReadValueSafe(out uint n);
        var cs = new char[n];
        for (int i = 0; i < n; i++) if (oneByteChars) { ReadValueSafe(out byte b); cs[i] = (char)b; } else ReadValueSafe(out cs[i]);
        s = new string(cs);
    }
    public void ReadValue(out string s, bool oneByteChars = false) => ReadValueSafe(out s, oneByteChars);
    public byte[] ToArray() => (byte[])h.buf.Clone();
    public void Dispose() { }
}

// Named messages go at once to the peer with the given client id; the handler runs with that peer as Singleton.
public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
    readonly NetworkManager owner;
    readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
    internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }
    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        owner.Peer(clientId)?.CustomMessagingManager?.Receive(messageName, owner.LocalClientId, messageStream.ToArray());
    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        foreach (var id in clientIds.ToArray()) SendNamedMessage(messageName, id, messageStream, networkDelivery);
    }
    public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        SendNamedMessage(messageName, owner.ConnectedClientsIds, messageStream, networkDelivery);
    void Receive(string name, ulong sender, byte[] bytes)
    {
        if (!handlers.TryGetValue(name, out var handler)) return;
        var view = NetworkManager.Singleton;
        NetworkManager.SetSingleton(owner);
        try { handler(sender, new FastBufferReader(bytes, Allocator.Temp)); }
        catch (Exception e) { Debug.LogException(e); }
        finally { NetworkManager.SetSingleton(view); }
    }
}

public struct NetworkTime
{
    readonly double m_TimeSec;
    readonly uint m_TickRate;
    public NetworkTime(uint tickRate) : this(tickRate, 0) { }
    public NetworkTime(uint tickRate, double timeSec) { m_TickRate = tickRate; m_TimeSec = timeSec; }
    public double Time => m_TimeSec;
    public float TimeAsFloat => (float)m_TimeSec;
    public uint TickRate => m_TickRate;
    public int Tick => m_TickRate == 0 ? 0 : (int)(m_TimeSec * m_TickRate);
}

[Serializable] public class NetworkPrefab { public GameObject Prefab; }
[Serializable]
public class NetworkPrefabs
{
    public List<NetworkPrefab> m_Prefabs = new();
    public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;
    public void Add(NetworkPrefab networkPrefab) { if (networkPrefab != null && !Contains(networkPrefab.Prefab)) m_Prefabs.Add(networkPrefab); }
    public void Remove(NetworkPrefab prefab) => m_Prefabs.Remove(prefab);
    public void Remove(GameObject prefab) => m_Prefabs.RemoveAll(p => p.Prefab == prefab);
    public bool Contains(GameObject prefab) => m_Prefabs.Any(p => p.Prefab == prefab);
}
[Serializable]
public class NetworkConfig
{
    public NetworkPrefabs Prefabs = new();
    public GameObject PlayerPrefab;
    public uint TickRate = 30;
    public bool EnableSceneManagement = true;
}

public class NetworkClient
{
    public ulong ClientId;
    public NetworkObject PlayerObject;
    public List<NetworkObject> OwnedObjects = new();
    internal NetworkManager peer;
}

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    public readonly HashSet<NetworkObject> SpawnedObjectsList = new();
    internal ulong nextId = 1;
    public NetworkObject GetPlayerNetworkObject(ulong clientId) => SpawnedObjectsList.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == clientId);
    public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0);
}

// Each NetworkManager is a peer. Clients join the listening host in this process and share its spawned objects.
public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    static NetworkManager singleton;
    static readonly List<NetworkManager> servers = new();
    public static NetworkManager Singleton => singleton;
    // Stand-in only: sets which peer is this process's view.
    public static void SetSingleton(NetworkManager manager) => singleton = manager;
    public void SetSingleton() => singleton = this;

    public NetworkConfig NetworkConfig = new();
    [NonSerialized] readonly Dictionary<ulong, NetworkClient> clients = new();
    [NonSerialized] NetworkManager host;
    [NonSerialized] double startedAt;
    [NonSerialized] ulong nextClientId = 1;
    public bool IsServer { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsHost { get; private set; }
    public bool IsListening { get; private set; }
    public bool IsConnectedClient { get; private set; }
    public bool ShutdownInProgress => false;
    public ulong LocalClientId { get; private set; }
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; private set; }
    public NetworkClient LocalClient => (IsServer ? this : host)?.clients.GetValueOrDefault(LocalClientId);
    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;
    public event Action OnServerStarted;
    public event Action OnClientStarted;
    public event Action<bool> OnServerStopped;
    public event Action<bool> OnClientStopped;

    // Time since the host started listening, from the engine clock.
    public NetworkTime ServerTime => IsListening ? new NetworkTime(NetworkConfig.TickRate, Time.unscaledTimeAsDouble - (IsServer ? startedAt : host.startedAt)) : new NetworkTime(NetworkConfig.TickRate);
    public NetworkTime LocalTime => ServerTime;
    void RequireServer(string what) { if (!IsServer) throw new NotServerException($"{what} should only be accessed on server."); }
    public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients { get { RequireServer(nameof(ConnectedClients)); return clients; } }
    public IReadOnlyList<NetworkClient> ConnectedClientsList { get { RequireServer(nameof(ConnectedClientsList)); return clients.Values.ToList(); } }
    public IReadOnlyList<ulong> ConnectedClientsIds { get { RequireServer(nameof(ConnectedClientsIds)); return clients.Keys.ToList(); } }

    public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
    public void RemoveNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Remove(prefab);

    public bool StartHost() => Listen(true);
    public bool StartServer() => Listen(false);
    bool Listen(bool asHost)
    {
        if (IsListening) return false;
        IsServer = IsListening = true; IsClient = IsHost = IsConnectedClient = asHost;
        LocalClientId = ServerClientId; startedAt = Time.unscaledTimeAsDouble; nextClientId = 1;
        CustomMessagingManager = new(this); SpawnManager = new();
        clients.Clear();
        if (asHost) clients[ServerClientId] = new NetworkClient { ClientId = ServerClientId, peer = this };
        servers.Add(this);
        Fire(OnServerStarted);
        if (asHost) { Fire(OnClientStarted); Fire(OnClientConnectedCallback, ServerClientId); }
        foreach (var no in FindObjectsOfType<NetworkObject>()) if (!no.IsSpawned) no.SpawnInternal(this, ServerClientId, true, false);
        return true;
    }
    public bool StartClient()
    {
        if (IsListening) return false;
        var server = servers.FirstOrDefault(s => s != this && s.IsListening);
        if (server == null) { Debug.LogWarning("StartClient: no listening host in this process."); return false; }
        host = server;
        IsClient = IsListening = IsConnectedClient = true;
        LocalClientId = server.nextClientId++;
        CustomMessagingManager = new(this); SpawnManager = server.SpawnManager;
        server.clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId, peer = this };
        Fire(OnClientStarted);
        server.Fire(server.OnClientConnectedCallback, LocalClientId);
        Fire(OnClientConnectedCallback, LocalClientId);
        return true;
    }
    public void DisconnectClient(ulong clientId)
    {
        RequireServer(nameof(DisconnectClient));
        if (clientId == ServerClientId || !clients.TryGetValue(clientId, out var c)) return;
        clients.Remove(clientId);
        c.peer?.Drop(false);
        Fire(OnClientDisconnectCallback, clientId);
    }
    public void Shutdown(bool discardMessageQueue = false)
    {
        if (!IsListening) return;
        if (IsServer)
        {
            foreach (var c in clients.Values.ToList()) if (c.peer != this) c.peer?.Drop(true);
            foreach (var no in SpawnManager.SpawnedObjectsList.ToList()) no.DespawnInternal(false);
            clients.Clear(); servers.Remove(this);
            bool wasHost = IsHost;
            Drop(false);
            Fire(OnServerStopped, wasHost);
            if (wasHost) Fire(OnClientStopped, true);
        }
        else
        {
            var server = host;
            if (server != null && server.clients.Remove(LocalClientId)) server.Fire(server.OnClientDisconnectCallback, LocalClientId);
            Drop(false);
            Fire(OnClientStopped, false);
        }
    }
    void Drop(bool dropped)
    {
        ulong id = LocalClientId;
        IsServer = IsClient = IsHost = IsListening = IsConnectedClient = false;
        host = null; LocalClientId = 0;
        CustomMessagingManager = null; SpawnManager = null;
        if (dropped) { Fire(OnClientDisconnectCallback, id); Fire(OnClientStopped, false); }
    }
    // The peer a message to clientId reaches: the server for id 0, else (from the server) that client.
    internal NetworkManager Peer(ulong clientId)
    {
        if (!IsListening) return null;
        var server = IsServer ? this : host;
        if (server == null || !server.IsListening) return null;
        if (clientId == ServerClientId) return server;
        if (!IsServer && clientId != LocalClientId) return null;
        return server.clients.TryGetValue(clientId, out var c) ? c.peer : null;
    }
    internal bool Owns(ulong clientId, out NetworkClient client) => clients.TryGetValue(clientId, out client);
    // In-scene NetworkObjects of a scene loaded while a server listens are spawned, as NGO does.
    internal static void SceneLoaded(SceneData scene)
    {
        foreach (var server in servers.ToArray())
            foreach (var root in scene.roots.ToArray())
                foreach (var no in root.GetComponentsInChildren<NetworkObject>())
                    if (!no.IsSpawned) no.SpawnInternal(server, ServerClientId, true, false);
    }
    void Fire(Action a) { try { a?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
    void Fire<T>(Action<T> a, T v) { try { a?.Invoke(v); } catch (Exception e) { Debug.LogException(e); } }
    void OnEnable() { if (singleton == null) singleton = this; }
    void OnDestroy() { Shutdown(); if (singleton == this) singleton = null; }
}

public sealed class NetworkObject : MonoBehaviour
{
    [NonSerialized] ulong m_Id, m_Owner;
    [NonSerialized] bool m_Spawned, m_Player;
    [NonSerialized] NetworkManager m_SpawnedBy;
    public uint GlobalObjectIdHash;
    public bool DontDestroyWithOwner;
    public bool AutoObjectParentSync = true;
    public uint PrefabIdHash => GlobalObjectIdHash;
    public ulong NetworkObjectId => m_Id;
    public ulong OwnerClientId => m_Owner;
    public bool IsSpawned => m_Spawned;
    public bool IsPlayerObject => m_Player;
    public bool? IsSceneObject { get; internal set; }
    public bool DestroyWithScene { get; set; }
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsOwner => NetworkManager.Singleton != null && m_Owner == NetworkManager.Singleton.LocalClientId;
    public bool IsLocalPlayer => m_Player && IsOwner;
    public bool IsOwnedByServer => m_Owner == NetworkManager.ServerClientId;

    public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.Singleton, NetworkManager.ServerClientId, destroyWithScene, false);
    public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(NetworkManager.Singleton, clientId, destroyWithScene, false);
    public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(NetworkManager.Singleton, clientId, destroyWithScene, true);
    IEnumerable<NetworkBehaviour> Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this);
    internal void SpawnInternal(NetworkManager nm, ulong owner, bool destroyWithScene, bool player)
    {
        if (nm == null || !nm.IsServer || !nm.IsListening) throw new NotServerException("Only server can spawn NetworkObjects");
        if (m_Spawned) throw new SpawnStateException("Object is already spawned");
        m_SpawnedBy = nm; m_Id = nm.SpawnManager.nextId++; m_Owner = owner; m_Spawned = true; m_Player = player;
        DestroyWithScene = destroyWithScene;
        nm.SpawnManager.SpawnedObjects[m_Id] = this; nm.SpawnManager.SpawnedObjectsList.Add(this);
        if (nm.Owns(owner, out var c)) { c.OwnedObjects.Add(this); if (player) c.PlayerObject = this; }
        foreach (var b in Behaviours) Safe(b.OnNetworkSpawn);
    }
    public void Despawn(bool destroy = true)
    {
        if (!m_Spawned) throw new SpawnStateException("Object is not spawned");
        if (NetworkManager.Singleton is not { IsServer: true }) throw new NotServerException("Only server can despawn objects");
        DespawnInternal(destroy);
    }
    internal void DespawnInternal(bool destroy)
    {
        if (!m_Spawned) return;
        var sm = m_SpawnedBy?.SpawnManager;
        if (sm != null) { sm.SpawnedObjects.Remove(m_Id); sm.SpawnedObjectsList.Remove(this); }
        if (m_SpawnedBy != null && m_SpawnedBy.Owns(m_Owner, out var c)) { c.OwnedObjects.Remove(this); if (c.PlayerObject == this) c.PlayerObject = null; }
        m_Spawned = false;
        foreach (var b in Behaviours) Safe(b.OnNetworkDespawn);
        if (destroy) Destroy(gameObject);
    }
    public void ChangeOwnership(ulong newOwnerClientId)
    {
        if (!m_Spawned) throw new SpawnStateException("Object is not spawned");
        if (m_SpawnedBy.Owns(m_Owner, out var old)) old.OwnedObjects.Remove(this);
        foreach (var b in Behaviours) Safe(b.OnLostOwnership);
        m_Owner = newOwnerClientId;
        if (m_SpawnedBy.Owns(m_Owner, out var now)) now.OwnedObjects.Add(this);
        foreach (var b in Behaviours) Safe(b.OnGainedOwnership);
    }
    public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);
    public bool TrySetParent(Transform parent, bool worldPositionStays = true)
    {
        transform.SetParent(parent, worldPositionStays);
        var p = parent != null ? parent.GetComponentInParent<NetworkObject>() : null;
        foreach (var b in Behaviours) b.OnNetworkObjectParentChanged(p);
        return true;
    }
    public bool TrySetParent(GameObject parent, bool worldPositionStays = true) => TrySetParent(parent != null ? parent.transform : null, worldPositionStays);
    public bool TryRemoveParent(bool worldPositionStays = true) => TrySetParent((Transform)null, worldPositionStays);
    static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
    void OnDestroy() => DespawnInternal(false);
}

// IsServer/IsOwner etc. are answered from the Singleton peer's view.
public abstract class NetworkBehaviour : MonoBehaviour
{
    [NonSerialized] NetworkObject m_NetworkObject;
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public NetworkObject NetworkObject => m_NetworkObject != null ? m_NetworkObject : m_NetworkObject = GetComponentInParent<NetworkObject>(true);
    public bool HasNetworkObject => NetworkObject != null;
    public bool IsServer => NetworkManager.Singleton is { IsServer: true };
    public bool IsClient => NetworkManager.Singleton is { IsClient: true };
    public bool IsHost => NetworkManager.Singleton is { IsHost: true };
    public bool IsOwner => NetworkObject is { } o && o.IsOwner;
    public bool IsLocalPlayer => NetworkObject is { } o && o.IsLocalPlayer;
    public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
    public bool IsSpawned => NetworkObject is { } o && o.IsSpawned;
    public ulong OwnerClientId => NetworkObject is { } o ? o.OwnerClientId : 0;
    public ulong NetworkObjectId => NetworkObject is { } o ? o.NetworkObjectId : 0;
    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
    public virtual void OnGainedOwnership() { }
    public virtual void OnLostOwnership() { }
    public virtual void OnNetworkObjectParentChanged(NetworkObject parentNetworkObject) { }
    public virtual void OnDestroy() { }
}

[Serializable]
public class NetworkVariable<T>
{
    public delegate void OnValueChangedDelegate(T previousValue, T newValue);
    [NonSerialized] public OnValueChangedDelegate OnValueChanged;
    [SerializeField] T m_InternalValue;
    public NetworkVariableReadPermission ReadPerm;
    public NetworkVariableWritePermission WritePerm;
    public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
    { m_InternalValue = value; ReadPerm = readPerm; WritePerm = writePerm; }
    public virtual T Value
    {
        get => m_InternalValue;
        set { if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return; var prev = m_InternalValue; m_InternalValue = value; OnValueChanged?.Invoke(prev, value); }
    }
}

// Holds only the object id, so it writes as 8 bytes like NGO's.
public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
{
    ulong m_NetworkObjectId;
    public ulong NetworkObjectId { get => m_NetworkObjectId; internal set => m_NetworkObjectId = value; }
    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
        m_NetworkObjectId = networkObject.NetworkObjectId;
    }
    public NetworkObjectReference(GameObject gameObject) : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() ?? throw new ArgumentException("Cannot create NetworkObjectReference from GameObject without a NetworkObject component.") : throw new ArgumentNullException(nameof(gameObject))) { }
    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
    {
        networkObject = Resolve(this, networkManager);
        return networkObject != null;
    }
    static NetworkObject Resolve(NetworkObjectReference r, NetworkManager nm)
    {
        nm ??= NetworkManager.Singleton;
        return nm?.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(r.m_NetworkObjectId, out var o) ? o : null;
    }
    public static implicit operator NetworkObject(NetworkObjectReference r) => Resolve(r, null);
    public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
    public static implicit operator GameObject(NetworkObjectReference r) => Resolve(r, null)?.gameObject;
    public static implicit operator NetworkObjectReference(GameObject g) => new(g);
    public bool Equals(NetworkObjectReference o) => m_NetworkObjectId == o.m_NetworkObjectId;
    public override bool Equals(object o) => o is NetworkObjectReference r && Equals(r);
    public override int GetHashCode() => m_NetworkObjectId.GetHashCode();
}
