/*
 * Patches a networking helper so its custom Cmd, Rpc and TargetRpc traffic rides on the game's own
 * network behaviours. It also swallows one settings add-on's title-menu exception, and opens the
 * in-game menu on Escape when the game's own handling does not. FishRelay hooks the Awake of
 * chosen game types to register three relay RPCs and keep a list of live carriers. The rewritten
 * send methods ask a picker for a carrier, and a prefix guard drops the send when the picker finds
 * none. The carrier list and log counters are static and shared by every patch. EscapeMenuGuard
 * needs Init before use, and its LateUpdate compares the frame its Update postfix recorded with
 * the current one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Spellmender
{
    /// <summary>
    /// Relays FishUtilities' Cmd, Rpc and TargetRpc messages through RPCs 100-102 registered on the
    /// game's own network behaviours, and drops a send when no carrier is available.
    /// </summary>
    internal static class FishRelay
    {
        /// <summary>
        /// Fixed hashes, so every carrier instance registers the same three relay RPCs under the
        /// same numbers.
        /// </summary>
        private const uint CmdHash = 100, RpcHash = 101, TargetHash = 102;
        /// <summary>
        /// Cap per counter: sends, receives and warnings each log at most 15 lines for the
        /// process's lifetime, so a busy game does not flood the log.
        /// </summary>
        private const int MaxLogs = 15;

        private static ManualLogSource log;
        private static Type playerType;
        /// <summary>
        /// Accessor on the helper's patch type whose call sites Swap replaces with a picker call.
        /// </summary>
        private static MethodInfo getter;
        private static MethodInfo registerServer;
        private static MethodInfo registerObservers;
        private static MethodInfo registerTarget;
        /// <summary>
        /// Delegates to the helper's handlers, built once in Install and handed to every carrier's
        /// registration.
        /// </summary>
        private static FishNet.Object.Delegating.ServerRpcDelegate serverCmd;
        private static FishNet.Object.Delegating.ClientRpcDelegate clientRpc;
        private static FishNet.Object.Delegating.ClientRpcDelegate targetRpc;
        private static int sendLogs;
        private static int receiveLogs;
        private static int warnLogs;

        /// <summary>
        /// Needs the host MonoBehaviour only to run the helper's startup coroutine. Every required
        /// method is looked up before anything is patched, so a mismatched helper throws with
        /// nothing changed; the receive-log hooks are optional and skipped when absent.
        /// </summary>
        public static void Install(Harmony harmony, MonoBehaviour host)
        {
            log = BepInEx.Logging.Logger.CreateLogSource("FishUtilities Fix");
            var type = AccessTools.TypeByName("FishUtilities.Patches.BootstrapNetworkManagerPatch");
            // Without the helper there is nothing to relay, so this returns before any patch is
            // applied or field is set.
            if (type == null)
            {
                log.LogWarning("[relay] FishUtilities not found, nothing to relay.");
                return;
            }

            getter = AccessTools.DeclaredMethod(type, "get__BootstrapNetworkManager");
            var sendCmd = AccessTools.DeclaredMethod(type, "SendCmd");
            var sendRpc = AccessTools.DeclaredMethod(type, "SendRpc");
            var sendTarget = AccessTools.DeclaredMethod(type, "SendTargetRpc");
            // The overload taking a PooledReader and Channel is named explicitly, so no other
            // HandleTargetRpc overload is matched.
            var handleTarget = AccessTools.DeclaredMethod(type, "HandleTargetRpc", new[] { typeof(FishNet.Serializing.PooledReader), typeof(FishNet.Transporting.Channel) });
            var handleCmd = AccessTools.DeclaredMethod(type, "HandleServerCmd");
            var handleRpc = AccessTools.DeclaredMethod(type, "HandleClientRpc");
            if (getter == null || sendCmd == null || sendRpc == null || sendTarget == null || handleTarget == null || handleCmd == null || handleRpc == null)
            {
                throw new Exception("this FishUtilities build is different (1.4.0 expected)");
            }

            registerServer = AccessTools.Method(typeof(FishNet.Object.NetworkBehaviour), "RegisterServerRpc");
            registerObservers = AccessTools.Method(typeof(FishNet.Object.NetworkBehaviour), "RegisterObserversRpc");
            registerTarget = AccessTools.Method(typeof(FishNet.Object.NetworkBehaviour), "RegisterTargetRpc");
            // CreateDelegate with no target binds the handlers as static methods; a signature that
            // does not fit the delegate type throws here, before any patch is applied.
            serverCmd = (FishNet.Object.Delegating.ServerRpcDelegate)Delegate.CreateDelegate(typeof(FishNet.Object.Delegating.ServerRpcDelegate), handleCmd);
            clientRpc = (FishNet.Object.Delegating.ClientRpcDelegate)Delegate.CreateDelegate(typeof(FishNet.Object.Delegating.ClientRpcDelegate), handleRpc);
            targetRpc = (FishNet.Object.Delegating.ClientRpcDelegate)Delegate.CreateDelegate(typeof(FishNet.Object.Delegating.ClientRpcDelegate), handleTarget);
            // May be null, in which case IsPlayer is always false and player carriers get no
            // preference in the pickers.
            playerType = AccessTools.TypeByName("PlayerMovement");

            // Each send gets a prefix that can skip it and a transpiler that swaps the manager
            // read for a carrier picker; the target handler gets only the transpiler, since the
            // receiving side never drops.
            Patch(harmony, sendCmd, "SendCmdGuard", "SendCmdIL");
            Patch(harmony, sendRpc, "SendRpcGuard", "SendRpcIL");
            Patch(harmony, sendTarget, "SendTargetGuard", "SendTargetIL");
            Patch(harmony, handleTarget, null, "HandleTargetIL");

            // Each carrier registers RPCs 100-102 when it wakes.
            var hook = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FishRelay), "OnCarrierAwake"));
            // An Awake that is not found only warns, so fewer carrier kinds are used rather than
            // failing the whole install.
            foreach (var name in CarrierTypes)
            {
                var awake = AccessTools.DeclaredMethod(AccessTools.TypeByName(name), "Awake");
                if (awake == null)
                {
                    log.LogWarning("[relay] " + name + ".Awake not found");
                    continue;
                }
                harmony.Patch(awake, postfix: hook);
            }

            // Logs of received messages.
            var receiveCmd = AccessTools.DeclaredMethod(type, "HandleCmd");
            var receiveRpc = AccessTools.DeclaredMethod(type, "HandleRpc");
            if (receiveCmd != null)
            {
                harmony.Patch(receiveCmd, prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FishRelay), "OnCmdReceived")));
            }
            if (receiveRpc != null)
            {
                harmony.Patch(receiveRpc, prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FishRelay), "OnRpcReceived")));
            }

            // Unless FishUtilities has started its message setup, its own startup coroutine is run here.
            var hasLoaded = AccessTools.Field(type, "hasLoaded");
            // If the flag already reads true, the helper's own setup is underway and is left
            // alone; otherwise the flag is set first so the setup reads as begun, and its
            // chainloader-waiting coroutine runs through RunFishStartup on the host.
            if ((bool)hasLoaded.GetValue(null))
            {
                log.LogInfo("[relay] FishUtilities already started its message setup.");
            }
            else
            {
                hasLoaded.SetValue(null, true);
                var inner = (IEnumerator)AccessTools.DeclaredMethod(type, "CoWaitForChainloader").Invoke(null, null);
                host.StartCoroutine(RunFishStartup(inner, type));
            }
            log.LogInfo("[relay] FishUtilities messages relayed through the players' objects (RPCs 100-102).");
        }

        /// <summary>
        /// Patch methods are looked up by name on FishRelay; a null prefix name applies the
        /// transpiler alone.
        /// </summary>
        private static void Patch(Harmony harmony, MethodInfo target, string prefix, string transpiler)
        {
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FishRelay), prefix)),
                transpiler: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FishRelay), transpiler)));
        }

        /// <summary>
        /// Wraps the inner enumerator because C# forbids yield inside a try that has a catch:
        /// MoveNext and Current run inside the try, and the step is yielded outside it. An
        /// exception is logged and ends the coroutine instead of reaching Unity; normal completion
        /// logs how many message methods were collected.
        /// </summary>
        private static IEnumerator RunFishStartup(IEnumerator inner, Type patch)
        {
            while (true)
            {
                object step;
                try
                {
                    if (!inner.MoveNext())
                    {
                        break;
                    }
                    step = inner.Current;
                }
                catch (Exception e)
                {
                    log.LogError("[relay] FishUtilities message setup failed: " + Plugin.Message(e));
                    yield break;
                }
                yield return step;
            }
            log.LogInfo("[relay] FishUtilities message setup done: " + Count(patch, "Cmds") + " Cmd, " + Count(patch, "Rpcs") + " Rpc, " + Count(patch, "TargetRpcs") + " TargetRpc methods.");
        }

        /// <summary>
        /// Sums the sizes of the collections held as values of a static dictionary field; returns
        /// -1 when the field value is not a dictionary. Example: values holding 2 and 3 items give
        /// 5, and a value that is not a collection adds nothing.
        /// </summary>
        private static int Count(Type patch, string field)
        {
            var dict = AccessTools.Field(patch, field).GetValue(null) as System.Collections.IDictionary;
            if (dict == null)
            {
                return -1;
            }
            int n = 0;
            foreach (var value in dict.Values)
            {
                if (value is System.Collections.ICollection c)
                {
                    n += c.Count;
                }
            }
            return n;
        }

        /// <summary>Registers the relay RPCs on each carrier as it wakes and remembers it.</summary>
        private static void OnCarrierAwake(FishNet.Object.NetworkBehaviour __instance)
        {
            // A carrier already in the list is skipped, so its RPCs are not registered twice if
            // Awake runs again; a null instance is ignored.
            if (__instance == null || carriers.Contains(__instance))
            {
                return;
            }
            try
            {
                // The three registrations run in order; if one throws, the instance is not added
                // to carriers, though the registrations that already succeeded on it remain.
                registerServer.Invoke(__instance, new object[] { CmdHash, serverCmd });
                registerObservers.Invoke(__instance, new object[] { RpcHash, clientRpc });
                registerTarget.Invoke(__instance, new object[] { TargetHash, targetRpc });
                carriers.Add(__instance);
                // Logs once per type name rather than per instance, so each PlayerMovement after
                // the first stays silent.
                if (typesLogged.Add(__instance.GetType().Name))
                {
                    log.LogInfo("[relay] RPCs 100-102 registered on " + __instance.GetType().Name);
                }
            }
            catch (Exception e)
            {
                log.LogWarning("[relay] could not register on " + __instance.name + ": " + Plugin.Message(e));
            }
        }

        private static void Prune()
        {
            // Unity's overloaded == treats destroyed objects as null, so this drops carriers whose
            // objects are gone; every picker calls it first and so never returns one.
            carriers.RemoveAll(c => c == null);
        }

        private static bool IsPlayer(FishNet.Object.NetworkBehaviour nb)
        {
            return playerType != null && playerType.IsInstanceOfType(nb);
        }

        /// <summary>A carrier initialized on the client, the owned player first and the first other
        /// one otherwise.</summary>
        private static FishNet.Object.NetworkBehaviour CmdCarrier()
        {
            // Example: with carriers [GamePlayManager, another player's PlayerMovement, owned
            // PlayerMovement], all client-initialized, the owned player is returned at the third
            // step; without it, GamePlayManager, the first one seen, is the fallback. Carriers not
            // initialized on the client are never chosen.
            Prune();
            FishNet.Object.NetworkBehaviour fallback = null;
            foreach (var c in carriers)
            {
                if (!c.IsClientInitialized)
                {
                    continue;
                }
                if (IsPlayer(c) && c.IsOwner)
                {
                    return c;
                }
                if (fallback == null)
                {
                    fallback = c;
                }
            }
            return fallback;
        }

        /// <summary>The carrier on which the most of the server's authenticated connections observe.</summary>
        private static FishNet.Object.NetworkBehaviour RpcCarrier()
        {
            Prune();
            FishNet.Object.NetworkBehaviour best = null;
            // bestScore starts at -1, so the first server-initialized carrier is always taken,
            // even with zero observers.
            int bestScore = -1, bestObservers = 0, bestClients = 0;
            foreach (var c in carriers)
            {
                if (!c.IsServerInitialized)
                {
                    continue;
                }
                int observers = 0, clients = 0;
                var set = c.Observers;
                // Null or unauthenticated connections are not counted as clients, so they never
                // trigger the coverage warning.
                foreach (var conn in c.ServerManager.Clients.Values)
                {
                    if (conn == null || !conn.IsAuthenticated)
                    {
                        continue;
                    }
                    clients++;
                    if (set != null && set.Contains(conn))
                    {
                        observers++;
                    }
                }
                // Each observing authenticated connection is worth 2, and a non-player carrier
                // gets 1 as a tie-breaker, so coverage always outweighs type. Example: a player
                // observed by 3 scores 6, a manager observed by 3 scores 7 and wins, and a manager
                // observed by 2 scores 5 and loses to that player. Ties keep the earlier carrier
                // because the comparison is strict.
                int score = observers * 2 + (IsPlayer(c) ? 0 : 1);
                if (score > bestScore)
                {
                    best = c;
                    bestScore = score;
                    bestObservers = observers;
                    bestClients = clients;
                }
            }
            // The Rpc is still sent on the best carrier; the warning only reports the partial
            // coverage.
            if (best != null && bestObservers < bestClients)
            {
                Warn("only " + bestObservers + " of " + bestClients + " players observe " + Describe(best) + "; the others miss this Rpc");
            }
            return best;
        }

        /// <summary>A server-side carrier observed by the target, the one the target owns first.</summary>
        private static FishNet.Object.NetworkBehaviour TargetCarrier(FishNet.Connection.NetworkConnection target)
        {
            Prune();
            FishNet.Object.NetworkBehaviour fallback = null;
            foreach (var c in carriers)
            {
                // A null target makes every carrier skip, so the result is null and the guard
                // drops the send.
                if (!c.IsServerInitialized || target == null)
                {
                    continue;
                }
                var set = c.Observers;
                if (set == null || !set.Contains(target))
                {
                    continue;
                }
                // The target's own object wins at once; otherwise the first server-initialized
                // carrier the target observes is used.
                if (c.Owner == target)
                {
                    return c;
                }
                if (fallback == null)
                {
                    fallback = c;
                }
            }
            return fallback;
        }

        private static FishNet.Object.NetworkBehaviour AnyCarrier()
        {
            Prune();
            // Used on the receiving side, where any registered carrier will do: it is the first in
            // registration order and is not checked for initialization. Returns null when no
            // carrier is known.
            return carriers.Count > 0 ? carriers[0] : null;
        }

        /// <summary>
        /// Harmony matches these prefix parameters by name to the send method's arguments, and a
        /// false return skips the original send.
        /// </summary>
        private static bool SendCmdGuard(Type type, uint cmdId)
        {
            return Guard("Cmd", type, cmdId, CmdCarrier());
        }

        private static bool SendRpcGuard(Type type, uint rpcId)
        {
            return Guard("Rpc", type, rpcId, RpcCarrier());
        }

        private static bool SendTargetGuard(Type type, uint rpcId, FishNet.Connection.NetworkConnection target)
        {
            return Guard("TargetRpc", type, rpcId, TargetCarrier(target));
        }

        /// <summary>
        /// Returns false exactly when the picker found no carrier. The picker runs here and again
        /// inside the transpiled body, and both calls read the same carrier list.
        /// </summary>
        private static bool Guard(string kind, Type type, uint id, FishNet.Object.NetworkBehaviour carrier)
        {
            // Example: a type named Foo and id 7 give "Foo#7"; a null type gives "?#7".
            var what = (type == null ? "?" : type.Name) + "#" + id;
            if (carrier == null)
            {
                Warn("no network object to carry " + kind + " " + what + " (" + carriers.Count + " known), dropped");
                return false;
            }
            if (sendLogs < MaxLogs)
            {
                sendLogs++;
                log.LogInfo("[relay] sending " + kind + " " + what + " via " + Describe(carrier));
            }
            return true;
        }

        /// <summary>
        /// Prefix on the helper's receive path; it returns void, so the original always runs. Cmd
        /// and Rpc receipts share one counter and one cap.
        /// </summary>
        private static void OnCmdReceived(string type, uint cmdId, FishNet.Connection.NetworkConnection sender)
        {
            if (receiveLogs >= MaxLogs)
            {
                return;
            }
            receiveLogs++;
            log.LogInfo("[relay] server received Cmd " + Short(type) + "#" + cmdId + " from client " + (sender == null ? "?" : sender.ClientId.ToString()));
        }

        private static void OnRpcReceived(string type, uint rpcId)
        {
            if (receiveLogs >= MaxLogs)
            {
                return;
            }
            receiveLogs++;
            log.LogInfo("[relay] received Rpc " + Short(type) + "#" + rpcId);
        }

        /// <summary>
        /// Keeps the text after the last dot, so "A.B.C" gives "C"; a string with no dot is
        /// returned unchanged.
        /// </summary>
        private static string Short(string type)
        {
            if (type == null)
            {
                return "?";
            }
            int i = type.LastIndexOf('.');
            return i < 0 ? type : type.Substring(i + 1);
        }

        private static string Describe(FishNet.Object.NetworkBehaviour nb)
        {
            return nb.GetType().Name + " obj=" + nb.ObjectId + " owner=" + nb.OwnerId;
        }

        private static void Warn(string message)
        {
            if (warnLogs >= MaxLogs)
            {
                return;
            }
            warnLogs++;
            log.LogWarning("[relay] " + message);
        }

        /// <summary>
        /// Each transpiler names the picker whose result replaces the manager in that method; only
        /// the target send also passes its connection argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> SendCmdIL(IEnumerable<CodeInstruction> code)
        {
            return Swap(code, "CmdCarrier", false);
        }

        private static IEnumerable<CodeInstruction> SendRpcIL(IEnumerable<CodeInstruction> code)
        {
            return Swap(code, "RpcCarrier", false);
        }

        private static IEnumerable<CodeInstruction> SendTargetIL(IEnumerable<CodeInstruction> code)
        {
            return Swap(code, "TargetCarrier", true);
        }

        private static IEnumerable<CodeInstruction> HandleTargetIL(IEnumerable<CodeInstruction> code)
        {
            return Swap(code, "AnyCarrier", false);
        }

        /// <summary>Replaces each read of the manager with a call to the picker.</summary>
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, string picker, bool passTarget)
        {
            // Each call to the getter is replaced one for one, so the stack shape is unchanged:
            // the getter pushed the manager, and the picker pushes a carrier in its place. Labels
            // and exception blocks move from the replaced instruction to the first new one, so
            // branches and try regions still start where they did.
            var method = AccessTools.DeclaredMethod(typeof(FishRelay), picker);
            var outCode = new List<CodeInstruction>();
            int changed = 0;
            foreach (var ci in code)
            {
                if (!ci.Calls(getter))
                {
                    outCode.Add(ci);
                    continue;
                }
                changed++;
                var call = new CodeInstruction(OpCodes.Call, method);
                if (passTarget)
                {
                    // The target connection is passed to the picker.
                    var load = new CodeInstruction(OpCodes.Ldarg_2);
                    load.labels.AddRange(ci.labels);
                    load.blocks.AddRange(ci.blocks);
                    outCode.Add(load);
                }
                else
                {
                    call.labels.AddRange(ci.labels);
                    call.blocks.AddRange(ci.blocks);
                }
                outCode.Add(call);
            }
            // No replacement means the helper's body differs; throwing makes the Harmony patch,
            // and with it Install, fail rather than leave the original read in place.
            if (changed == 0)
            {
                throw new Exception("no read of BootstrapNetworkManager.instance found for " + picker);
            }
            return outCode;
        }

        private static readonly string[] CarrierTypes = { "GamePlayManager", "PlayerRespawnManager", "NetInteractionManager", "PlayerMovement" };
        private static readonly List<FishNet.Object.NetworkBehaviour> carriers = new List<FishNet.Object.NetworkBehaviour>();
        private static readonly HashSet<string> typesLogged = new HashSet<string>();
    }

    /// <summary>
    /// Catches the exceptions of MageConfigurationAPI's MainMenuManager.Awake postfix and warns
    /// about them once.
    /// </summary>
    internal static class MageConfigurationApiFix
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("MageConfigurationAPI Fix");
        private static bool reported;

        public static void Install(Harmony harmony, BepInEx.PluginInfo info)
        {
            // The patch type is looked up in the add-on's own assembly, reached through its plugin
            // instance, not by a global type name.
            var patch = info.Instance.GetType().Assembly.GetType("MageConfigurationAPI.Patches.UI.MainMenuManagerPatch");
            var awake = patch == null ? null : AccessTools.DeclaredMethod(patch, "Awake_Postfix");
            if (awake == null)
            {
                throw new Exception("MainMenuManagerPatch.Awake_Postfix not found (MageConfigurationAPI " + info.Metadata.Version + ")");
            }
            // A finalizer runs whether or not the postfix throws; returning null from it stops the
            // exception from propagating.
            harmony.Patch(awake, finalizer: new HarmonyMethod(AccessTools.Method(typeof(MageConfigurationApiFix), "Finalizer")));
            log.LogInfo("MageConfigurationAPI's menu errors are caught.");
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Only the first exception is logged; later ones are still swallowed, but silently.
            if (__exception != null && !reported)
            {
                reported = true;
                log.LogWarning("MageConfigurationAPI could not add its Mod Settings menu here (" + __exception.GetType().Name + "): the game's menus changed. Ignored; its menu still works in the main menu.");
            }
            return null;
        }
    }

    /// <summary>
    /// Opens MainMenuManager's in-game menu on Escape when the game does not: when
    /// SpellChooser.isSettingPage stayed set, when there is no SpellChooser in a started game, or
    /// when MainMenuManager's Update is not running.
    /// </summary>
    public class EscapeMenuGuard : MonoBehaviour
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Escape Menu");
        /// <summary>
        /// Frame number of the last completed MainMenuManager.Update, shared across instances; -1
        /// means it has not run yet.
        /// </summary>
        private static int lastMenuUpdateFrame = -1;
        private FieldInfo menuInstance, inGameMenu, gameHasStarted, isSettingPage, blackBackground, selectCanvas;
        private PropertyInfo chooserInstance;
        private MethodInfo toggleMenu;
        private readonly HashSet<string> reported = new HashSet<string>();

        /// <summary>
        /// Must run before Escape is pressed, since Check reads the members it fills. All of them
        /// are checked before Update is patched, so a changed game throws with nothing patched.
        /// </summary>
        public void Init(Harmony harmony)
        {
            var mainType = AccessTools.TypeByName("MainMenuManager");
            var chooserType = AccessTools.TypeByName("SpellChooser");
            if (mainType == null || chooserType == null)
            {
                throw new Exception("MainMenuManager or SpellChooser not found");
            }
            menuInstance = AccessTools.Field(mainType, "instance");
            inGameMenu = AccessTools.Field(mainType, "InGameMenu");
            gameHasStarted = AccessTools.Field(mainType, "GameHasStarted");
            toggleMenu = AccessTools.Method(mainType, "ToggleInGameMenu");
            chooserInstance = AccessTools.Property(chooserType, "instance");
            isSettingPage = AccessTools.Field(chooserType, "isSettingPage");
            blackBackground = AccessTools.Field(chooserType, "blackbackgrounnd");
            selectCanvas = AccessTools.Field(chooserType, "spellselectcanvas");
            var update = AccessTools.Method(mainType, "Update");
            if (menuInstance == null || inGameMenu == null || gameHasStarted == null || toggleMenu == null
                || chooserInstance == null || isSettingPage == null || blackBackground == null || selectCanvas == null || update == null)
            {
                throw new Exception("MainMenuManager or SpellChooser changed");
            }
            // A postfix runs only when Update returns normally, so an Update that throws counts as
            // not running; Priority.First puts it ahead of other postfixes.
            harmony.Patch(update, postfix: new HarmonyMethod(AccessTools.Method(typeof(EscapeMenuGuard), "AfterMenuUpdate")) { priority = Priority.First });
        }

        private static void AfterMenuUpdate()
        {
            lastMenuUpdateFrame = Time.frameCount;
        }

        private void LateUpdate()
        {
            // Unity calls LateUpdate after every Update of the frame, so by now the postfix has
            // stamped this frame if MainMenuManager.Update ran.
            if (!BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape))
            {
                return;
            }
            try
            {
                Check();
            }
            catch (Exception e)
            {
                // Check failures are logged once under the key "error" and are never rethrown into
                // Unity.
                if (reported.Add("error"))
                {
                    log.LogWarning("Escape check failed: " + Plugin.Message(e));
                }
            }
        }

        private void Check()
        {
            var menu = menuInstance.GetValue(null) as MonoBehaviour;
            // With no menu object or no in-game menu there is nothing to open.
            if (menu == null || (inGameMenu.GetValue(menu) as GameObject) == null)
            {
                return;
            }
            var chooser = chooserInstance.GetValue(null, null) as UnityEngine.Object;
            // No chooser while the game has not started means the title screen, where Escape is
            // left to the game.
            if (chooser == null && !(bool)gameHasStarted.GetValue(menu))
            {
                return;
            }
            // The book is showing: the game does the right thing.
            if (chooser != null && (Active(blackBackground, chooser) || Active(selectCanvas, chooser)))
            {
                return;
            }
            bool stuck = chooser != null && (bool)isSettingPage.GetValue(chooser);
            bool menuAlive = lastMenuUpdateFrame == Time.frameCount;
            // Only when the menu's Update ran, a chooser exists and it is not stuck does the game
            // handle Escape itself; every other combination opens the menu here.
            if (menuAlive && chooser != null && !stuck)
            {
                return;
            }
            // The first failing condition picks the reason: Update not running is checked before a
            // missing chooser, and a stuck chooser is the remaining case.
            string reason = !menuAlive ? "its menu script (MainMenuManager.Update) is not running"
                : chooser == null ? "it has no spell book (SpellChooser) in this game"
                : "the spell book stayed in its \"choosing spells\" state after closing";
            // The flag is cleared before toggling, so the chooser no longer reads as stuck on the
            // next press.
            if (stuck)
            {
                isSettingPage.SetValue(chooser, false);
            }
            toggleMenu.Invoke(menu, null);
            // Each reason is logged once; later presses with the same reason open the menu without
            // a warning.
            if (reported.Add(reason))
            {
                log.LogWarning("Escape: the game did not open its menu because " + reason + "; Spellmender opened it.");
            }
        }

        private static bool Active(FieldInfo field, object owner)
        {
            // activeSelf reads the object's own flag and ignores whether its parents are active; a
            // missing object counts as inactive.
            var go = field.GetValue(owner) as GameObject;
            return go != null && go.activeSelf;
        }
    }
}
