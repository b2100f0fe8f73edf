/*
 * Stand-in for the MageConfigurationAPI settings-menu mod (a BepInEx plugin), not the mod itself.
 * At startup it patches MainMenuManager.Awake to add its Mod Settings button to the title menu.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MageConfigurationAPI
{
    [BepInPlugin("com.d1gq.mage.configuration.api", "MageConfigurationAPI", "1.0.0")]
    public class MageConfigurationAPIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.d1gq.mage.configuration.api").Patch(AccessTools.Method(typeof(MainMenuManager), "Awake"),
                postfix: new HarmonyMethod(typeof(Patches.UI.MainMenuManagerPatch), "Awake_Postfix"));
        }
    }
}

namespace MageConfigurationAPI.Patches.UI
{
    public static class MainMenuManagerPatch
    {
        /// <summary>Adds the Mod Settings button to the title menu's layout; where there is no such
        /// layout (a lobby or a game) the lookup gives null and this throws.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Awake_Postfix()
        {
            Object.FindAnyObjectByType<MainMenuLayout>().buttons.Add("Mod Settings");
        }
    }
}
