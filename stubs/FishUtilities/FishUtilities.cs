/*
 * Stand-in for the FishUtilities networking helper mod (a BepInEx plugin), not the mod itself.
 * Mods mark static methods as messages with FishMessage; a sender names one by its type and id,
 * and FishUtilities carries it through the game's BootstrapNetworkManager as FishNet RPC 100 (Cmd,
 * to the server), 101 (Rpc, to the observers) or 102 (TargetRpc, to one client).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishUtilities
{
    [BepInPlugin("com.d1gq.fish.utilities", "FishUtilities", "1.4.0")]
    public class FishUtilitiesPlugin : BaseUnityPlugin
    {
    }

    public enum MessageKind
    {
        Cmd,
        Rpc,
        TargetRpc
    }

    /// <summary>
    /// Marks a static method as a message: a Cmd method takes the sender's NetworkConnection, an
    /// Rpc or TargetRpc method nothing. Rpc and TargetRpc ids share one range per type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class FishMessageAttribute : Attribute
    {
        public FishMessageAttribute(MessageKind kind, uint id)
        {
            Kind = kind;
            Id = id;
        }

        public MessageKind Kind { get; }
        public uint Id { get; }
    }
}

namespace FishUtilities.Managers
{
    public static class FishManager
    {
        /// <summary>The network prefabs the mods added, with their hashes.</summary>
        public static List<(string, NetworkObject)> netObjs = new List<(string, NetworkObject)>();

        public static NetworkManager NetworkManager
        {
            get { return InstanceFinder.NetworkManager; }
        }
    }
}

namespace FishUtilities.Patches
{
    public static class BootstrapNetworkManagerPatch
    {
        private const uint CmdHash = 100, RpcHash = 101, TargetHash = 102;

        /// <summary>Set once the message setup (CoWaitForChainloader) has begun; on this game build
        /// FishUtilities itself never begins it.</summary>
        public static bool hasLoaded;

        /// <summary>Message methods by their type's full name, then by id.</summary>
        public static Dictionary<string, Dictionary<uint, MethodInfo>> Cmds = new Dictionary<string, Dictionary<uint, MethodInfo>>();
        public static Dictionary<string, Dictionary<uint, MethodInfo>> Rpcs = new Dictionary<string, Dictionary<uint, MethodInfo>>();
        public static Dictionary<string, Dictionary<uint, MethodInfo>> TargetRpcs = new Dictionary<string, Dictionary<uint, MethodInfo>>();

        /// <summary>The manager the messages ride on. On this game build there is none in a match,
        /// and none has RPCs 100-102 registered, so every send through it fails.</summary>
        public static BootstrapNetworkManager _BootstrapNetworkManager
        {
            get { return BootstrapNetworkManager.instance; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendCmd(Type type, uint cmdId)
        {
            _BootstrapNetworkManager.SendServerRpc(CmdHash, Write(type, cmdId), Channel.Reliable);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendRpc(Type type, uint rpcId)
        {
            _BootstrapNetworkManager.SendObserversRpc(RpcHash, Write(type, rpcId), Channel.Reliable);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendTargetRpc(Type type, uint rpcId, NetworkConnection target)
        {
            PooledWriter writer = Write(type, rpcId);
            writer.WriteInt32(target.ClientId);
            _BootstrapNetworkManager.SendTargetRpc(TargetHash, writer, Channel.Reliable, target);
        }

        public static void HandleServerCmd(PooledReader reader, Channel channel, NetworkConnection sender)
        {
            HandleCmd(reader.ReadString(), reader.ReadUInt32(), sender);
        }

        public static void HandleClientRpc(PooledReader reader, Channel channel)
        {
            HandleRpc(reader.ReadString(), reader.ReadUInt32());
        }

        /// <summary>Runs the message only on the client it names.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleTargetRpc(PooledReader reader, Channel channel)
        {
            string type = reader.ReadString();
            uint rpcId = reader.ReadUInt32();
            if (reader.ReadInt32() == _BootstrapNetworkManager.LocalConnection.ClientId)
            {
                HandleRpc(type, rpcId);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleCmd(string type, uint cmdId, NetworkConnection sender)
        {
            Cmds[type][cmdId].Invoke(null, new object[] { sender });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleRpc(string type, uint rpcId)
        {
            MethodInfo method = null;
            if (!Rpcs.TryGetValue(type, out Dictionary<uint, MethodInfo> ids) || !ids.TryGetValue(rpcId, out method))
            {
                method = TargetRpcs[type][rpcId];
            }
            method.Invoke(null, null);
        }

        /// <summary>Collects the message methods of every loaded plugin's assembly once the
        /// chainloader is done.</summary>
        public static IEnumerator CoWaitForChainloader()
        {
            while (!Chainloader.AllLoaded)
            {
                yield return null;
            }
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                if (plugin.Instance == null)
                {
                    continue;
                }
                foreach (Type type in plugin.Instance.GetType().Assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        FishMessageAttribute message = method.GetCustomAttribute<FishMessageAttribute>();
                        if (message == null)
                        {
                            continue;
                        }
                        Dictionary<string, Dictionary<uint, MethodInfo>> table = message.Kind == MessageKind.Cmd ? Cmds
                            : message.Kind == MessageKind.Rpc ? Rpcs : TargetRpcs;
                        if (!table.TryGetValue(type.FullName, out Dictionary<uint, MethodInfo> ids))
                        {
                            table[type.FullName] = ids = new Dictionary<uint, MethodInfo>();
                        }
                        ids[message.Id] = method;
                    }
                }
            }
        }

        private static PooledWriter Write(Type type, uint id)
        {
            PooledWriter writer = new PooledWriter();
            writer.WriteString(type.FullName);
            writer.WriteUInt32(id);
            return writer;
        }
    }
}
