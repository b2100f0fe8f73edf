/*
 * Stand-in for the MageConfigurationAPI settings-menu mod (a BepInEx plugin), not the mod itself.
 */
using BepInEx;

namespace MageConfigurationAPI
{
    [BepInPlugin("com.d1gq.mage.configuration.api", "MageConfigurationAPI", "1.0.0")]
    public class MageConfigurationAPIPlugin : BaseUnityPlugin
    {
    }
}
