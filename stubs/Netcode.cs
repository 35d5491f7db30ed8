// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): a server and its clients meet in one process. A named message
// sent to a client id reaches the manager whose LocalClientId it is, and all of them share the spawned objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton;
    internal static readonly NetworkSpawnManager Spawned = new NetworkSpawnManager();
    public bool IsListening, IsServer;
    public ulong LocalClientId;
    public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();

    public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
    public NetworkSpawnManager SpawnManager => Spawned;
    public CustomMessagingManager CustomMessagingManager { get; private set; }

    void Awake() => CustomMessagingManager = new CustomMessagingManager(this);

    /// <summary>Listens as the server with its own client, id 0, and becomes the Singleton.</summary>
    public bool StartHost()
    {
        IsServer = IsListening = true;
        ConnectedClients[ServerClientId] = new NetworkClient();
        Singleton = this;
        return true;
    }
}

public class NetworkClient { }

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
}

public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    readonly NetworkManager manager;
    readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

    internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        // Delivers within the call; Netcode sends the message over the transport and hands it to
        // the handler in a later frame.
        var target = UnityEngine.Object.FindObjectsOfType<NetworkManager>().FirstOrDefault(other => other.LocalClientId == clientId);
        if (target && target.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
            handler(manager.LocalClientId, new FastBufferReader(messageStream, Allocator.Temp));
    }
}

public class NetworkObject : MonoBehaviour
{
    static ulong lastId;
    public ulong NetworkObjectId { get; private set; }
    public bool IsSpawned { get; private set; }

    public void Spawn()
    {
        // Spawns with no checks; Netcode's Spawn throws unless the NetworkManager is listening as
        // the server.
        NetworkObjectId = ++lastId;
        IsSpawned = true;
        NetworkManager.Spawned.SpawnedObjects[NetworkObjectId] = this;
    }

    public void Despawn()
    {
        IsSpawned = false;
        NetworkManager.Spawned.SpawnedObjects.Remove(NetworkObjectId);
        Destroy(gameObject);
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
}

/// <summary>Names a behaviour by its spawned object's id, so it resolves only while that object is spawned.</summary>
public struct NetworkBehaviourReference
{
    internal ulong id;

    /// <summary>
    /// Keeps only the object's id, so TryGet returns the first T on that object; Netcode's
    /// reference also keeps the behaviour's index and resolves only that behaviour.
    /// </summary>
    public static implicit operator NetworkBehaviourReference(NetworkBehaviour behaviour) => new NetworkBehaviourReference { id = behaviour.NetworkObjectId };

    public bool TryGet<T>(out T networkBehaviour) where T : NetworkBehaviour
    {
        networkBehaviour = NetworkManager.Spawned.SpawnedObjects.TryGetValue(id, out var spawned) ? spawned.GetComponent<T>() : null;
        return networkBehaviour != null;
    }
}

public struct __RpcParams
{
    public ServerRpcParams Server;
}

public struct ServerRpcParams
{
    public ServerRpcReceiveParams Receive;
}

public struct ServerRpcReceiveParams
{
    public ulong SenderClientId;
}

/// <summary>Little-endian bytes up to a bound: the size given, or maxSize when that is larger.</summary>
public class FastBufferWriter : IDisposable
{
    readonly MemoryStream stream = new MemoryStream();
    readonly int maxSize;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => this.maxSize = Math.Max(size, maxSize);

    public void WriteValueSafe(ulong value) => Write(BitConverter.GetBytes(value));

    public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));

    public void WriteValueSafe(in NetworkBehaviourReference value) => WriteValueSafe(value.id);

    /// <summary>The length, then two bytes a character.</summary>
    public void WriteValueSafe(string s, bool oneByteChars = false)
        => Write(BitConverter.GetBytes(s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray());

    void Write(byte[] bytes)
    {
        if (stream.Length + bytes.Length > maxSize)
            throw new OverflowException("Writing past the end of the buffer");
        stream.Write(bytes, 0, bytes.Length);
    }

    public byte[] ToArray() => stream.ToArray();

    public void Dispose() { }
}

public class FastBufferReader
{
    readonly BinaryReader reader;

    public FastBufferReader(FastBufferWriter writer, Allocator allocator) => reader = new BinaryReader(new MemoryStream(writer.ToArray()));

    public int Length => (int)reader.BaseStream.Length;
    public int Position => (int)reader.BaseStream.Position;

    public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();

    public void ReadValueSafe(out int value) => value = reader.ReadInt32();

    public void ReadValueSafe(out NetworkBehaviourReference value) => value = new NetworkBehaviourReference { id = reader.ReadUInt64() };

    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length * 2L > Length - Position)
            throw new EndOfStreamException("Reading past the end of the buffer");
        s = Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
    }
}
