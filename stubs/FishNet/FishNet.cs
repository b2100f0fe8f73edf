/*
 * Stand-in for FishNet, the game's networking library, not FishNet itself. One process plays the
 * host: the server side of every object whose behaviour IsServerInitialized, and one client at a
 * time, the NetworkManager's ClientManager.Connection, on the objects that are IsClientInitialized
 * (a test plays a remote client by making its connection the local one). RPCs are registered per
 * behaviour under a hash, and a send delivers at once to the delegate registered under that hash
 * on the same object: a server RPC to the server with the sending client's connection, an
 * observers RPC to the client here when it observes the object, a target RPC to the client here
 * when it is the target and observes the object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>The process's network manager: the first live one.</summary>
        public static NetworkManager NetworkManager
        {
            get { return UnityEngine.Object.FindAnyObjectByType<NetworkManager>(); }
        }
    }
}

namespace FishNet.Transporting
{
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1
    }
}

namespace FishNet.Serializing
{
    /// <summary>A message being written; the receiver reads its bytes back in the same order.</summary>
    public class PooledWriter
    {
        private readonly MemoryStream data = new MemoryStream();
        private readonly BinaryWriter writer;
        /// <summary>Objects sent by reference: in one process they need no network ids.</summary>
        private readonly List<UnityEngine.Object> objects = new List<UnityEngine.Object>();

        public PooledWriter()
        {
            writer = new BinaryWriter(data);
        }

        public void WriteString(string value)
        {
            writer.Write(value);
        }

        public void WriteUInt32(uint value)
        {
            writer.Write(value);
        }

        public void WriteInt32(int value)
        {
            writer.Write(value);
        }

        public void WriteVector3(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void WriteGameObject(GameObject value)
        {
            writer.Write(objects.Count);
            objects.Add(value);
        }

        internal PooledReader ToReader()
        {
            writer.Flush();
            return new PooledReader(data.ToArray(), objects);
        }
    }

    public class PooledReader
    {
        private readonly BinaryReader reader;
        private readonly List<UnityEngine.Object> objects;

        internal PooledReader(byte[] data, List<UnityEngine.Object> objects)
        {
            reader = new BinaryReader(new MemoryStream(data));
            this.objects = objects;
        }

        public string ReadString()
        {
            return reader.ReadString();
        }

        public uint ReadUInt32()
        {
            return reader.ReadUInt32();
        }

        public int ReadInt32()
        {
            return reader.ReadInt32();
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public GameObject ReadGameObject()
        {
            return (GameObject)objects[reader.ReadInt32()];
        }
    }
}

namespace FishNet.Connection
{
    /// <summary>A client as the server knows it; the same instance stands for it everywhere.</summary>
    public class NetworkConnection
    {
        public int ClientId { get; set; }
        public bool IsAuthenticated { get; set; }
    }
}

namespace FishNet.Object.Delegating
{
    public delegate void ServerRpcDelegate(PooledReader reader, Channel channel, NetworkConnection conn);
    public delegate void ClientRpcDelegate(PooledReader reader, Channel channel);
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        /// <summary>The connected clients by client id.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        /// <summary>The client this process plays.</summary>
        public NetworkConnection Connection { get; set; }
    }
}

namespace FishNet.Managing
{
    public class PrefabObjects
    {
        public List<FishNet.Object.NetworkObject> Prefabs { get; } = new List<FishNet.Object.NetworkObject>();

        public int GetObjectCount()
        {
            return Prefabs.Count;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public FishNet.Managing.Server.ServerManager ServerManager { get; } = new FishNet.Managing.Server.ServerManager();
        public FishNet.Managing.Client.ClientManager ClientManager { get; } = new FishNet.Managing.Client.ClientManager();
        public PrefabObjects SpawnablePrefabs { get; set; } = new PrefabObjects();
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Index of the object's prefab among the spawnable prefabs.</summary>
        public ushort PrefabId { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private readonly Dictionary<uint, ServerRpcDelegate> serverRpcs = new Dictionary<uint, ServerRpcDelegate>();
        private readonly Dictionary<uint, ClientRpcDelegate> observersRpcs = new Dictionary<uint, ClientRpcDelegate>();
        private readonly Dictionary<uint, ClientRpcDelegate> targetRpcs = new Dictionary<uint, ClientRpcDelegate>();

        private bool clientInitialized;

        /// <summary>Set when the object's client side starts, which calls OnStartClient.</summary>
        public bool IsClientInitialized
        {
            get { return clientInitialized; }
            set
            {
                bool starting = value && !clientInitialized;
                clientInitialized = value;
                if (starting)
                {
                    OnStartClient();
                }
            }
        }

        public bool IsServerInitialized { get; set; }
        public NetworkConnection Owner { get; set; }

        /// <summary>Whether the client this process plays owns the object.</summary>
        public bool IsOwner
        {
            get { return IsClientInitialized && Owner != null && Owner == LocalConnection; }
        }

        public int OwnerId
        {
            get { return Owner == null ? -1 : Owner.ClientId; }
        }

        public int ObjectId { get; set; }

        public NetworkObject NetworkObject
        {
            get { return gameObject.GetComponent<NetworkObject>(); }
        }

        /// <summary>The clients that see the object, so get its observers and target RPCs.</summary>
        public HashSet<NetworkConnection> Observers { get; } = new HashSet<NetworkConnection>();

        public NetworkManager NetworkManager
        {
            get { return InstanceFinder.NetworkManager; }
        }

        public FishNet.Managing.Server.ServerManager ServerManager
        {
            get { return NetworkManager?.ServerManager; }
        }

        public NetworkConnection LocalConnection
        {
            get { return NetworkManager?.ClientManager.Connection; }
        }

        public virtual void OnStartClient()
        {
        }

        public void RegisterServerRpc(uint hash, ServerRpcDelegate del)
        {
            serverRpcs[hash] = del;
        }

        public void RegisterObserversRpc(uint hash, ClientRpcDelegate del)
        {
            observersRpcs[hash] = del;
        }

        public void RegisterTargetRpc(uint hash, ClientRpcDelegate del)
        {
            targetRpcs[hash] = del;
        }

        /// <summary>From the client here to the object's server side, which learns who sent it.</summary>
        public void SendServerRpc(uint hash, PooledWriter writer, Channel channel)
        {
            ServerRpcDelegate rpc = Registered(serverRpcs, hash);
            if (!IsClientInitialized)
            {
                throw new InvalidOperationException(GetType().Name + " is not initialized on the client");
            }
            rpc(writer.ToReader(), channel, LocalConnection);
        }

        public void SendObserversRpc(uint hash, PooledWriter writer, Channel channel)
        {
            ClientRpcDelegate rpc = Sent(observersRpcs, hash);
            if (IsClientInitialized && Observers.Contains(LocalConnection))
            {
                rpc(writer.ToReader(), channel);
            }
        }

        public void SendTargetRpc(uint hash, PooledWriter writer, Channel channel, NetworkConnection target)
        {
            ClientRpcDelegate rpc = Sent(targetRpcs, hash);
            if (IsClientInitialized && target == LocalConnection && Observers.Contains(target))
            {
                rpc(writer.ToReader(), channel);
            }
        }

        /// <summary>Only the server sends to clients.</summary>
        private ClientRpcDelegate Sent(Dictionary<uint, ClientRpcDelegate> rpcs, uint hash)
        {
            ClientRpcDelegate rpc = Registered(rpcs, hash);
            if (!IsServerInitialized)
            {
                throw new InvalidOperationException(GetType().Name + " is not initialized on the server");
            }
            return rpc;
        }

        /// <summary>A hash that nothing registered on this object cannot be sent through it.</summary>
        private T Registered<T>(Dictionary<uint, T> rpcs, uint hash)
        {
            if (!rpcs.TryGetValue(hash, out T rpc))
            {
                throw new InvalidOperationException("no RPC " + hash + " registered on " + GetType().Name);
            }
            return rpc;
        }
    }
}
