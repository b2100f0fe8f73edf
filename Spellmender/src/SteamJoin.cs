/*
 * Turns Steam join requests into calls of the game's BootstrapManager.JoinByID, found by
 * reflection. Requests arrive from the command line in Awake, or from Steam callbacks once Steam
 * is up, and all go through Queue. Queue joins right away in the main menu; otherwise it stores
 * one pending lobby, which Update retries every half second for up to two minutes. Update also
 * tracks the current lobby, publishes it as the "connect" rich presence only when it changes, and
 * opens the invite dialog on the invite key.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Spellmender;

/// <summary>
/// Joins a friend's lobby, private ones included, from Steam: lobby invites, Join Game and
/// +connect_lobby on the command line. The join waits for the main menu and goes through the
/// game's own BootstrapManager.JoinByID. While in a lobby, Join Game is shown to Steam friends.
/// </summary>
public class SteamJoin : MonoBehaviour
{
    /// <summary>This plugin's log, through BepInEx.</summary>
    static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Steam Join");

    Type menuType;
    PropertyInfo bootstrapInstance;
    FieldInfo currentLobbyField;
    MethodInfo joinById;

    /// <summary>
    /// Kept in fields so the callbacks are not garbage-collected, which would unregister them.
    /// </summary>
    Callback<GameLobbyJoinRequested_t> lobbyJoinRequested;
    Callback<GameRichPresenceJoinRequested_t> presenceJoinRequested;
    Callback<LobbyDataUpdate_t> lobbyDataUpdated;
    bool callbacksReady;

    /// <summary>
    /// Only one pending lobby is held; a newer request replaces an older one.
    /// </summary>
    ulong pendingLobby;
    float pendingSince;
    ulong advertised;
    ulong currentLobby;
    bool inMenu;
    float nextPoll;
    ulong waitingForData;
    bool dataArrived;

    Plugin cfg => Plugin.Instance;

    void Awake()
    {
        Type bootstrap = AccessTools.TypeByName("BootstrapManager");
        menuType = AccessTools.TypeByName("MainMenuController");
        bootstrapInstance = bootstrap == null ? null : AccessTools.Property(bootstrap, "instance");
        currentLobbyField = bootstrap == null ? null : AccessTools.Field(bootstrap, "CurrentLobbyID");
        joinById = bootstrap == null
            ? null
            : AccessTools.Method(bootstrap, "JoinByID", new[] { typeof(CSteamID), typeof(bool) });

        if (menuType == null || bootstrapInstance == null || currentLobbyField == null || joinById == null)
        {
            log.LogError("This Mage Arena build is different " +
                "(BootstrapManager / MainMenuController changed); Steam Join is off.");
            // With the component disabled, Update never runs, but OnDestroy still does.
            enabled = false;
            return;
        }

        // The Steam callbacks are created once BootstrapManager has started.
        if (Plugin.IsSteamReady) CreateCallbacks();
        else Plugin.SteamReady += CreateCallbacks;

        string[] args = Environment.GetCommandLineArgs();
        // Stopping at i + 1 keeps a value after every flag checked; a flag with a missing, zero or
        // non-numeric value is skipped. Because inMenu is still false here, the lobby always
        // becomes pending.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "+connect_lobby"
                && ulong.TryParse(args[i + 1], out ulong lobby)
                && lobby != 0)
            {
                Queue(lobby, "command line");
            }
        }

        log.LogInfo($"Steam Join ready: team {cfg.JoinTeam.Value}, Join Game {(cfg.ShowJoinGame.Value ? "shown" : "hidden")}, " +
            $"invite key {cfg.InviteKey.Value}");
    }

    void CreateCallbacks()
    {
        if (callbacksReady) return;
        try
        {
            lobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnLobbyJoinRequested);
            presenceJoinRequested = Callback<GameRichPresenceJoinRequested_t>.Create(OnPresenceJoinRequested);
            lobbyDataUpdated = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
            callbacksReady = true;
            log.LogInfo("Listening for Steam join requests.");
        }
        catch (Exception e)
        {
            log.LogError("Could not register Steam callbacks: " + e.Message);
        }
    }

    void Update()
    {
        // IsDown is true only on the frame the key goes down, so this check runs every frame,
        // before the half-second throttle.
        if (cfg.InviteKey.Value.IsDown())
        {
            if (currentLobby != 0 && !inMenu)
            {
                SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(currentLobby));
                log.LogInfo("Invite dialog opened for lobby " + currentLobby);
            }
            else log.LogInfo("Invite key: not in a lobby.");
        }

        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 0.5f;

        var instance = bootstrapInstance.GetValue(null, null) as UnityEngine.Object;
        if (instance == null) return;
        // Fallback for when SteamReady never fired, such as when the BootstrapManager patch was
        // not installed: after ten seconds, callbacks are tried anyway.
        if (!callbacksReady && Time.unscaledTime > 10f) CreateCallbacks();

        inMenu = UnityEngine.Object.FindAnyObjectByType(menuType) != null;
        // In the main menu the lobby counts as none, so there the invite key does nothing and Join
        // Game is hidden.
        currentLobby = inMenu ? 0UL : (ulong)currentLobbyField.GetValue(instance);

        if (pendingLobby != 0)
        {
            if (Time.unscaledTime - pendingSince > 120f)
            {
                log.LogInfo($"Join request for lobby {pendingLobby} dropped (not back in the menu within 2 minutes).");
                pendingLobby = 0;
            }
            else if (inMenu && callbacksReady)
            {
                // Cleared before starting the coroutine, so the next poll does not start the same
                // join again.
                ulong lobby = pendingLobby;
                pendingLobby = 0;
                StartCoroutine(Join(lobby));
            }
        }

        ulong wanted = cfg.ShowJoinGame.Value ? currentLobby : 0;
        // Comparing with advertised makes Steam calls happen only when the lobby or the setting
        // changes.
        if (wanted != advertised && callbacksReady)
        {
            if (wanted == 0)
            {
                SteamFriends.ClearRichPresence();
                log.LogInfo("Join Game hidden.");
            }
            else
            {
                // Steam hands this to a friend's game as the connect string of a Join Game request.
                SteamFriends.SetRichPresence("connect", "+connect_lobby " + wanted);
                log.LogInfo("Join Game shown to Steam friends for lobby " + wanted);
            }
            advertised = wanted;
        }
    }

    void OnDestroy()
    {
        // The static event would otherwise keep a reference to this destroyed component.
        Plugin.SteamReady -= CreateCallbacks;
        if (advertised != 0)
        {
            // Steam may already be shut down when the game quits.
            try { SteamFriends.ClearRichPresence(); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>Fired when a lobby invite is accepted, or a friend's Join Game is clicked.</summary>
    void OnLobbyJoinRequested(GameLobbyJoinRequested_t cb)
    {
        ulong lobby = cb.m_steamIDLobby.m_SteamID;
        Queue(lobby, $"Steam (lobby invite or Join Game) from {cb.m_steamIDFriend.m_SteamID}");
    }

    void OnPresenceJoinRequested(GameRichPresenceJoinRequested_t cb)
    {
        ulong lobby = ParseConnect(cb.m_rgchConnect);
        if (lobby == 0)
        {
            log.LogWarning($"Steam join request without a lobby: \"{cb.m_rgchConnect}\"");
            return;
        }
        Queue(lobby, $"Steam (Join Game / invite) from {cb.m_steamIDFriend.m_SteamID}");
    }

    void OnLobbyDataUpdated(LobbyDataUpdate_t cb)
    {
        // Only the lobby Join is waiting on counts; updates for other lobbies are ignored.
        if (cb.m_ulSteamIDLobby == waitingForData) dataArrived = true;
    }

    /// <summary>Picks the lobby ID out of a "connect" string: "[appid/]+connect_lobby [id]".</summary>
    static ulong ParseConnect(string connect)
    {
        if (string.IsNullOrEmpty(connect)) return 0;
        foreach (string word in connect.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (ulong.TryParse(word, out ulong id) && id != 0) return id;
        }
        return 0;
    }

    void Queue(ulong lobby, string source)
    {
        log.LogInfo($"Join request for lobby {lobby} via {source}");
        // Steam callbacks fire inside Steam's callback run, and inMenu is the value from the last
        // poll, at most half a second old.
        if (inMenu && callbacksReady) StartCoroutine(Join(lobby));
        else
        {
            pendingLobby = lobby;
            pendingSince = Time.unscaledTime;
            log.LogInfo("Will join once in the main menu.");
        }
    }

    /// <summary>
    /// Starting at -10 means a join at startup is not blocked: 0 - (-10) = 10 is more than 3.
    /// </summary>
    float lastJoin = -10f;

    IEnumerator Join(ulong lobby)
    {
        // A second join within three seconds of the last one is dropped, not queued.
        if (Time.unscaledTime - lastJoin < 3f) yield break; // a join is already in progress
        lastJoin = Time.unscaledTime;

        CSteamID id = new CSteamID(lobby);
        // Sorcerer unless Warlock is set, which is also the fallback for Auto when the counts
        // cannot be read.
        bool sorcerer = cfg.JoinTeam.Value != Team.Warlock;

        if (cfg.JoinTeam.Value == Team.Auto)
        {
            // Lobby data "playercounts" is read as "sorcerers,warlocks". If it is not cached yet,
            // the data is requested and Join waits up to three seconds for OnLobbyDataUpdated.
            string counts = SteamMatchmaking.GetLobbyData(id, "playercounts");
            if (string.IsNullOrEmpty(counts))
            {
                waitingForData = lobby;
                dataArrived = false;
                SteamMatchmaking.RequestLobbyData(id);
                float deadline = Time.unscaledTime + 3f;
                while (!dataArrived && Time.unscaledTime < deadline) yield return null;
                waitingForData = 0;
                counts = SteamMatchmaking.GetLobbyData(id, "playercounts");
            }
            string[] parts = (counts ?? "").Split(',');
            if (parts.Length == 2
                && int.TryParse(parts[0], out int sorcerers)
                && int.TryParse(parts[1], out int warlocks))
            {
                // The smaller team is picked, and a tie goes to Sorcerer. For example, "2,3" joins
                // as Sorcerer and "3,2" joins as Warlock.
                sorcerer = sorcerers <= warlocks;
                log.LogInfo($"Lobby has {sorcerers} sorcerer(s), {warlocks} warlock(s).");
            }
            else log.LogInfo("Lobby player counts unknown, joining as Sorcerer.");
        }

        log.LogInfo($"Joining lobby {lobby} as {(sorcerer ? "Sorcerer" : "Warlock")}.");
        try
        {
            // Invoked with no target object, so JoinByID is called as a static method.
            joinById.Invoke(null, new object[] { id, sorcerer });
        }
        catch (Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            log.LogError($"JoinByID failed: {e.GetType().Name}: {e.Message}");
        }
    }
}
