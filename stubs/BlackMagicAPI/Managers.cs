/*
 * Stand-in for the BlackMagicAPI spell-modding library, not the library itself: what spell mods
 * register (crafting recipes, soups) and the hash players compare to see they have the same.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BlackMagicAPI.Managers
{
    public static class RecipeManager
    {
        /// <summary>Ingredients joined by "+", in slot order, to the item they craft.</summary>
        public static Dictionary<string, string> Recipes = new Dictionary<string, string>();
    }

    public static class SoupManager
    {
        /// <summary>Ingredient to the soup it makes.</summary>
        public static Dictionary<string, string> Mapping = new Dictionary<string, string>();
    }

    public static class SynchronizeManager
    {
        public static string SyncHash { get; private set; }

        /// <summary>Hashes every registration, so two players with the same mods get the same hash.</summary>
        public static void UpdateSyncHash()
        {
            string all = string.Join("\n", RecipeManager.Recipes.Concat(SoupManager.Mapping)
                .Select(e => e.Key + "=" + e.Value).OrderBy(e => e, System.StringComparer.Ordinal));
            using (MD5 md5 = MD5.Create())
            {
                SyncHash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(all)).Select(b => b.ToString("x2")));
            }
        }
    }
}
