/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: BootstrapManager's part
 * for lobbies and connected players: joining a lobby by its ID, kicking a player.
 */
using System.Collections.Generic;
using FishNet.Connection;
using Steamworks;
using UnityEngine;

public partial class BootstrapManager
{
    /// <summary>The connected players: each network connection and its player's SteamID.</summary>
    public Dictionary<NetworkConnection, CSteamID> NetworkconnectionToSteamID = new Dictionary<NetworkConnection, CSteamID>();

    /// <summary>The lobby this player is in; 0 for none.</summary>
    public ulong CurrentLobbyID;

    /// <summary>Joins the lobby on the team: true is Sorcerer, false Warlock.</summary>
    public static void JoinByID(CSteamID lobbyID, bool sorcerer)
    {
        Debug.Log("Joined lobby " + lobbyID + " on team " + (sorcerer ? "Sorcerer" : "Warlock") + ".");
        instance.CurrentLobbyID = lobbyID.m_SteamID;
    }

    /// <summary>Disconnects the player on the connection.</summary>
    public void KickPlayer(NetworkConnection conn)
    {
        if (NetworkconnectionToSteamID.TryGetValue(conn, out CSteamID player))
        {
            NetworkconnectionToSteamID.Remove(conn);
            Debug.Log("Kicked player " + player + " (connection " + conn.ClientId + ").");
        }
    }
}
