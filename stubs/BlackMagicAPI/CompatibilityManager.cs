/*
 * Stand-in for the BlackMagicAPI spell-modding library, not the library itself: the check of the
 * API version a spell mod was written for.
 */
using System;

namespace BlackMagicAPI.Managers
{
    public static class CompatibilityManager
    {
        /// <summary>The API version spell mods must be written for.</summary>
        public static Version COMPATIBILITY_VERSION { get; } = new Version(3, 0, 2);

        /// <summary>Only the current version is accepted.</summary>
        public static bool CheckCompatibility(Version version)
        {
            return version == COMPATIBILITY_VERSION;
        }
    }
}
