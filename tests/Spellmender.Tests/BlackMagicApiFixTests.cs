/*
 * The BlackMagicAPI fix (BlackMagicApiFix.Install) and the spell-cast diagnostics (Diag), both
 * installed by Plugin.Start in the shared World, whose player turned the diagnostics on.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;
using Xunit;

namespace Spellmender.Tests
{
    public class BlackMagicApiFixTests
    {
        private const string Api = "com.d1gq.black.magic.api";

        /// <summary>
        /// Fetches a static field of a BlackMagicAPI manager by reflection, through the type that
        /// World resolves from the plugin's GUID, so a test can fill or empty the library's
        /// registries directly.
        /// </summary>
        private static IDictionary Registry(string manager, string field)
        {
            return (IDictionary)World.Type(Api, "BlackMagicAPI.Managers." + manager).GetField(field).GetValue(null);
        }

        [Fact]
        public void TheSkippedPatchClassesAndStartupRunGuarded()
        {
            Assert.Contains("BlackMagicAPI patch classes: 1 installed by BlackMagicAPI, 3 installed here, 0 failed.", World.Log);
            Assert.DoesNotContain("PaperInteractPatch", World.Log);
            // A non-null SyncHash is the test's evidence that the library's own startup ran to its
            // end under the guard.
            Assert.NotNull(World.Type(Api, "BlackMagicAPI.Managers.SynchronizeManager").GetProperty("SyncHash").GetValue(null));
            Assert.Contains("BlackMagicAPI ready: ", World.Log);
            Assert.Contains("Registered: 0 recipes, 0 soups.", World.Log);

            // ServerCraft: on the server the library's Prefix decides; on a client the game's own
            // craft runs and nothing throws.
            Registry("RecipeManager", "Recipes")["ember+ash"] = "Hellfire";
            // Every component in this test sits on one GameObject, so the single Destroy at the
            // end removes all of them.
            GameObject forges = new GameObject("Forges");
            CraftingForge server = forges.AddComponent<CraftingForge>();
            // The server flag together with a crafter connection takes the server path, and the
            // expected text names client 4 from that connection.
            server.IsServerInitialized = true;
            server.crafter = new NetworkConnection { ClientId = 4 };
            server.slots.AddRange(new[] { "ember", "ash" });
            server.ServerCraft();
            Assert.Equal("Hellfire for client 4", server.crafted);
            // This forge is never marked as server initialized, so it must produce the plain slot
            // join "ember+ash" even though the recipe is still registered.
            CraftingForge client = forges.AddComponent<CraftingForge>();
            client.slots.AddRange(new[] { "ember", "ash" });
            client.ServerCraft();
            Assert.Equal("ember+ash", client.crafted);

            // SoupManController.Awake: Mapping's soups are handed over, none when it is empty.
            Assert.Single(forges.AddComponent<SoupManController>().soups);
            Registry("SoupManager", "Mapping")["frog"] = "frog soup";
            Assert.Equal("frog soup", forges.AddComponent<SoupManController>().soups["frog"]);
            // World is shared by every test, so the registries are emptied again before the test
            // ends.
            Registry("SoupManager", "Mapping").Clear();
            Registry("RecipeManager", "Recipes").Clear();
            UnityEngine.Object.Destroy(forges);
            // Destroy only schedules the removal at the current time, and Frame first advances
            // time by 0.02 s, so this one frame carries it out.
            EngineLoop.Frame();
        }

        [Fact]
        public void ACastIsTracedFromSenderToSpawn()
        {
            GameObject scene = new GameObject("Diag scene");
            // Client 5 is both the server's client and the local client connection, so the cast is
            // sent and received over one connection.
            NetworkManager network = scene.AddComponent<NetworkManager>();
            NetworkConnection me = new NetworkConnection { ClientId = 5, IsAuthenticated = true };
            network.ServerManager.Clients[5] = me;
            network.ClientManager.Connection = me;
            GameObject prefab = new GameObject("Old spell prefab");
            prefab.AddComponent(World.Type("test.oldspell", "OldSpell.Spell"));
            PlayerMovement player = new GameObject("Caster").AddComponent<PlayerMovement>();
            player.Owner = me;
            PageController page = new GameObject("Page").AddComponent<PageController>();
            page.spellprefab = prefab;
            page.Observers.Add(me);
            page.IsServerInitialized = true;
            page.IsClientInitialized = true;
            // Marks the current end of the shared log, so World.Since reads only this cast's
            // lines.
            int mark = World.Mark();

            player.IsClientInitialized = true;
            PlayerMovement other = new GameObject("Other").AddComponent<PlayerMovement>();
            // A second initialized player exists, so the expected caster=Caster shows that the
            // sender's own player is the one picked.
            other.IsClientInitialized = true;
            page.CastSpellServer(player.gameObject, new Vector3(1, 2, 3), new Vector3(0, 0, 1), 2);

            string log = World.Since(mark);
            Assert.Contains("[diag] cast sent: Page obj=0 prefab=? owner=-1 modded=yes(Old spell prefab) isOwner=False clientInit=True caster=Caster", log);
            Assert.Contains("[diag] server received cast from client 5: Page", log);
            Assert.Contains("observers=[5]", log);
            Assert.Contains("[diag] cast received: Page", log);
            Assert.Contains("[diag] modded spell spawned here, caster=Caster", log);
            // Counted over the whole World log and not just since the mark: across every cast in
            // the run, the prefab list must be logged exactly once.
            Assert.Single(Regex.Matches(World.Log, "spawnable prefabs: "));
            // The old spell's static Args must hold the very caster GameObject as its first
            // element.
            Assert.Same(player.gameObject, ((object[])World.Type("test.oldspell", "OldSpell.Spell").GetField("Args").GetValue(null))[0]);
            // The players stay carriers for the relay until destroyed, so none outlives this test.
            foreach (GameObject made in new[] { scene, prefab, player.gameObject, page.gameObject, other.gameObject })
            {
                UnityEngine.Object.Destroy(made);
            }
            EngineLoop.Frame();
        }

        [Fact]
        public void AnotherBuildOfTheLibraryIsLeftAlone()
        {
            // A fresh game folder keeps this run away from the shared World.
            string game = World.NewFolder("other-bmapi");
            Example.Game.Install(game);
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            // The bundled library is replaced by a test plugin with the same GUID that reports
            // version 3.1.0.
            File.Delete(Path.Combine(plugins, "BlackMagicAPI", "BlackMagicAPI.dll"));
            TestMods.Plugin(plugins, Api, "BlackMagicAPI", "3.1.0");
            string output = ExampleRun.Start(game, "--seconds", "0.1");
            Assert.Contains("Written for BlackMagicAPI 3.0.2, found 3.1.0.", output);
            Assert.Contains("PaperInteractPatch not found: this BlackMagicAPI build is different, doing nothing.", output);
            // Without a summary line, no patch class was installed for the unknown build.
            Assert.DoesNotContain("patch classes:", output);
        }
    }
}
