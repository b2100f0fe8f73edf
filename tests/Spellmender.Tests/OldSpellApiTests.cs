/*
 * The preloader's rewrite of BlackMagicAPI.dll for old spell mods (Spellmender.Patcher), and the
 * plugin's report of it (BlackMagicApiFix.ReportOldSpellMods).
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using UnityEngine;
using Xunit;

namespace Spellmender.Tests
{
    /// <summary>
    /// Checks the preloader's work on BlackMagicAPI from three sides: log lines and reflection
    /// calls into the library the World already patched at start-up, direct PatchFile calls on
    /// small libraries from OldSpellMods, and a separate game run with the patch switched off in
    /// its config.
    /// </summary>
    public class OldSpellApiTests
    {
        [Fact]
        public void AnOldSpellModCastsThroughThePatchedLibrary()
        {
            Assert.Contains("[Info   :Spellmender] BlackMagicAPI (" + Path.Combine("BlackMagicAPI", "BlackMagicAPI.dll")
                + "): patched for the old spell API (version 3.0.2.0)", World.Log);
            // The old mod's Spell overrides only the 2.x CastSpell; calling the current signature
            // and finding its arguments in Args shows the patched library forwards to it.
            Type spell = World.Type("test.oldspell", "OldSpell.Spell");
            MethodInfo cast = spell.GetMethod("CastSpell", new[] { typeof(PlayerMovement), typeof(PageController), typeof(Vector3), typeof(Vector3), typeof(int) });
            PlayerMovement caster = new GameObject("caster").AddComponent<PlayerMovement>();
            Component[] spells = { new GameObject("spell").AddComponent(spell), new GameObject("spell").AddComponent(spell) };
            for (int i = 0; i < 2; i++)
            {
                // Round 0 passes a caster, round 1 null; the override records caster.gameObject or
                // null, then the two vectors and level 2 or 3 unchanged.
                object[] args = { i == 0 ? caster : null, null, new Vector3(1, 2, i), new Vector3(0, 0, 1), 2 + i };
                Assert.True((bool)cast.Invoke(spells[i], args));
                Assert.Equal(new[] { i == 0 ? caster.gameObject : null, args[2], args[3], args[4] }, (object[])spell.GetField("Args").GetValue(null));
            }
            UnityEngine.Object.Destroy(caster.gameObject);
            // With the caster gone, both spell objects last past 119.9 s and are destroyed by
            // 120.1 s.
            EngineLoop.Run(119.9f);
            // Unity's null comparison counts a destroyed object as null, which both checks rely
            // on.
            Assert.All(spells, s => Assert.True(s.gameObject != null));
            EngineLoop.Run(0.2f);
            Assert.All(spells, s => Assert.True(s.gameObject == null));
        }

        [Fact]
        public void CheckCompatibilityAcceptsTheCurrentVersionAndOlderMajors()
        {
            Type compat = World.Type("com.d1gq.black.magic.api", "BlackMagicAPI.Managers.CompatibilityManager");
            Func<Version, bool> check = v => (bool)compat.GetMethod("CheckCompatibility").Invoke(null, new object[] { v });
            // As far as these cases go, a version passes when it equals COMPATIBILITY_VERSION or
            // its major is 1 or 2.
            Assert.True(check((Version)compat.GetProperty("COMPATIBILITY_VERSION").GetValue(null)));
            Assert.True(check(new Version(1, 0)) && check(new Version(2, 5, 1)));
            Assert.False(check(null) || check(new Version(0, 9)) || check(new Version(3, 1)) || check(new Version(4, 0)));
        }

        [Fact]
        public void OnlyWhatOldModsUseIsMadePublicAndOtherLibrariesAreLeftAlone()
        {
            string dir = World.NewFolder("open");
            // HiddenLibrary has neither SpellLogic nor CompatibilityManager, so only the access
            // part of the patch can apply to it.
            string api = OldSpellMods.HiddenLibrary(Path.Combine(dir, "BlackMagicAPI.dll"));
            string current = OldSpellMods.UsingHidden(dir, "NewUser", new Version(3, 0, 2, 0));
            string native = Path.Combine(dir, "native.dll");
            File.WriteAllText(native, "not managed code");
            // A mod built against 3.0.2 and a file that is not managed code give no reason to
            // change anything, and the bytes stay the same.
            Unchanged(api, () => Assert.Equal("SpellLogic or CompatibilityManager not found, left as is", Patch(api, current, native)));

            string old = OldSpellMods.UsingHidden(dir, "OldUser", new Version(2, 1, 0, 0));
            // Only what OldUser's Use reaches is opened: Hidden, Outer because its public nested
            // Inner is reached, Run and count; Unused is not, and Spin stays as it was though Use
            // calls it.
            Assert.Equal("SpellLogic or CompatibilityManager not found, left as is; made public for old spell mods: "
                + "BlackMagicAPI.Hidden, BlackMagicAPI.Outer, Hidden.Run, Hidden.count (version 3.0.2.0)", Patch(api, current, old, native));
            using (ModuleDefinition module = ModuleDefinition.ReadModule(api))
            {
                TypeDefinition hidden = module.GetType("BlackMagicAPI.Hidden");
                // Hidden, Outer, count, then Run, Unused and Spin.
                Assert.Equal("True True True True False False", string.Join(" ", new[] { hidden.IsPublic, module.GetType("BlackMagicAPI.Outer").IsPublic,
                    hidden.Fields[0].IsPublic }.Concat(hidden.Methods.Select(m => m.IsPublic))));
            }

            string patched = Path.Combine(dir, "patched.dll");
            // The World's copy was patched at start-up, so PatchFile must recognise it and write
            // nothing.
            File.Copy(Path.Combine(World.Root, "BepInEx", "plugins", "BlackMagicAPI", "BlackMagicAPI.dll"), patched);
            Unchanged(patched, () => Assert.Equal("already patched", Patch(patched)));
        }

        [Fact]
        public void ReportNamesOldSpellModsAndWarnsWhenThePatchIsOff()
        {
            Assert.Contains("BlackMagicAPI.dll is patched for the old spell API; old spell mods: OldSpell.", World.Log);

            string game = World.NewFolder("patch-off");
            string config = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;
            // With PatchForOldSpellMods off the plugin names the spell that will not load, and the
            // library stays byte for byte the one from game-files.
            File.WriteAllText(Path.Combine(config, "magearena.spellmender.cfg"), "[BlackMagicAPI]\nPatchForOldSpellMods = false\n");
            OldSpellMods.Spell(Path.Combine(game, "BepInEx", "plugins"), "OldSpell");
            string output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("Old spell API patch for BlackMagicAPI is off in the settings.", output);
            Assert.Contains("these spells will not load: OldSpell", output);
            string library = Path.Combine("plugins", "BlackMagicAPI", "BlackMagicAPI.dll");
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "game-files", library)), File.ReadAllBytes(Path.Combine(game, "BepInEx", library)));
        }

        private static void Unchanged(string file, Action act)
        {
            // A whole-file byte comparison, so any rewrite at all fails it.
            byte[] before = File.ReadAllBytes(file);
            act();
            Assert.Equal(before, File.ReadAllBytes(file));
        }

        /// <summary>PatchFile of the patcher the World's preloader loaded.</summary>
        private static string Patch(string api, params string[] mods)
        {
            // Single demands exactly one loaded assembly of this name, the one the World's
            // preloader loaded.
            Type patcher = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "Spellmender.Patcher").GetType("Spellmender.Patcher");
            return (string)patcher.GetMethod("PatchFile").Invoke(null, new object[] { api, new string[0], mods });
        }
    }
}
