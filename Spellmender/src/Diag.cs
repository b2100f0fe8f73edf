/*
 * Installs logging hooks along the spell-cast path: the sender's CastSpellServer, the server and
 * observer RPC readers, the library's modded-spell spawn logic, and a one-time dump of the
 * spawnable prefab table when a player client starts. Install must run before any hook fires,
 * because it sets the log source and caches the reflection members the handlers read. Each handler
 * builds its message inside Safe, so a reflection or null failure inside a patched game method
 * becomes a warning rather than an exception.
 */
using BepInEx.Logging;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Spellmender
{
    // Spell-cast diagnostics: what spell casts arrive with on the server and the clients
    // (who observes the caster), and where modded spells are spawned.
    internal static class Diag
    {
        private static ManualLogSource log;
        private static FieldInfo spellprefabField;
        private static Type spellLogicType;
        /// <summary>
        /// Process-wide and never reset, so the prefab table is dumped at most once per run.
        /// </summary>
        private static bool tableLogged;

        public static void Install(Harmony harmony)
        {
            log = BlackMagicApiFix.Log;
            Type pageController = AccessTools.TypeByName("PageController");
            // May be null when the type or field is missing; Modded handles that case.
            spellprefabField = AccessTools.Field(pageController, "spellprefab");
            spellLogicType = AccessTools.TypeByName("BlackMagicAPI.Modules.Spells.SpellLogic");

            Patch(harmony, AccessTools.DeclaredMethod(pageController, "CastSpellServer"), "OnCastSent", false);
            // Matched by name prefix; the first declared method whose name starts with it is used.
            Patch(harmony, FirstStartingWith(pageController, "RpcReader___Server_CastSpellServer"), "OnServerReceivedCast", false);
            Patch(harmony, FirstStartingWith(pageController, "RpcReader___Observers_CastSpellObs"), "OnClientReceivedCast", false);
            Patch(harmony, AccessTools.DeclaredMethod(
                AccessTools.TypeByName("BlackMagicAPI.Patches.Items.PageControllerPatch"), "CastSpellObs_Logic"),
                "OnModdedSpellSpawned", false);
            // The only postfix here; every other hook is a prefix.
            Patch(harmony, AccessTools.DeclaredMethod(AccessTools.TypeByName("PlayerMovement"), "OnStartClient"), "OnPlayerStartClient", true);
            log.LogInfo("[diag] spell-cast diagnostics on");
        }

        /// <summary>
        /// A null target gives a warning and is skipped, so the remaining hooks still install.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string handler, bool postfix)
        {
            if (target == null)
            {
                log.LogWarning("[diag] no target for " + handler);
                return;
            }
            // Looked up by name in this class. Harmony binds handler parameters such as
            // __instance, ownerobj and conn to the target's by name.
            HarmonyMethod h = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Diag), handler));
            // 900 is above Priority.First (800), so these handlers run before most other prefixes
            // and postfixes on the same method.
            h.priority = 900;
            try
            {
                if (postfix)
                {
                    harmony.Patch(target, null, h);
                }
                else
                {
                    harmony.Patch(target, h);
                }
            }
            catch (Exception e)
            {
                log.LogWarning("[diag] " + handler + ": " + Plugin.Message(e));
            }
        }

        private static MethodInfo FirstStartingWith(Type type, string prefix)
        {
            return AccessTools.GetDeclaredMethods(type).FirstOrDefault(m => m.Name.StartsWith(prefix));
        }

        private static void OnCastSent(NetworkBehaviour __instance, GameObject ownerobj)
        {
            Safe(() => "cast sent: " + Describe(__instance) + " isOwner=" + __instance.IsOwner +
                " clientInit=" + __instance.IsClientInitialized + " caster=" + Name(ownerobj));
        }

        private static void OnServerReceivedCast(NetworkBehaviour __instance, NetworkConnection conn)
        {
            // A null connection is shown as "?" instead of a client id.
            Safe(() => "server received cast from client " + (conn == null ? "?" : conn.ClientId.ToString()) +
                ": " + Describe(__instance) + " observers=[" + Observers(__instance) + "]");
        }

        private static void OnClientReceivedCast(NetworkBehaviour __instance)
        {
            Safe(() => "cast received: " + Describe(__instance));
        }

        private static void OnModdedSpellSpawned(GameObject ownerobj)
        {
            Safe(() => "modded spell spawned here, caster=" + Name(ownerobj));
        }

        // Spawnable prefab table: the server and the clients must see the same IDs and the
        // same order, or network messages decode to the wrong prefab.
        private static void OnPlayerStartClient()
        {
            if (tableLogged)
            {
                return;
            }
            // Set before the dump is built, so a failed dump is not tried again.
            tableLogged = true;
            Safe(delegate
            {
                Type fm = AccessTools.TypeByName("FishUtilities.Managers.FishManager");
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                // Each item is read through its Item1 and Item2 fields as a hash string and a
                // NetworkObject.
                System.Collections.IEnumerable netObjs = AccessTools.Field(fm, "netObjs").GetValue(null) as System.Collections.IEnumerable;
                if (netObjs != null)
                {
                    foreach (object item in netObjs)
                    {
                        string hash = item.GetType().GetField("Item1").GetValue(item) as string ?? "?";
                        NetworkObject no = item.GetType().GetField("Item2").GetValue(item) as NetworkObject;
                        // For example, prefab 12 named Orb with a 20-character hash becomes
                        // "12=Orb#" followed by the hash's first 11 characters. A shorter hash is
                        // kept whole, and a missing one becomes "?".
                        parts.Add((no == null ? "?" : no.PrefabId.ToString() + "=" + no.gameObject.name) + "#" + hash.Substring(0, Math.Min(11, hash.Length)));
                    }
                }
                NetworkManager nm = AccessTools.Property(fm, "NetworkManager").GetValue(null, null) as NetworkManager;
                // -1 means there is no network manager or no spawnable prefab list.
                int spawnable = nm != null && nm.SpawnablePrefabs != null ? nm.SpawnablePrefabs.GetObjectCount() : -1;
                return "spawnable prefabs: " + spawnable + "; FishUtilities prefabs: " + string.Join(" | ", parts.ToArray());
            });
        }

        private static string Describe(NetworkBehaviour nb)
        {
            if (nb == null)
            {
                return "null";
            }
            NetworkObject no = nb.NetworkObject;
            return nb.gameObject.name + " obj=" + nb.ObjectId + " prefab=" + (no == null ? "?" : no.PrefabId.ToString()) +
                " owner=" + nb.OwnerId + " modded=" + Modded(nb);
        }

        private static string Modded(NetworkBehaviour nb)
        {
            // "no-spellprefab" means the field could not be resolved or the behaviour has no
            // prefab set.
            GameObject spellPrefab = spellprefabField == null ? null : spellprefabField.GetValue(nb) as GameObject;
            if (spellPrefab == null)
            {
                return "no-spellprefab";
            }
            // "yes" when the prefab has the library's SpellLogic component; the prefab name is
            // added either way.
            return (spellLogicType != null && spellPrefab.GetComponent(spellLogicType) != null
                ? "yes(" : "no(") + spellPrefab.name + ")";
        }

        private static string Observers(NetworkBehaviour nb)
        {
            System.Collections.Generic.HashSet<NetworkConnection> obs = nb.Observers;
            // A null observer set, or a null connection within it, is shown as "?".
            return obs == null ? "?" : string.Join(",", obs.Select(c => c == null ? "?" : c.ClientId.ToString()).ToArray());
        }

        private static string Name(GameObject go)
        {
            return go == null ? "null" : go.name;
        }

        private static void Safe(Func<string> message)
        {
            try
            {
                // The message is built inside the try, so exceptions thrown while formatting it
                // are caught too.
                log.LogInfo("[diag] " + message());
            }
            catch (Exception e)
            {
                log.LogWarning("[diag] failed: " + Plugin.Message(e));
            }
        }
    }
}
