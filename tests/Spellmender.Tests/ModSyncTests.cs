/*
 * The ModSync fix and its lobby lock as the loaded plugin runs them in the shared World: lobbies,
 * members and their mod lists come from the in-memory Steam, messages through ModSyncUI.
 */
using System.Linq;
using FishNet.Connection;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Spellmender.Tests
{
    /// <summary>
    /// Drives the loaded plugin's mod comparison and lobby lock through the in-memory Steam. Host
    /// opens and enters a lobby of this player's, Member adds a named player with an optional mod
    /// list, and each step runs the engine loop briefly so the plugin can react. Mine reads the
    /// list the plugin published for this player and Change derives altered lists from it, so every
    /// difference is built from the real list. Leave takes its log slice before emptying the lobby,
    /// which keeps later tests in the shared World clear of it.
    /// </summary>
    public class ModSyncTests
    {
        /// <summary>
        /// Members publish their list as member data under this key; a host's list is read from
        /// lobby data under the same key, as the client test sets it.
        /// </summary>
        const string Key = "spellmender";

        [Fact]
        public void HostComparesEachMembersMods()
        {
            Assert.Contains("ModSync's own mod check stopped (5 methods)", World.Log);
            int mark = World.Mark();
            ulong lobby = Host();
            string mine = Mine(lobby);
            Member(lobby, 11, "Alice", mine);
            // Bob's list drops the Spellmender line, sets FishUtilities' version column to 1.3.0
            // and adds a mod tagged all, which gives the missing, extra and version lines checked
            // below. Columns as used here: GUID, name, version, file hash, tag.
            Member(lobby, 12, "Bob", Change(Change(mine, "magearena.spellmender", 0, null), "com.d1gq.fish.utilities", 2, "1.3.0")
                + "\nx.all\tExtra\t1.0\t?\tall");
            Shown(Leave(lobby, mark), "Success] ModSync: Alice has the same mods as you.", "Error] ModSync: mods differ from Bob.",
                "Error] Bob is missing: Spellmender", "Error] You are missing: Extra", "Error] Versions (you / Bob): FishUtilities (1.4.0 / 1.3.0)");
            // ModSync's own check would show this each round.
            Assert.DoesNotContain("checking mods", World.Log);
        }

        [Fact]
        public void LockKicksConnectedMembersWithOtherMods()
        {
            int mark = World.Mark();
            // Pressed before any lobby exists, F9 only reports that there is none; the second
            // press locks and the third unlocks.
            World.Press(KeyCode.F9);
            ulong lobby = Host();
            Member(lobby, 21, "Dave", "spellmender 1");
            Member(lobby, 22, "Erin", Mine(lobby));
            // The game's map from network connection to Steam ID is what a kick needs: Dave is
            // connection 3 and Erin connection 4.
            var connections = BootstrapManager.instance.NetworkconnectionToSteamID;
            NetworkConnection erin = new NetworkConnection { ClientId = 4 };
            connections[new NetworkConnection { ClientId = 3 }] = new CSteamID(21);
            connections[erin] = new CSteamID(22);
            World.Press(KeyCode.F9);
            EngineLoop.Run(0.6f);
            World.Press(KeyCode.F9);
            string log = Leave(lobby, mark);
            // Erin's mods match, so her entry must still be there; removing it also leaves the
            // shared map as it was.
            Assert.True(connections.Remove(erin));
            Shown(log, "Info] ModSync: not in a lobby.", "Info] ModSync: lobby unlocked.");
            Assert.Contains("Lobby lock: kicked Dave (21).", log);
            Assert.Contains("Kicked player 21 (connection 3).", log);
        }

        [Fact]
        public void ClientComparesWithTheHostByTheRules()
        {
            LocalSteam.Names[31] = "Hank";
            ulong lobby = LocalSteam.CreateLobby(31);
            LocalSteam.SetLobbyData(lobby, Key, "spellmender 2\nx");
            int mark = World.Mark();
            LocalSteam.Enter(lobby, LocalSteam.Me);
            EngineLoop.Run(0.1f);
            // As a client, F9 only warns that the host alone can lock.
            World.Press(KeyCode.F9);
            // Unknown hash, client and host tags: no difference.
            string host = Change(Change(Mine(lobby), "magearena.spellmender", 3, "00000000"), "com.d1gq.black.magic.api", 2, "3.0.1");
            host = Change(Change(host, "com.d1gq.fish.utilities", 3, "?"), "com.magearena.modsync", 2, "9.9");
            // MageConfigurationAPI is removed from the host's list and two lines tagged host and -
            // are added; the expected warning names MageConfigurationAPI missing on the host and
            // Other missing here.
            host = Change(Change(host, "com.magearena.modsync", 4, "client"), "com.d1gq.mage.configuration.api", 0, null)
                + "\nx.host\tHostOnly\t1.0\t?\thost\nx.other\tOther\t1.0\t?\t-";
            LocalSteam.SetLobbyData(lobby, Key, host);
            EngineLoop.Run(0.1f);
            Shown(Leave(lobby, mark), "Error] ModSync: Hank has another version of Spellmender; cannot compare mods.",
                "Warning] ModSync: only the host can lock the lobby.", "Error] ModSync: mods differ from the host (Hank).",
                "Error] Versions (you / the host): BlackMagicAPI (3.0.2 / 3.0.1)\n", "Error] Same version, different file: Spellmender\n",
                "Warning] Other mods (no modsync tag): the host is missing MageConfigurationAPI; you are missing Other\n");
        }

        [Fact]
        public void SilentMemberTimesOutAndAnUnconnectedKickRunsOut()
        {
            ulong lobby = Host();
            int mark = World.Mark();
            Member(lobby, 41, "Carl", null);
            // Member already ran 0.1 s, so there is no warning at 14.6 s after Carl's entry but
            // there is one at 15.6 s.
            EngineLoop.Run(14.5f);
            Assert.DoesNotContain("Carl does not have", World.Since(mark));
            EngineLoop.Run(1f);
            Shown(World.Since(mark), "Warning] ModSync: Carl does not have Spellmender; cannot compare their mods.");
            // This test gives Carl no connection, so the lock's kick waits: still pending after 59
            // s, dropped by 60.5 s.
            World.Press(KeyCode.F9);
            EngineLoop.Run(59f);
            Assert.DoesNotContain("kick dropped", World.Since(mark));
            EngineLoop.Run(1.5f);
            Assert.Contains("Lobby lock: Carl (41) did not connect within 60 s; kick dropped.", Leave(lobby, mark));
        }

        static void Shown(string log, params string[] messages)
        {
            foreach (string message in messages)
            {
                // Messages start with their level, so a full line reads like "[ModSyncUI Success]
                // ModSync: ...".
                Assert.Contains("[ModSyncUI " + message, log);
            }
        }

        /// <summary>A new lobby of this player's, entered.</summary>
        static ulong Host()
        {
            ulong lobby = LocalSteam.CreateLobby(LocalSteam.Me);
            EngineLoop.Run(0.1f);
            return lobby;
        }

        static string Mine(ulong lobby)
        {
            return SteamMatchmaking.GetLobbyMemberData(new CSteamID(lobby), new CSteamID(LocalSteam.Me), Key);
        }

        static void Member(ulong lobby, ulong id, string name, string mods)
        {
            LocalSteam.Names[id] = name;
            LocalSteam.Enter(lobby, id);
            if (mods != null)
            {
                LocalSteam.SetMemberData(lobby, id, Key, mods);
            }
            EngineLoop.Run(0.1f);
        }

        /// <summary>Everyone leaves the lobby; returns the log since the mark.</summary>
        static string Leave(ulong lobby, int mark)
        {
            // Taken first so messages caused by leaving are not part of the result.
            string log = World.Since(mark);
            foreach (ulong member in LocalSteam.Find(lobby).Members.ToArray())
            {
                LocalSteam.Leave(lobby, member);
            }
            EngineLoop.Run(0.6f);
            return log;
        }

        /// <summary>The mod list with one column of a mod's line changed, or the line removed (null).</summary>
        static string Change(string mods, string guid, int column, string value)
        {
            // Lines whose first column is not guid pass through; the matching line gets that
            // column replaced, or is dropped when value is null. Example:
            // Change("a\tA\t1\nb\tB\t2", "b", 2, "3") gives "a\tA\t1\nb\tB\t3", and with null
            // gives "a\tA\t1".
            return string.Join("\n", mods.Split('\n').Select(line => line.Split('\t')).Where(f => f[0] != guid || value != null)
                .Select(f => string.Join("\t", f[0] == guid ? f.Select((c, i) => i == column ? value : c) : f)));
        }
    }
}
