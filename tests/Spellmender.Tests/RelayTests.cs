/*
 * The FishUtilities relay (FishRelay): FishUtilities' messages carried by the game's own network
 * behaviours. The shared World holds a mod with one Cmd (id 1), one Rpc (2) and one TargetRpc (3)
 * that store what they got in its static field Ran; each test plays the server and one client with
 * carriers of its own, destroyed after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using Xunit;

namespace Spellmender.Tests
{
    /// <summary>
    /// Each test gets a fresh NetworkManager with connections 0 to 3 and spawns carriers: game
    /// network behaviours given an object id, owner, client flag and observers. Send calls a
    /// FishUtilities send method by reflection with the message mod's type and returns the log
    /// written meanwhile, and Ran shows which handler ran and with what, so a test checks both the
    /// carrier chosen and the arrival. Dispose destroys all it made and runs one frame before the
    /// next test.
    /// </summary>
    public class RelayTests : IDisposable
    {
        private const string Fish = "com.d1gq.fish.utilities";
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly List<NetworkBehaviour> carriers = new List<NetworkBehaviour>();
        private readonly NetworkManager network;
        private readonly NetworkConnection host = Client(0), one = Client(1), two = Client(2);
        private readonly Type messages = World.Type("test.fish.messages", "FishMessages.Plugin");

        public RelayTests()
        {
            network = Make<NetworkManager>();
            // Client 3 is registered without IsAuthenticated; the Rpc test's expected count of 3
            // players leaves it out.
            foreach (NetworkConnection c in new[] { host, one, two, new NetworkConnection { ClientId = 3 } })
            {
                network.ServerManager.Clients[c.ClientId] = c;
            }
        }

        /// <summary>Writes the message mod: Ping(NetworkConnection) as Cmd 1, Shout as Rpc 2 and
        /// Whisper as TargetRpc 3, marked with FishUtilities' FishMessage.</summary>
        internal static void MessageMod(string plugins)
        {
            string dir = Path.Combine(plugins, "FishUtilities");
            // Read only for FishMessageAttribute's constructor, and kept open until the plugin
            // that imports it is written.
            using (ModuleDefinition fish = ModuleDefinition.ReadModule(Path.Combine(dir, "FishUtilities.dll")))
            {
                TestMods.Plugin(plugins, "test.fish.messages", "FishMessages", "1.0.0", (module, type) =>
                {
                    // Writing the enum argument needs FishMessageAttribute's MessageKind resolved.
                    ((DefaultAssemblyResolver)module.AssemblyResolver).AddSearchDirectory(dir);
                    FieldDefinition ran = new FieldDefinition("Ran", FieldAttributes.Public | FieldAttributes.Static, module.TypeSystem.Object);
                    type.Fields.Add(ran);
                    // The first constructor, filled below with the message kind and the id.
                    MethodReference mark = module.ImportReference(fish.GetType("FishUtilities.FishMessageAttribute").Methods.First(m => m.IsConstructor));
                    string[] names = { "Ping", "Shout", "Whisper" };
                    // kind is both the MessageKind value (0 Cmd, 1 Rpc, 2 TargetRpc, matching the
                    // setup log) and, plus one, the message id: Whisper is kind 2 with id 3.
                    for (int kind = 0; kind < 3; kind++)
                    {
                        MethodDefinition method = new MethodDefinition(names[kind], MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
                        ILProcessor il = method.Body.GetILProcessor();
                        // Only the Cmd takes the sending connection, so Ran shows which client the
                        // server saw; Rpc and TargetRpc store their own name.
                        if (kind == 0)
                        {
                            method.Parameters.Add(new ParameterDefinition(module.ImportReference(typeof(NetworkConnection))));
                            il.Emit(OpCodes.Ldarg_0);
                        }
                        else
                        {
                            il.Emit(OpCodes.Ldstr, names[kind]);
                        }
                        il.Emit(OpCodes.Stsfld, ran);
                        il.Emit(OpCodes.Ret);
                        CustomAttribute attribute = new CustomAttribute(mark);
                        attribute.ConstructorArguments.Add(new CustomAttributeArgument(mark.Parameters[0].ParameterType, kind));
                        attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.UInt32, (uint)kind + 1));
                        method.CustomAttributes.Add(attribute);
                        type.Methods.Add(method);
                    }
                });
            }
        }

        [Fact]
        public void ACmdFromAClientReachesTheServerThroughItsOwnPlayer()
        {
            Assert.Contains("[relay] FishUtilities message setup done: 1 Cmd, 1 Rpc, 1 TargetRpc methods.", World.Log);
            // This side is client 1, owning a manager and a player next to the host's player; the
            // Cmd goes through its own PlayerMovement (12), not the GamePlayManager it also owns.
            network.ClientManager.Connection = one;
            Carrier<GamePlayManager>(10, one, true);
            Carrier<PlayerMovement>(11, host, true);
            Carrier<PlayerMovement>(12, one, true);
            Assert.Contains("[relay] RPCs 100-102 registered on PlayerMovement", World.Log);

            // 1u is the Cmd's id; Ran holding connection one shows the server got the sender's
            // connection.
            string log = Send("SendCmd", 1u);
            Assert.Contains("[relay] sending Cmd Plugin#1 via PlayerMovement obj=12 owner=1", log);
            Assert.Contains("[relay] server received Cmd Plugin#1 from client 1", log);
            Assert.Same(one, Ran());
        }

        [Fact]
        public void AnRpcGoesWhereMostPlayersWatchAManagerWinningATie()
        {
            network.ClientManager.Connection = host;
            // Seen by all three players but not initialized on the server, this manager is passed
            // over.
            Carrier<NetInteractionManager>(20, null, true, host, one, two).IsServerInitialized = false;
            NetworkBehaviour player = Carrier<PlayerMovement>(21, one, true, host, one);
            // Player 21 and manager 22 are each seen by two of the three players; the tie goes to
            // the manager, with a warning that one player misses the Rpc.
            Carrier<GamePlayManager>(22, null, true, host, two);

            string log = Send("SendRpc", 2u);
            Assert.Contains("[relay] sending Rpc Plugin#2 via GamePlayManager obj=22", log);
            Assert.Contains("[relay] only 2 of 3 players observe GamePlayManager obj=22 owner=-1; the others miss this Rpc", log);
            Assert.Equal("Shout", Ran());

            // With the third observer the player is seen by all, beats the manager, and the
            // warning goes away.
            player.Observers.Add(two);
            log = Send("SendRpc", 2u);
            Assert.Contains("via PlayerMovement obj=21", log);
            Assert.DoesNotContain("[relay] only", log);
        }

        [Fact]
        public void ATargetRpcPrefersTheTargetsOwnObjectAndSendsWithoutCarrierDrop()
        {
            network.ClientManager.Connection = one;
            // The respawn manager is seen by client one too, yet the TargetRpc to one uses one's
            // own PlayerMovement (32) over it and over the host's player.
            Carrier<PlayerRespawnManager>(30, null, true, one);
            Carrier<PlayerMovement>(31, host, true, one);
            Carrier<PlayerMovement>(32, one, true, one);

            string log = Send("SendTargetRpc", 3u, one);
            Assert.Contains("[relay] sending TargetRpc Plugin#3 via PlayerMovement obj=32", log);
            Assert.Equal("Whisper", Ran());

            Assert.Contains("[relay] no network object to carry TargetRpc Plugin#3 (", Send("SendTargetRpc", 3u, null));
            // Once no carrier is initialized on the client, nothing can carry a Cmd either.
            carriers.ForEach(c => c.IsClientInitialized = false);
            Assert.Contains("[relay] no network object to carry Cmd Plugin#1 (", Send("SendCmd", 1u));
        }

        [Fact]
        public void AFishUtilitiesWithoutTheseMethodsIsLeftAlone()
        {
            string game = World.NewFolder("other-fish");
            // Same GUID and version 1.4.0 but an empty BootstrapNetworkManagerPatch: the plugin
            // reports the build as different and the relay logs nothing.
            TestMods.Plugin(Path.Combine(game, "BepInEx", "plugins"), Fish, "FishUtilities", "1.4.0", (module, type) =>
                module.Types.Add(new TypeDefinition("FishUtilities.Patches", "BootstrapNetworkManagerPatch",
                    TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object)));
            string output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("FishUtilities fix not installed: Exception: this FishUtilities build is different (1.4.0 expected)", output);
            Assert.DoesNotContain("[relay]", output);
        }

        public void Dispose()
        {
            foreach (GameObject go in made)
            {
                UnityEngine.Object.Destroy(go);
            }
            // Destroy takes effect at the end of a frame; running one makes sure these objects are
            // gone before the next test builds its own.
            EngineLoop.Frame();
        }

        private static NetworkConnection Client(int id)
        {
            return new NetworkConnection { ClientId = id, IsAuthenticated = true };
        }

        private T Make<T>() where T : Component
        {
            GameObject go = new GameObject(typeof(T).Name);
            made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>A carrier spawned on the server, owned by owner and seen by observers.</summary>
        private NetworkBehaviour Carrier<T>(int id, NetworkConnection owner, bool client, params NetworkConnection[] observers) where T : NetworkBehaviour
        {
            T carrier = Make<T>();
            carrier.ObjectId = id;
            carrier.Owner = owner;
            carrier.IsClientInitialized = client;
            // Every carrier counts as spawned on the server; only the client flag varies per call.
            carrier.IsServerInitialized = true;
            carrier.Observers.UnionWith(observers);
            carriers.Add(carrier);
            return carrier;
        }

        /// <summary>Sends the message mod's message through FishUtilities and returns what was logged.</summary>
        private string Send(string send, params object[] args)
        {
            // Cleared first, so a message that never arrived reads null instead of an earlier
            // value.
            messages.GetField("Ran").SetValue(null, null);
            int mark = World.Mark();
            // The send method's first argument is the message mod's type, then the id and, for a
            // TargetRpc, the target.
            World.Type(Fish, "FishUtilities.Patches.BootstrapNetworkManagerPatch").GetMethod(send)
                .Invoke(null, new object[] { messages }.Concat(args).ToArray());
            return World.Since(mark);
        }

        private object Ran()
        {
            return messages.GetField("Ran").GetValue(null);
        }
    }
}
