/*
 * MageConfigurationApiFix and EscapeMenuGuard as Plugin.Start installed them. Warnings come once
 * per process, so each reason is met in one test only (Game() holds the title layout for this).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using Xunit;

namespace Spellmender.Tests
{
    public class MenuTests : IDisposable
    {
        private readonly List<GameObject> made = new List<GameObject>();

        [Fact]
        public void TheAddOnsErrorInAGameIsSwallowedWithOneWarning()
        {
            int mark = World.Mark();
            Make<MainMenuManager>();
            Make<MainMenuManager>();
            string log = World.Since(mark);
            Assert.Single(Regex.Matches(log, "MageConfigurationAPI could not add its Mod Settings menu here"));
            Assert.DoesNotContain("Unity Log", log);
            // In the title scene the add-on still adds its button.
            MainMenuLayout layout = Make<MainMenuLayout>();
            Make<MainMenuManager>();
            Assert.Equal(new[] { "Mod Settings" }, layout.buttons);

            // Without the fix the exception reaches the game.
            string game = GameScene("mca-off");
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "magearena.spellmender.cfg"), "[MageConfigurationAPI]\nFix = false\n");
            Assert.Contains("[Error  : Unity Log] System.NullReferenceException", ExampleRun.Start(game, "--seconds", "0.1"));
        }

        [Fact]
        public void EscapeWithAStuckSpellBookOpensTheMenu()
        {
            (MainMenuManager menu, SpellChooser book) = Game();
            book.isSettingPage = true;
            int mark = World.Mark();
            World.Press(KeyCode.Escape);
            Assert.True(menu.InGameMenu.activeSelf);
            Assert.False(book.isSettingPage);
            Assert.Contains("spell book stayed in its \"choosing spells\" state after closing; Spellmender opened it", World.Since(mark));
        }

        [Fact]
        public void TheGuardOpensTheMenuOnlyWhereTheGameDoesNot()
        {
            (MainMenuManager menu, SpellChooser book) = Game();
            int mark = World.Mark();
            // The game opens its menu itself; a second toggle by the guard would close it again.
            World.Press(KeyCode.Escape);
            Assert.True(menu.InGameMenu.activeSelf);
            // While the spell book shows, Escape is the book's.
            menu.InGameMenu.SetActive(false);
            book.spellselectcanvas.SetActive(true);
            World.Press(KeyCode.Escape);
            Assert.False(menu.InGameMenu.activeSelf);
            Assert.DoesNotContain("Spellmender opened it", World.Since(mark));

            // The menu script stopped: each press toggles (open, shut), the reason is logged once.
            book.spellselectcanvas.SetActive(false);
            menu.enabled = false;
            World.Press(KeyCode.Escape);
            World.Press(KeyCode.Escape);
            Assert.False(menu.InGameMenu.activeSelf);
            Assert.Single(Regex.Matches(World.Since(mark), @"Update\) is not running; Spellmender"));

            // A started game with no spell book.
            menu.enabled = true;
            GameObject.Destroy(book.gameObject);
            EngineLoop.Frame();
            World.Press(KeyCode.Escape);
            Assert.True(menu.InGameMenu.activeSelf);
            Assert.Contains("no spell book (SpellChooser) in this game; Spellmender opened it", World.Since(mark));
            // The title screen (no book, no game) is left to the game.
            menu.GameHasStarted = false;
            World.Press(KeyCode.Escape);
            Assert.True(menu.InGameMenu.activeSelf);
        }

        [Fact]
        public void FixesThatCannotInstallSayWhyAndLeaveNoGuard()
        {
            string game = GameScene("changed-game");
            // A MageConfigurationAPI without the patch type, and a game whose spell book was renamed.
            TestMods.Plugin(Path.Combine(game, "BepInEx", "plugins"), "com.d1gq.mage.configuration.api", "MageConfigurationAPI");
            string dll = Path.Combine(game, "Game_Data", "Managed", "Assembly-CSharp.dll");
            using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(dll))))
            {
                assembly.MainModule.GetType("SpellChooser").Name = "SpellBook";
                assembly.Write(dll);
            }
            string output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("MageConfigurationAPI fix not installed: Exception: MainMenuManagerPatch.Awake_Postfix not found", output);
            Assert.Contains("Escape menu fix not installed: Exception: MainMenuManager or SpellChooser not found", output);
            // A guard left behind would fail on the scene's Escape.
            Assert.DoesNotContain("Escape check failed", output);
        }

        public void Dispose()
        {
            made.ForEach(GameObject.Destroy);
            EngineLoop.Frame();
        }

        private T Make<T>() where T : Component => Track(new GameObject(typeof(T).Name), true).AddComponent<T>();

        private GameObject Track(GameObject go, bool active)
        {
            go.SetActive(active);
            made.Add(go);
            return go;
        }

        /// <summary>A started game with the menu closed and the spell book hidden.</summary>
        private (MainMenuManager, SpellChooser) Game()
        {
            Make<MainMenuLayout>();
            MainMenuManager menu = Make<MainMenuManager>();
            menu.GameHasStarted = true;
            menu.InGameMenu = Track(new GameObject(), false);
            SpellChooser book = Make<SpellChooser>();
            book.blackbackgrounnd = Track(new GameObject(), false);
            book.spellselectcanvas = Track(new GameObject(), false);
            return (menu, book);
        }

        /// <summary>A game folder with a test mod whose Start plays a game scene: a MainMenuManager
        /// wakes with no title layout, then Escape is pressed.</summary>
        private static string GameScene(string name)
        {
            string game = World.NewFolder(name);
            Example.Game.Install(game);
            TestMods.Plugin(Path.Combine(game, "BepInEx", "plugins"), "test.gamescene", "GameScene", extra: (module, type) =>
            {
                MethodDefinition start = new MethodDefinition("Start", MethodAttributes.Private, module.TypeSystem.Void);
                ILProcessor il = start.Body.GetILProcessor();
                il.Emit(OpCodes.Ldstr, "Game");
                il.Emit(OpCodes.Newobj, module.ImportReference(typeof(GameObject).GetConstructor(new[] { typeof(string) })));
                il.Emit(OpCodes.Ldtoken, module.ImportReference(typeof(MainMenuManager)));
                il.Emit(OpCodes.Call, module.ImportReference(typeof(Type).GetMethod("GetTypeFromHandle")));
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(GameObject).GetMethod("AddComponent", new[] { typeof(Type) })));
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ldc_I4, (int)KeyCode.Escape);
                il.Emit(OpCodes.Call, module.ImportReference(typeof(UnityInput).GetMethod("Press")));
                il.Emit(OpCodes.Ret);
                type.Methods.Add(start);
            });
            return game;
        }
    }
}
