/*
 * The lobby lock's kicks, the other part of ModSyncFix. Update calls TryKicks on every poll: a
 * member queued in `kicks` is kicked through the game's BootstrapManager.KickPlayer as soon as the
 * game lists a connection for their SteamID, and a member who has not connected by the deadline
 * Kick set is dropped from the queue.
 */
using System;
using System.Collections;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace Spellmender
{
    public partial class ModSyncFix
    {
        void TryKicks()
        {
            if (kicks.Count == 0) return;

            // The members found in Init are null on a game build without them; then nobody can be
            // kicked and each entry runs out at its deadline.
            var bootstrap = bootstrapInstance.GetValue(null, null);
            var connections = bootstrap == null || connectionsField == null
                ? null
                : connectionsField.GetValue(bootstrap) as IDictionary;

            foreach (var pair in kicks.ToList())
            {
                var name = SteamFriends.GetFriendPersonaName(new CSteamID(pair.Key));
                // The game maps each connection to the player's SteamID; the value is compared as
                // text, so a number and a CSteamID both match.
                object connection = null;
                if (connections != null)
                {
                    foreach (DictionaryEntry entry in connections)
                    {
                        if (Convert.ToString(entry.Value) == pair.Key.ToString())
                        {
                            connection = entry.Key;
                            break;
                        }
                    }
                }

                if (connection != null && kickPlayer != null)
                {
                    kicks.Remove(pair.Key);
                    try
                    {
                        kickPlayer.Invoke(bootstrap, new[] { connection });
                        log.LogInfo("Lobby lock: kicked " + name + " (" + pair.Key + ").");
                    }
                    catch (Exception e)
                    {
                        log.LogWarning("Lobby lock: could not kick " + name + ": " + Plugin.Message(e));
                    }
                }
                else if (Time.unscaledTime >= pair.Value)
                {
                    kicks.Remove(pair.Key);
                    log.LogInfo("Lobby lock: " + name + " (" + pair.Key + ") did not connect within " + KickTimeout
                        + " s; kick dropped.");
                }
            }
        }
    }
}
