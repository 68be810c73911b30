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

/// <summary>
/// Imitates Unity Netcode inside a single process. Each NetworkManager acts as a peer, and clients
/// attach to a listening host in the same process and use its spawn manager. Named messages are
/// passed straight to the receiving peer's handler. Buffers are managed byte arrays, not native
/// memory.
/// </summary>
public enum NetworkDelivery { Unreliable, UnreliableSequenced, ReliableSequenced }
public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

// Little-endian bytes of unmanaged values, as NGO writes them. Copies of the struct share one buffer.
public struct FastBufferWriter : IDisposable
{
    sealed class Handle { internal byte[] buf; internal int pos, len, max; }
    readonly Handle h;
    /// <summary>
    /// The allocator argument is ignored here because the buffer is always a managed array, whereas
    /// NGO allocates native memory with it.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { h = new Handle { buf = new byte[Math.Max(0, size)], max = Math.Max(size, maxSize) }; }
    public int Length => Math.Max(h.len, h.pos);
    bool Ensure(int bytes, bool throwing)
    {
        int need = h.pos + bytes;
        if (need <= h.buf.Length) return true;
        if (need > h.max) { if (throwing) throw new OverflowException("Writing past the end of the buffer"); return false; }
        Array.Resize(ref h.buf, Math.Min(h.max, Math.Max(need, h.buf.Length * 2)));
        return true;
    }
    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        int n = Unsafe.SizeOf<T>();
        Ensure(n, true);
        MemoryMarshal.Write(h.buf.AsSpan(h.pos, n), in value);
        h.pos += n; h.len = Math.Max(h.len, h.pos);
    }
    public byte[] ToArray() { var r = new byte[Length]; Array.Copy(h.buf, r, r.Length); return r; }
    /// <summary>
    /// Does nothing in this stub, unlike NGO, where disposing the writer frees its native buffer.
    /// </summary>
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
    public int Length => h.buf.Length;
    public int Position => h.pos;
    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        int n = Unsafe.SizeOf<T>();
        if (h.pos + n > h.buf.Length) throw new OverflowException("Reading past the end of the buffer");
        value = MemoryMarshal.Read<T>(h.buf.AsSpan(h.pos, n));
        h.pos += n;
    }
    public byte[] ToArray() => (byte[])h.buf.Clone();
    /// <summary>
    /// Does nothing in this stub, unlike NGO, where disposing a reader frees its native copy of the
    /// data.
    /// </summary>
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
    /// <summary>
    /// The delivery mode is ignored, and the receiving handler runs synchronously inside this call,
    /// whereas NGO queues the message and processes it during a later network update.
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        owner.Peer(clientId)?.CustomMessagingManager?.Receive(messageName, owner.LocalClientId, messageStream.ToArray());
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
}

[Serializable] public class NetworkPrefab { public GameObject Prefab; }
[Serializable]
public class NetworkPrefabs
{
    public List<NetworkPrefab> m_Prefabs = new();
    public void Add(NetworkPrefab networkPrefab) { if (networkPrefab != null && !Contains(networkPrefab.Prefab)) m_Prefabs.Add(networkPrefab); }
    public bool Contains(GameObject prefab) => m_Prefabs.Any(p => p.Prefab == prefab);
}
[Serializable]
public class NetworkConfig
{
    public NetworkPrefabs Prefabs = new();
    public uint TickRate = 30;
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
    public ulong LocalClientId { get; private set; }
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; private set; }
    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;
    public event Action OnServerStarted;
    public event Action OnClientStarted;
    public event Action<bool> OnServerStopped;
    public event Action<bool> OnClientStopped;

    // Time since the host started listening, from the engine clock.
    public NetworkTime ServerTime => IsListening ? new NetworkTime(NetworkConfig.TickRate, Time.unscaledTimeAsDouble - (IsServer ? startedAt : host.startedAt)) : new NetworkTime(NetworkConfig.TickRate);
    void RequireServer(string what) { if (!IsServer) throw new NotServerException($"{what} should only be accessed on server."); }
    public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients { get { RequireServer(nameof(ConnectedClients)); return clients; } }
    public IReadOnlyList<ulong> ConnectedClientsIds { get { RequireServer(nameof(ConnectedClientsIds)); return clients.Keys.ToList(); } }

    public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

    public bool StartHost() => Listen(true);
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
    /// <summary>
    /// Takes effect at once, stop callbacks included, and ignores discardMessageQueue, whereas NGO
    /// only marks the manager as shutting down and completes the shutdown during a later update.
    /// </summary>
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
    public ulong NetworkObjectId => m_Id;
    public ulong OwnerClientId => m_Owner;
    public bool IsSpawned => m_Spawned;
    public bool DestroyWithScene { get; set; }
    public bool IsOwner => NetworkManager.Singleton != null && m_Owner == NetworkManager.Singleton.LocalClientId;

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
    static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
    void OnDestroy() => DespawnInternal(false);
}

// IsServer/IsOwner etc. are answered from the Singleton peer's view.
public abstract class NetworkBehaviour : MonoBehaviour
{
    [NonSerialized] NetworkObject m_NetworkObject;
    public NetworkObject NetworkObject => m_NetworkObject != null ? m_NetworkObject : m_NetworkObject = GetComponentInParent<NetworkObject>(true);
    public bool IsServer => NetworkManager.Singleton is { IsServer: true };
    public bool IsOwner => NetworkObject is { } o && o.IsOwner;
    public bool IsSpawned => NetworkObject is { } o && o.IsSpawned;
    public ulong OwnerClientId => NetworkObject is { } o ? o.OwnerClientId : 0;
    public ulong NetworkObjectId => NetworkObject is { } o ? o.NetworkObjectId : 0;
    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
    public virtual void OnGainedOwnership() { }
    public virtual void OnLostOwnership() { }
    public virtual void OnDestroy() { }
}

// Holds only the object id, so it writes as 8 bytes like NGO's.
public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
{
    ulong m_NetworkObjectId;
    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
        m_NetworkObjectId = networkObject.NetworkObjectId;
    }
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
    public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
    public bool Equals(NetworkObjectReference o) => m_NetworkObjectId == o.m_NetworkObjectId;
    public override bool Equals(object o) => o is NetworkObjectReference r && Equals(r);
    public override int GetHashCode() => m_NetworkObjectId.GetHashCode();
}
