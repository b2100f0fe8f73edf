/*
 * Stand-in for the BlackMagicAPI spell-modding library (a BepInEx plugin), not the library itself.
 */
using BepInEx;

namespace BlackMagicAPI
{
    [BepInPlugin("com.d1gq.black.magic.api", "BlackMagicAPI", "3.0.2")]
    public class BlackMagicManager : BaseUnityPlugin
    {
    }
}
