/*
 * Entry point of the plugin: Awake binds every setting and patches BootstrapManager.Start, so
 * IsSteamReady and the SteamReady event mark when the game's Steam startup has run. Unity calls
 * Start after Awake. Start checks which target mods are loaded and whether the replaced plugins'
 * GUIDs are present, then installs each enabled fix through Part. A fix that throws is logged
 * there and the others still install. The soft dependencies make the target mods load before this
 * plugin, so their Chainloader entries exist when Start looks, and a summary of every fix's state
 * is logged last.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Spellmender;

/// <summary>
/// Several fixes for playing with mods:
///  - BlackMagicAPI's skipped startup patches;
///  - FishUtilities' modded spells;
///  - ModSync's broken check;
///  - MageConfigurationAPI's error when a lobby or game loads;
///  - the in-game menu's Escape key;
///  - joining friends' lobbies from Steam, private ones included.
///
/// Replaces the separate local plugins Black Magic API Fix, ModSync Fix and SteamJoin. Their parts of
/// this mod stay off while those are still installed.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(BlackMagicApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(FishUtilitiesGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ModSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MageConfigurationApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the base of every Harmony ID this plugin creates, and the stem of
    /// Settings.ConfigFileName.
    /// </summary>
    public const string Guid = "magearena.spellmender";
    public const string Name = "Spellmender";
    public const string Version = "1.0.1";
    public const string MageConfigurationApiGuid = "com.d1gq.mage.configuration.api";

    /// <summary>This mod's earlier local build: if it is still installed, the two would do the same work.</summary>
    const string OldLocalGuid = "local.magearena.fixes";
    public const string BlackMagicApiGuid = "com.d1gq.black.magic.api";
    public const string FishUtilitiesGuid = "com.d1gq.fish.utilities";
    public const string ModSyncGuid = "com.magearena.modsync";

    /// <summary>
    /// Set in Awake; SteamJoin reads its settings through this instance, so components must not be
    /// created before Awake has run.
    /// </summary>
    internal static Plugin Instance;
    internal static new BepInEx.Logging.ManualLogSource Log;

    /// <summary>True once BootstrapManager has started, and stays true.</summary>
    internal static bool IsSteamReady;

    internal ConfigEntry<bool> FixBlackMagicApi;
    internal ConfigEntry<bool> FixFishUtilities;
    internal ConfigEntry<bool> FixModSync;
    internal ConfigEntry<bool> EnableSteamJoin;
    internal ConfigEntry<bool> SpellCastDiagnostics;
    internal ConfigEntry<bool> FixMageConfigurationApi;
    internal ConfigEntry<bool> FixEscapeMenu;
    internal ConfigEntry<Team> JoinTeam;
    internal ConfigEntry<bool> ShowJoinGame;
    internal ConfigEntry<KeyboardShortcut> InviteKey;
    internal ConfigEntry<KeyboardShortcut> LobbyLockKey;

    /// <summary>
    /// Raised once, from the BootstrapManager.Start postfix; a subscriber added later never hears
    /// it, so IsSteamReady has to be checked before subscribing.
    /// </summary>
    internal static event Action SteamReady;

    public static string modsync = "all";

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        FixBlackMagicApi = Config.Bind(Settings.PatchSection, "Fix", true,
            "Install the BlackMagicAPI 3.0.2 patches its own startup skips on this game build " +
            "(without them the host kicks its own client).");
        // The returned entry is not kept; binding it here only puts the key and its description in
        // this plugin's cfg file, under the same section as the Fix setting.
        Config.Bind(Settings.PatchSection, Settings.PatchKey, true,
            Settings.PatchDescription);
        SpellCastDiagnostics = Config.Bind(Settings.PatchSection, "SpellCastDiagnostics", false,
            "Log each step of every spell cast ([diag] lines), to investigate spells that do not show for " +
            "other players.");
        FixFishUtilities = Config.Bind("FishUtilities", "Fix", true,
            "Relay FishUtilities' messages through the players' objects, so modded spells (Hellfire, Martial Law...) " +
            "show for every player.");
        FixModSync = Config.Bind("ModSync", "Fix", true,
            "Replace ModSync's broken mod check with one through Steam lobby data. ModSync's F8 (FRIENDSMODE) is off " +
            "with it.");
        LobbyLockKey = Config.Bind("ModSync", "LobbyLockKey", new KeyboardShortcut(KeyCode.F9),
            "Host only: toggles the lobby lock, which kicks players whose required mods differ or who do not have " +
            "Spellmender.");
        EnableSteamJoin = Config.Bind("Steam Join", "Enabled", true,
            "Join a friend's lobby, private ones included, from Steam (Join Game, invites) instead of typing the " +
            "code.");
        JoinTeam = Config.Bind("Steam Join", "Team", Team.Auto,
            "Team used when joining from Steam. Auto = the team with fewer players, else Sorcerer.");
        ShowJoinGame = Config.Bind("Steam Join", "ShowJoinGame", true,
            "While in a lobby, show \"Join Game\" to your Steam friends (private lobbies included).");
        InviteKey = Config.Bind("Steam Join", "InviteKey", new KeyboardShortcut(KeyCode.F8),
            "Opens Steam's invite dialog for the current lobby (Steam overlay must be enabled).");
        FixMageConfigurationApi = Config.Bind("MageConfigurationAPI", "Fix", true,
            "Catch MageConfigurationAPI's error when " +
            "a lobby or game loads (it looks for a main menu layout the game no longer has). " +
            "Its Mod Settings menu stays in the main menu.");
        FixEscapeMenu = Config.Bind("Escape Menu", "Fix", true,
            "Open the in-game menu with Escape when the game's own check is stuck (menu script not running, spell " +
            "book state left over). The log says why when it happens.");

        // If the type or its Start method is missing, nothing ever sets IsSteamReady, and
        // SteamJoin falls back to its own ten-second wait.
        Type bootstrapManager = AccessTools.TypeByName("BootstrapManager");
        MethodInfo bootstrapStart = bootstrapManager == null
            ? null
            : AccessTools.Method(bootstrapManager, "Start");
        if (bootstrapStart != null)
        {
            new Harmony(Guid).Patch(
                original: bootstrapStart,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(AfterBootstrapStart))));
        }
        else
        {
            Log.LogError("BootstrapManager.Start not found: this Mage Arena build is different.");
        }
    }

    /// <summary>
    /// Harmony postfix on BootstrapManager.Start: it runs after the original method returns, so the
    /// game's Steam setup has already run when listeners are told.
    /// </summary>
    private static void AfterBootstrapStart()
    {
        IsSteamReady = true;
        SteamReady?.Invoke();
    }

    private void Start()
    {
        // With the earlier build present, Start returns here, so no fix is installed and no
        // summary is logged.
        if (Loaded(OldLocalGuid))
        {
            Log.LogWarning("Mage Arena Fixes, this mod's earlier local build, is still installed and does " +
                "the same work: Spellmender stays off. Delete BepInEx\\plugins\\local-MageArenaFixes and " +
                "BepInEx\\patchers\\local-MageArenaFixes.");
            return;
        }

        bool oldBmApi = Loaded("local.blackmagicapi.fix");
        bool oldModSync = Loaded("local.modsync.fix");
        bool oldSteamJoin = Loaded("local.steamjoin");
        // Each flag only turns off its own parts; oldBmApi also turns off diagnostics and the
        // FishUtilities relay.
        if (oldBmApi || oldModSync || oldSteamJoin)
        {
            Log.LogWarning("The separate fix plugins this mod replaces are still installed: " +
                (oldBmApi ? "local-BlackMagicApiFix " : "") +
                (oldModSync ? "local-ModSyncFix " : "") +
                (oldSteamJoin ? "local-SteamJoin " : "") +
                "(delete their folders in BepInEx\\plugins). Their parts of Spellmender are off meanwhile.");
        }

        // Same test as Loaded, but it keeps the PluginInfo that BlackMagicApiFix needs.
        if (Chainloader.PluginInfos.TryGetValue(BlackMagicApiGuid, out PluginInfo bmapi) && bmapi.Instance != null)
        {
            if (!oldBmApi && FixBlackMagicApi.Value)
            {
                Part("BlackMagicAPI", () => BlackMagicApiFix.Install(bmapi));
            }
            if (!oldBmApi && SpellCastDiagnostics.Value)
            {
                Part("spell-cast diagnostics", () => Diag.Install(new Harmony(Guid + ".diag")));
            }
            // Runs whether or not the fix is enabled, and even when the separate fix plugin is
            // loaded.
            BlackMagicApiFix.ReportOldSpellMods(bmapi);
        }

        if (Loaded(FishUtilitiesGuid) && FixFishUtilities.Value && !oldBmApi)
        {
            // Each part gets its own Harmony ID, so its patches are listed apart from those of the
            // other parts.
            Part("FishUtilities", () => FishRelay.Install(new Harmony(Guid + ".relay"), this));
        }
        if (Chainloader.PluginInfos.TryGetValue(ModSyncGuid, out PluginInfo modSync) && modSync.Instance != null
            && FixModSync.Value && !oldModSync)
        {
            // The component goes on the plugin's own GameObject, so it lives as long as the plugin
            // does.
            Part("ModSync", () => gameObject.AddComponent<ModSyncFix>().Init(modSync));
        }
        if (EnableSteamJoin.Value && !oldSteamJoin)
        {
            Part("Steam Join", () => gameObject.AddComponent<SteamJoin>());
        }
        if (Chainloader.PluginInfos.TryGetValue(MageConfigurationApiGuid, out PluginInfo mca) && mca.Instance != null
            && FixMageConfigurationApi.Value)
        {
            Part("MageConfigurationAPI", () =>
                MageConfigurationApiFix.Install(new Harmony(Guid + ".mca"), mca));
        }
        if (FixEscapeMenu.Value)
        {
            Part("Escape menu", () =>
            {
                // If Init throws, the component is destroyed and the exception is rethrown, so
                // Part logs it and no half-set-up guard is left on the object.
                EscapeMenuGuard guard = gameObject.AddComponent<EscapeMenuGuard>();
                try
                {
                    guard.Init(new Harmony(Guid + ".escape"));
                }
                catch
                {
                    Destroy(guard);
                    throw;
                }
            });
        }

        // Only reached when the earlier build is absent; fixes that failed inside Part still show
        // as fixed here, because the error went to the log.
        Log.LogInfo($"{Name} {Version} ready: " +
            $"BlackMagicAPI {State(BlackMagicApiGuid, FixBlackMagicApi, oldBmApi)}, " +
            $"FishUtilities {State(FishUtilitiesGuid, FixFishUtilities, oldBmApi)}, " +
            $"ModSync {State(ModSyncGuid, FixModSync, oldModSync)}, " +
            $"MageConfigurationAPI {State(MageConfigurationApiGuid, FixMageConfigurationApi, false)}, " +
            $"Steam Join {(oldSteamJoin ? "off (old plugin)" : EnableSteamJoin.Value ? "on" : "off")}, " +
            $"Escape menu {(FixEscapeMenu.Value ? "on" : "off")}.");
    }

    /// <summary>
    /// Checks run in order: a missing mod wins over an old plugin. For example, with ModSync
    /// loaded, local.modsync.fix present and Fix set to true, the result is off (old plugin).
    /// </summary>
    private static string State(string guid, ConfigEntry<bool> setting, bool old)
    {
        if (!Loaded(guid)) return "not installed";
        if (old) return "off (old plugin)";
        return setting.Value ? "fixed" : "off";
    }

    /// <summary>
    /// A plugin whose entry exists but whose Instance is null, for example one that failed to load,
    /// counts as not installed.
    /// </summary>
    internal static bool Loaded(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null;

    /// <summary>
    /// Installs one fix; a failure in it is logged, and the other fixes still apply.
    /// </summary>
    private static void Part(string name, Action install)
    {
        try
        {
            install();
        }
        catch (Exception e)
        {
            Log.LogError($"{name} fix not installed: {Message(e)}");
        }
    }

    /// <summary>Exception's message, with reflection's wrapping layers around it taken off.</summary>
    internal static string Message(Exception e)
    {
        while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
        // For a method called through MethodInfo.Invoke that throws InvalidOperationException, the
        // loop takes off the TargetInvocationException and the result is InvalidOperationException
        // with its message.
        return $"{e.GetType().Name}: {e.Message}";
    }
}

/// <summary>
/// Values of the JoinTeam setting; SteamJoin resolves Auto from the lobby's player counts.
/// </summary>
public enum Team
{
    Auto,
    Sorcerer,
    Warlock
}
