/*
 * Stand-in for FishNet, the game's networking library, not FishNet itself: the types the mod
 * compiles against.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Delegating;
using UnityEngine;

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
    public class PooledReader
    {
    }

    public class PooledWriter
    {
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; set; }
        public bool IsAuthenticated { get; set; }
    }
}

namespace FishNet.Object.Delegating
{
    public delegate void ServerRpcDelegate(FishNet.Serializing.PooledReader reader, FishNet.Transporting.Channel channel, NetworkConnection conn);
    public delegate void ClientRpcDelegate(FishNet.Serializing.PooledReader reader, FishNet.Transporting.Channel channel);
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
    }
}

namespace FishNet.Managing
{
    public class PrefabObjects
    {
        public int GetObjectCount()
        {
            return 0;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public PrefabObjects SpawnablePrefabs { get; set; }
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public ushort PrefabId { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsClientInitialized { get; set; }
        public bool IsServerInitialized { get; set; }
        public bool IsOwner { get; set; }
        public NetworkConnection Owner { get; set; }
        public int OwnerId { get { return Owner == null ? -1 : Owner.ClientId; } }
        public int ObjectId { get; set; }
        public NetworkObject NetworkObject { get; set; }
        public HashSet<NetworkConnection> Observers { get; } = new HashSet<NetworkConnection>();
        public FishNet.Managing.Server.ServerManager ServerManager { get; set; }

        public void RegisterServerRpc(uint hash, ServerRpcDelegate del)
        {
        }

        public void RegisterObserversRpc(uint hash, ClientRpcDelegate del)
        {
        }

        public void RegisterTargetRpc(uint hash, ClientRpcDelegate del)
        {
        }
    }
}
