/*
 * Stand-in for the FishUtilities networking helper mod (a BepInEx plugin), not the mod itself.
 */
using BepInEx;

namespace FishUtilities
{
    [BepInPlugin("com.d1gq.fish.utilities", "FishUtilities", "1.4.0")]
    public class FishUtilitiesPlugin : BaseUnityPlugin
    {
    }
}
