/*
 * Holds the names of the old-spell-mod setting in one place, so the plugin's binding and any other
 * reader of the cfg file use the same file, section, key and text.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Spellmender;

/// <summary>Names shared with the setting for old spell mods.</summary>
internal static class Settings
{
    /// <summary>This plugin's cfg file.</summary>
    public const string ConfigFileName = "magearena.spellmender.cfg";

    /// <summary>
    /// The same section as the BlackMagicAPI Fix and SpellCastDiagnostics settings.
    /// </summary>
    public const string PatchSection = "BlackMagicAPI";
    public const string PatchKey = "PatchForOldSpellMods";

    public const string PatchDescription =
        "Before the game loads the mods, rewrites BlackMagicAPI.dll so spell mods written for the old " +
        "API (1.x/2.x) load and cast. Mods for BlackMagicAPI 3.x are unaffected.";
}
