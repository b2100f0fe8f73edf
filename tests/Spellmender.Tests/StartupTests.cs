/*
 * The plugin's start (Plugin.Awake and Plugin.Start) as the chainloader runs it.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Spellmender.Tests
{
    /// <summary>
    /// Startup checks: the first two facts read what the shared World's start produced, and the
    /// others run the example in a separate process on a fresh folder, because those starts need
    /// other files or settings.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void StartWritesEverySettingAndReportsReady()
        {
            // Before the start, World wrote only the SpellCastDiagnostics line into this file, so
            // each other expected line shows the plugin filled in its defaults.
            string cfg = File.ReadAllText(Path.Combine(World.Root, "BepInEx", "config", "magearena.spellmender.cfg"));
            foreach (string line in new[] { "[BlackMagicAPI]", "Fix = true", "PatchForOldSpellMods = true", "SpellCastDiagnostics = true",
                "[FishUtilities]", "[ModSync]", "LobbyLockKey = F9", "[Steam Join]", "Enabled = true", "Team = Auto",
                "ShowJoinGame = true", "InviteKey = F8", "[MageConfigurationAPI]", "[Escape Menu]" })
            {
                // The trailing newline keeps a line from matching as the start of a longer one,
                // such as "InviteKey = F8" inside "InviteKey = F80".
                Assert.Contains(line + "\n", cfg);
            }
            // Raised by the postfix on BootstrapManager.Start.
            Assert.True((bool)World.Type("magearena.spellmender", "Spellmender.Plugin")
                .GetField("IsSteamReady", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            // Log holds everything recorded on the console since World's static constructor began.
            Assert.Contains("Spellmender 1.0.1 ready: ", World.Log);
        }

        [Fact]
        public void ASettingChangedInTheFileIsReadBack()
        {
            string game = World.NewFolder("settings");
            // The first run installs the new folder and leaves the config file there to edit.
            ExampleRun.Start(game, "--seconds", "0.1");
            string cfg = Path.Combine(game, "BepInEx", "config", "magearena.spellmender.cfg");
            // The group captures the [Escape Menu] header, its blank line and one "##" line, so
            // only the Fix right under that section becomes false and the Fix under
            // [BlackMagicAPI] stays true; if the layout differs, nothing is replaced and the check
            // below fails.
            File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), @"(\[Escape Menu\]\n\n##[^\n]*\n)Fix = true", "$1Fix = false"));
            string output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("Escape menu off.", output);
        }

        [Fact]
        public void OldPluginsTurnTheirPartsOff()
        {
            string game = World.NewFolder("old-build");
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            // Installing a plugin with this GUID keeps Spellmender off as a whole.
            TestMods.Plugin(plugins, "local.magearena.fixes", "MageArenaFixes");
            string output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("Spellmender stays off", output);
            // Without "ready:", the startup line the first fact checks was never printed.
            Assert.DoesNotContain("ready:", output);

            // A new folder keeps the first case's plugin out of the second run.
            game = World.NewFolder("old-steamjoin");
            TestMods.Plugin(Path.Combine(game, "BepInEx", "plugins"), "local.steamjoin", "SteamJoin");
            output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("Steam Join off (old plugin)", output);
            Assert.Contains("local-SteamJoin", output);
        }
    }
}
