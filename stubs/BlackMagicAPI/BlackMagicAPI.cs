/*
 * Stand-in for the BlackMagicAPI spell-modding library (a BepInEx plugin), not the library itself.
 * Its startup applies its Harmony patch classes in a fixed order and stops at the first that
 * fails; on this game build that is PaperInteractPatch, so the classes after it, the sync hash and
 * the startup log are skipped.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Bootstrap;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Patches.Generation;
using BlackMagicAPI.Patches.Items;
using BlackMagicAPI.Patches.Network;
using HarmonyLib;

namespace BlackMagicAPI
{
    [BepInPlugin("com.d1gq.black.magic.api", "BlackMagicAPI", "3.0.2")]
    public class BlackMagicManager : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new Harmony("com.d1gq.black.magic.api");
            foreach (Type patch in new[] { typeof(PageControllerPatch), typeof(PaperInteractPatch), typeof(ServerCraftPatch),
                typeof(SoupManControllerPatch), typeof(BootstrapManagerPatch) })
            {
                harmony.CreateClassProcessor(patch).Patch();
            }
            SynchronizeManager.UpdateSyncHash();
            StartCoroutine(CoWaitForChainloaderToLog());
        }

        private IEnumerator CoWaitForChainloaderToLog()
        {
            while (!Chainloader.AllLoaded)
            {
                yield return null;
            }
            Logger.LogInfo("BlackMagicAPI ready: " + Chainloader.PluginInfos.Count + " plugins loaded, sync hash " + SynchronizeManager.SyncHash);
        }
    }
}
