/*
 * Constants naming the config file, section and key that Initialize reads to decide whether the
 * patch runs, and the description Bind attaches to that key.
 */
namespace Spellmender
{
/// <summary>
/// The options of the old spell API patch.
/// </summary>
internal static class Settings 
{
    public const string ConfigFileName = "magearena.spellmender.cfg";
    public const string PatchSection = "BlackMagicAPI";
    public const string PatchKey = "PatchForOldSpellMods";
    public const string PatchDescription = "Before the game loads the mods, rewrites BlackMagicAPI.dll so spell mods written for the old API (1.x/2.x) load and cast. Mods for BlackMagicAPI 3.x are unaffected.";
}
}
