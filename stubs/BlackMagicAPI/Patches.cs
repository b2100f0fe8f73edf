/*
 * Stand-in for the BlackMagicAPI spell-modding library, not the library itself: its Harmony patch
 * classes on the game.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Modules.Spells;
using HarmonyLib;
using UnityEngine;

namespace BlackMagicAPI.Patches.Items
{
    /// <summary>A page whose prefab carries a SpellLogic casts through the library.</summary>
    [HarmonyPatch(typeof(PageController), "CastSpellObs")]
    public static class PageControllerPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PageController __instance, GameObject ownerobj, Vector3 spawnpos, Vector3 viewDirectionVector, int level)
        {
            if (__instance.spellprefab == null || __instance.spellprefab.GetComponent(typeof(SpellLogic)) == null)
            {
                return true;
            }
            CastSpellObs_Logic(ownerobj, __instance, spawnpos, viewDirectionVector, level);
            return false;
        }

        /// <summary>Spawns the modded spell and lets its logic cast it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CastSpellObs_Logic(GameObject ownerobj, PageController page, Vector3 spawnpos, Vector3 viewDirectionVector, int level)
        {
            SpellLogic prefab = (SpellLogic)page.spellprefab.GetComponent(typeof(SpellLogic));
            SpellLogic spell = (SpellLogic)new GameObject(page.spellprefab.name).AddComponent(prefab.GetType());
            PlayerMovement caster = ownerobj == null ? null : (PlayerMovement)ownerobj.GetComponent(typeof(PlayerMovement));
            spell.CastSpell(caster, page, spawnpos, viewDirectionVector, level);
        }
    }
}

namespace BlackMagicAPI.Patches.Generation
{
    /// <summary>Targets PageController.PaperInteract, which this game build no longer has.</summary>
    [HarmonyPatch(typeof(PageController), "PaperInteract")]
    public static class PaperInteractPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
        }
    }

    /// <summary>The server crafts the library's recipes itself.</summary>
    [HarmonyPatch(typeof(CraftingForge), "ServerCraft")]
    public static class ServerCraftPatch
    {
        private static bool Prefix(CraftingForge __instance)
        {
            // The crafting player is known on the server only.
            int client = __instance.crafter.ClientId;
            if (!RecipeManager.Recipes.TryGetValue(string.Join("+", __instance.slots), out string item))
            {
                return true;
            }
            __instance.crafted = item + " for client " + client;
            __instance.slots.Clear();
            return false;
        }
    }

    /// <summary>Hands the registered soups to the soup man when he starts.</summary>
    [HarmonyPatch(typeof(SoupManController), "Start")]
    public static class SoupManControllerPatch
    {
        [HarmonyPostfix]
        private static void Start_Postfix(SoupManController __instance)
        {
            foreach (KeyValuePair<string, string> soup in SoupManager.Mapping)
            {
                __instance.soups[soup.Key] = soup.Value;
            }
        }
    }
}

namespace BlackMagicAPI.Patches.Network
{
    /// <summary>Tells, once the game has started, what the library has registered.</summary>
    [HarmonyPatch(typeof(BootstrapManager), "Start")]
    public static class BootstrapManagerPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            Logger.CreateLogSource("BlackMagicAPI").LogInfo("Registered: " + RecipeManager.Recipes.Count + " recipes, "
                + SoupManager.Mapping.Count + " soups.");
        }
    }
}
