/*
 * Stand-in for the ModSync mod-check mod (a BepInEx plugin), not the mod itself.
 */
using BepInEx;

namespace ModSync
{
    [BepInPlugin("com.magearena.modsync", "ModSync", "1.1.0")]
    public class ModSyncPlugin : BaseUnityPlugin
    {
    }
}
