/*
 * Applies the spell-modding library's Harmony patch classes from its assembly one class at a time,
 * so one failing class does not stop the rest. Install first checks that the known failing class
 * exists and gathers the patch classes Harmony already holds. It then skips the failing class,
 * sends two classes through guard patches and applies the rest as usual. The guards read library
 * patch methods that PatchServerCraft and PatchSoupManController store in static fields, so each
 * guard is installed only after its fields are set. ReportOldSpellMods runs on its own and only
 * logs.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Spellmender
{
    // BlackMagicAPI 3.0.2 on Harmony 2.x: its patch classes are applied here one by one,
    // skipping the one that fails and guarding the ones that break.
    internal static class BlackMagicApiFix
    {
        /// <summary>
        /// Diag also uses this as its log source.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BlackMagicAPI Fix");

        // The patch class that fails to apply; it is skipped.
        private const string FailingPatch = "BlackMagicAPI.Patches.Generation.PaperInteractPatch";

        /// <summary>
        /// Set by PatchServerCraft and checked for null there before the guard is installed, so
        /// ServerCraftGuard can always call it.
        /// </summary>
        private static MethodInfo serverCraftPrefix;
        /// <summary>
        /// Resolved on the first guard call from the instance's runtime type, then reused for every
        /// later call.
        /// </summary>
        private static PropertyInfo isServerInitialized;
        /// <summary>
        /// Set by PatchSoupManController; read by SoupManControllerGuard together with soupMapping.
        /// </summary>
        private static MethodInfo soupStartPostfix;
        private static FieldInfo soupMapping;

        public static void Install(PluginInfo bmapi)
        {
            // A different version only triggers a warning; whether patching goes ahead depends on
            // the failing-class check below.
            if (bmapi.Metadata.Version.ToString() != "3.0.2")
            {
                Log.LogWarning("Written for BlackMagicAPI 3.0.2, found " + bmapi.Metadata.Version + ".");
            }

            Assembly asm = bmapi.Instance.GetType().Assembly;
            // Harmony's helper returns the types that load even when some types in the assembly
            // fail to load.
            Type[] types = AccessTools.GetTypesFromAssembly(asm);

            // Not the build these methods targeted: do nothing rather than patch blind.
            if (!types.Any(t => t.FullName == FailingPatch))
            {
                // The failing class serves as a marker of the expected build, so its absence stops
                // all patching.
                Log.LogWarning(FailingPatch + " not found: this BlackMagicAPI build is different, doing nothing.");
                return;
            }

            // Every patch made here, including the two guards, belongs to this Harmony instance.
            Harmony harmony = new Harmony("com.d1gq.black.magic.api");
            // Taken once before the loop, so it holds only patches that were present before this
            // method ran, such as those the library applied itself.
            HashSet<Type> installed = InstalledPatchTypes();
            int applied = 0, failed = 0, alreadyInstalled = 0;

            foreach (Type patchClass in types)
            {
                // Only classes that carry a Harmony attribute directly are treated as patch
                // classes.
                if (!patchClass.IsDefined(typeof(HarmonyAttribute), false))
                {
                    continue;
                }
                // This check comes before the failing-class check, so a failing class that is
                // already installed is counted as installed.
                if (installed.Contains(patchClass))
                {
                    alreadyInstalled++;
                    continue;
                }
                if (patchClass.FullName == FailingPatch)
                {
                    continue;
                }

                try
                {
                    // The match is on the short name, so any class with this name in the assembly
                    // takes the guarded route. The class's own attributes are never applied.
                    if (patchClass.Name == "ServerCraftPatch")
                    {
                        PatchServerCraft(harmony, patchClass);
                    }
                    else if (patchClass.Name == "SoupManControllerPatch")
                    {
                        PatchSoupManController(harmony, patchClass);
                    }
                    else
                    {
                        // Applies every annotated patch method of the class.
                        harmony.CreateClassProcessor(patchClass).Patch();
                    }
                    applied++;
                    Log.LogInfo("Applied " + patchClass.FullName);
                }
                catch (Exception e)
                {
                    // Exceptions from the guarded routes, such as a missing target, land here too;
                    // the class counts as failed and the loop moves on.
                    failed++;
                    Log.LogError("Could not apply " + patchClass.FullName + ": " + Plugin.Message(e));
                }
            }

            Log.LogInfo("BlackMagicAPI patch classes: " + alreadyInstalled + " installed by BlackMagicAPI, "
                + applied + " installed here, " + failed + " failed.");
            // Runs whether or not some classes failed.
            RunSkippedStartup(asm, bmapi.Instance);
        }

        // Reports whether BlackMagicAPI.dll is patched for the old spell API and which loaded mods need it.
        public static void ReportOldSpellMods(PluginInfo bmapi)
        {
            try
            {
                // The code treats a CastSpell overload whose first parameter is a GameObject as
                // the sign that the dll was modified for the old API.
                Type logicType = bmapi.Instance.GetType().Assembly.GetType("BlackMagicAPI.Modules.Spells.SpellLogic");
                bool dllPatched = logicType != null && logicType.GetMethods()
                    .Any(m => m.Name == "CastSpell" && m.GetParameters().Length > 0 &&
                              m.GetParameters()[0].ParameterType == typeof(GameObject));

                List<string> oldMods = new List<string>();
                foreach (PluginInfo p in Chainloader.PluginInfos.Values)
                {
                    // Plugins that have no loaded instance cannot be inspected and are skipped.
                    if (p.Instance == null)
                    {
                        continue;
                    }
                    AssemblyName dep = p.Instance.GetType().Assembly.GetReferencedAssemblies()
                        .FirstOrDefault(a => a.Name == "BlackMagicAPI");
                    // A mod counts as old when it references the library assembly with a major
                    // version below 3.
                    if (dep != null && dep.Version != null && dep.Version.Major < 3)
                    {
                        oldMods.Add(p.Metadata.Name);
                    }
                }

                // When the dll is unmodified and no old mods are found, nothing is logged.
                if (dllPatched)
                {
                    Log.LogInfo("BlackMagicAPI.dll is patched for the old spell API" +
                        (oldMods.Count > 0 ? "; old spell mods: " + string.Join(", ", oldMods.ToArray()) : "") + ".");
                }
                else if (oldMods.Count > 0)
                {
                    Log.LogWarning("BlackMagicAPI.dll is not patched for the old spell API " +
                        "(is Spellmender.Patcher.dll in BepInEx\\patchers? see the preloader lines at the top of the log); " +
                        "these spells will not load: " + string.Join(", ", oldMods.ToArray()));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Old spell API check failed: " + Plugin.Message(e));
            }
        }

        private static HashSet<Type> InstalledPatchTypes()
        {
            HashSet<Type> types = new HashSet<Type>();
            // Covers patches from every Harmony instance in the process, not just the library's.
            foreach (MethodBase target in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(target);
                if (info == null)
                {
                    continue;
                }
                // All four patch kinds are checked, so a class that contributes only a transpiler
                // or finalizer is still counted.
                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    if (patch.PatchMethod != null)
                    {
                        types.Add(patch.PatchMethod.DeclaringType);
                    }
                }
            }
            return types;
        }

        // ServerCraftPatch's Prefix runs only where IsServerInitialized is set; elsewhere
        // the original ServerCraft runs untouched.
        private static void PatchServerCraft(Harmony harmony, Type patchType)
        {
            // A missing type, method or Prefix throws, and Install records that as a failed class.
            MethodInfo target = AccessTools.DeclaredMethod(AccessTools.TypeByName("CraftingForge"), "ServerCraft");
            serverCraftPrefix = AccessTools.DeclaredMethod(patchType, "Prefix");
            if (target == null || serverCraftPrefix == null)
            {
                throw new Exception("CraftingForge.ServerCraft or the patch's Prefix is missing");
            }
            HarmonyMethod guard = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BlackMagicApiFix), "ServerCraftGuard"));
            // First priority puts the guard ahead of other prefixes on ServerCraft.
            guard.priority = Priority.First;
            harmony.Patch(target, prefix: guard);
        }

        /// <summary>
        /// Returning true lets the original and later prefixes run. On an initialized server the
        /// library Prefix's bool decides instead. Prefix gets only the instance as its argument.
        /// </summary>
        private static bool ServerCraftGuard(object __instance)
        {
            if (isServerInitialized == null)
            {
                isServerInitialized = AccessTools.Property(__instance.GetType(), "IsServerInitialized");
            }
            if (!(bool)isServerInitialized.GetValue(__instance, null))
            {
                return true;
            }
            return (bool)serverCraftPrefix.Invoke(null, new object[] { __instance });
        }

        // The patch's Start_Postfix runs after SoupManController.Awake instead, and only
        // once SoupManager.Mapping has entries.
        private static void PatchSoupManController(Harmony harmony, Type patchType)
        {
            // The guard is a postfix on Awake, not on Start.
            MethodInfo target = AccessTools.DeclaredMethod(AccessTools.TypeByName("SoupManController"), "Awake");
            soupStartPostfix = AccessTools.DeclaredMethod(patchType, "Start_Postfix");
            Type soupManager = patchType.Assembly.GetType("BlackMagicAPI.Managers.SoupManager");
            soupMapping = soupManager == null ? null : AccessTools.Field(soupManager, "Mapping");
            if (target == null || soupStartPostfix == null || soupMapping == null)
            {
                throw new Exception("SoupManController.Awake, Start_Postfix or SoupManager.Mapping is missing");
            }
            HarmonyMethod guard = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BlackMagicApiFix), "SoupManControllerGuard"));
            // Runs before other postfixes on Awake.
            guard.priority = Priority.First;
            harmony.Patch(target, postfix: guard);
        }

        private static void SoupManControllerGuard(object __instance)
        {
            // Static field, so it is read with a null target.
            object mapping = soupMapping.GetValue(null);
            ICollection col = mapping as ICollection;
            IEnumerable seq = mapping as IEnumerable;
            // Uses Count for an ICollection, otherwise steps the enumerator once. A null or empty
            // Mapping, such as a dictionary with Count 0, gives false.
            bool any = col != null ? col.Count > 0 : (seq != null && seq.GetEnumerator().MoveNext());
            // When Mapping is empty, Start_Postfix is skipped for this Awake and is not tried
            // again here.
            if (any)
            {
                soupStartPostfix.Invoke(null, new object[] { __instance });
            }
        }

        // BlackMagicAPI's own startup steps (hash sync, the startup log coroutine) are run here.
        private static void RunSkippedStartup(Assembly asm, BaseUnityPlugin bmapi)
        {
            // Each step has its own try, so a failing hash sync does not stop the coroutine from
            // starting.
            try
            {
                AccessTools.Method(asm.GetType("BlackMagicAPI.Managers.SynchronizeManager"), "UpdateSyncHash").Invoke(null, null);
            }
            catch (Exception e)
            {
                Log.LogWarning("UpdateSyncHash: " + Plugin.Message(e));
            }
            try
            {
                // If the method is absent, this step is skipped without a warning.
                MethodInfo log = AccessTools.Method(bmapi.GetType(), "CoWaitForChainloaderToLog");
                if (log != null)
                {
                    // Runs the coroutine on the library's own plugin component.
                    bmapi.StartCoroutine((IEnumerator)log.Invoke(bmapi, null));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("CoWaitForChainloaderToLog: " + Plugin.Message(e));
            }
        }
    }
}
