/*
 * Steam Join as the loaded plugin runs it in the shared World: join requests come from the
 * in-memory Steam, joins go to the game's BootstrapManager.JoinByID.
 */
using System;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Spellmender.Tests
{
    /// <summary>
    /// The facts share World, so each one hands the next a shown menu, CurrentLobbyID 0 and the
    /// team back on Auto.
    /// </summary>
    public class SteamJoinTests
    {
        const ulong Friend = 51;
        /// <summary>
        /// The menu is cached because FindAnyObjectByType skips inactive objects, and once it is
        /// hidden it could not be found again.
        /// </summary>
        static GameObject menu;

        [Fact]
        public void LobbyInviteInTheMenuJoinsTheSmallerTeam()
        {
            // With 3 sorcerers and 2 warlocks, Auto picks the smaller team, Warlock.
            string log = Invite("3,2", out ulong lobby);
            Assert.Contains("Lobby has 3 sorcerer(s), 2 warlock(s).", log);
            Assert.Contains("Joined lobby " + lobby + " on team Warlock.", log);
        }

        [Fact]
        public void ConnectLobbyOnTheCommandLineJoinsOnceInTheMenu()
        {
            // "0" and "x" name no lobby, so only 123 should make a request.
            string output = ExampleRun.Start(World.NewFolder("connect"), "--seconds", "0.5",
                "+connect_lobby", "0", "+connect_lobby", "x", "+connect_lobby", "123");
            // Split returns one more piece than there are matches, so 2 means exactly one request.
            Assert.Equal(2, output.Split("Join request for lobby").Length);
            Assert.Contains("Joined lobby 123 on team Sorcerer.", output);
        }

        [Fact]
        public void PresenceJoinTakesTheLobbyFromTheConnectString()
        {
            // This waits past the 3 s after earlier joins, so 77 is not dropped.
            EngineLoop.Run(3.1f);
            int mark = World.Mark();
            // 77 and 78 each make a request, the second with a prefix and a tab; "x" is logged as
            // having no lobby, and "0" and "" add no request.
            foreach (string connect in new[] { "+connect_lobby 77", "480/+connect_lobby\t78", "+connect_lobby 0", "+connect_lobby x", "" })
            {
                LocalSteam.RequestPresenceJoin(connect, Friend);
            }
            EngineLoop.Run(0.5f);
            BootstrapManager.instance.CurrentLobbyID = 0;
            string log = World.Since(mark);
            // Three pieces means two requests: 77 and 78.
            Assert.Equal(3, log.Split("Join request for lobby").Length);
            Assert.Contains("Steam join request without a lobby: \"+connect_lobby x\"", log);
            // The second join comes within 3 s of the first.
            Assert.Contains("Joined lobby 77 on team Sorcerer.", log);
            Assert.DoesNotContain("Joining lobby 78", log);
        }

        [Fact]
        public void TeamSettingAndCountsPickTheTeam()
        {
            // The tuples are setting, counts and expected team: a fixed team wins even over a
            // larger side (Warlock with 0,5), and Auto picks Sorcerer on a tie or on unreadable
            // counts.
            foreach ((string team, string counts, string joined) in new[] { ("Warlock", "0,5", "Warlock"),
                ("Sorcerer", "5,0", "Sorcerer"), ("Auto", "2,2", "Sorcerer"), ("Auto", "2,x", "Sorcerer") })
            {
                // Team lives in the plugin's assembly, so its value is parsed at run time.
                Set("JoinTeam", Enum.Parse(World.Type("magearena.spellmender", "Spellmender.Team"), team));
                Assert.Contains(" on team " + joined + ".", Invite(counts, out _));
            }
        }

        [Fact]
        public void OutsideTheMenuAJoinWaitsForItOrIsDroppedAfterTwoMinutes()
        {
            int mark = World.Mark();
            ShowMenu(false);
            LocalSteam.RequestLobbyJoin(61, Friend);
            // The 3.1 s also clears the gap after the previous join.
            EngineLoop.Run(3.1f);
            Assert.Contains("Will join once in the main menu.", World.Since(mark));
            ShowMenu(true);
            Assert.Contains("Joined lobby 61 on team Sorcerer.", World.Since(mark));
            BootstrapManager.instance.CurrentLobbyID = 0;
            ShowMenu(false);
            LocalSteam.RequestLobbyJoin(62, Friend);
            // After 119 s the request is still kept; 2 s more takes it past two minutes.
            EngineLoop.Run(119f);
            Assert.DoesNotContain("dropped", World.Since(mark));
            EngineLoop.Run(2f);
            ShowMenu(true);
            Assert.Contains("Join request for lobby 62 dropped", World.Since(mark));
            Assert.DoesNotContain("Joined lobby 62", World.Since(mark));
        }

        [Fact]
        public void InALobbyJoinGameIsShownAndTheInviteKeyInvites()
        {
            int mark = World.Mark();
            World.Press(KeyCode.F8);
            Assert.Contains("Invite key: not in a lobby.", World.Since(mark));
            BootstrapManager.instance.CurrentLobbyID = 71;
            // Leaving the menu while in lobby 71 publishes the same connect string that presence
            // joins parse.
            ShowMenu(false);
            Assert.Equal("+connect_lobby 71", LocalSteam.RichPresence["connect"]);
            World.Press(KeyCode.F8);
            Assert.Equal(71UL, LocalSteam.InviteDialogLobby);
            ShowMenu(true);
            Assert.Empty(LocalSteam.RichPresence);
            // With ShowJoinGame off, nothing is published even outside the menu.
            Set("ShowJoinGame", false);
            ShowMenu(false);
            Assert.Empty(LocalSteam.RichPresence);
            ShowMenu(true);
            Set("ShowJoinGame", true);
            BootstrapManager.instance.CurrentLobbyID = 0;
        }

        /// <summary>A friend's invite to a new lobby with these counts; the team goes back to Auto.</summary>
        static string Invite(string counts, out ulong lobby)
        {
            // Past the 3 s in which a second join is dropped.
            EngineLoop.Run(3.1f);
            int mark = World.Mark();
            // Each call makes a new lobby, so Joined lines from earlier calls never match.
            lobby = LocalSteam.CreateLobby(Friend);
            LocalSteam.SetLobbyData(lobby, "playercounts", counts);
            LocalSteam.RequestLobbyJoin(lobby, Friend);
            EngineLoop.Run(0.5f);
            // This cleans up so the next call starts outside a lobby; 0 is taken as Auto.
            LocalSteam.Leave(lobby, Friend);
            BootstrapManager.instance.CurrentLobbyID = 0;
            Set("JoinTeam", Enum.ToObject(World.Type("magearena.spellmender", "Spellmender.Team"), 0));
            return World.Since(mark);
        }

        static void ShowMenu(bool shown)
        {
            menu = menu ?? UnityEngine.Object.FindAnyObjectByType<MainMenuController>().gameObject;
            menu.SetActive(shown);
            // 0.6 s of frames lets the plugin react to the change, so a waiting join takes place
            // inside this call.
            EngineLoop.Run(0.6f);
        }

        /// <summary>Sets one of Spellmender's settings, a ConfigEntry field of its plugin.</summary>
        static void Set(string setting, object value)
        {
            object plugin = Chainloader.PluginInfos["magearena.spellmender"].Instance;
            object entry = plugin.GetType().GetField(setting, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic).GetValue(plugin);
            // The value has to be the entry's own type, such as a bool for ShowJoinGame or a Team,
            // or SetValue throws.
            entry.GetType().GetProperty("Value").SetValue(entry, value);
        }
    }
}
