/*
 * Replaces another mod's mod check with a comparison over Steam lobby data. At Start every loaded
 * BepInEx plugin is turned into one tab-separated line under a header, and that text is published
 * as this player's lobby member data and, by the host, also as lobby data. Steam callbacks and a
 * half-second poll in Update decide whom to compare with: the host checks every other member, a
 * client checks the host. Each peer gets a deadline in `waiting`, a last-seen payload in
 * `compared` and, on the host, a place in `mismatched` and `kicks`. All of this is cleared when
 * the lobby is entered or left, and per member when that member leaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Spellmender
{
    // Replaces ModSync's own mod check. Each player publishes their mod list as Steam lobby data;
    // the host compares it with every member's, a client with the host's.
    public partial class ModSyncFix : MonoBehaviour
    {
        /// <summary>
        /// Used both as the lobby data key the host writes and as the member data key every player
        /// writes.
        /// </summary>
        const string DataKey = "spellmender";
        /// <summary>
        /// Always the first line of the payload; Report rejects data that does not start with it,
        /// and Parse skips that line.
        /// </summary>
        const string Header = "spellmender 1";
        /// <summary>
        /// Seconds of unscaled time a peer has to publish a mod list before it is treated as not
        /// having this mod.
        /// </summary>
        const float AnswerTimeout = 15f;
        /// <summary>
        /// Seconds added to the current time for a kick deadline stored in `kicks`.
        /// </summary>
        const float KickTimeout = 60f;

        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("ModSync Fix");

        /// <summary>
        /// One parsed mod entry; the five fields are, in order, the five tab-separated columns of a
        /// payload line.
        /// </summary>
        class Mod
        {
            public string Guid, Name, Version, Hash, Tag;
        }

        /// <summary>
        /// ModSync's plugin instance; its coroutines are stopped and CreateModSyncUI is invoked on
        /// it.
        /// </summary>
        MonoBehaviour modSync;
        MethodInfo showMessage, createUi;
        Type messageType;
        PropertyInfo uiInstance, bootstrapInstance;
        FieldInfo connectionsField;
        MethodInfo kickPlayer;

        /// <summary>
        /// This player's own mods keyed by plugin GUID, built once in Start.
        /// </summary>
        Dictionary<string, Mod> mine;
        /// <summary>
        /// The serialized mod list; it stays null until Start runs, and OnLobbyEntered does nothing
        /// while it is null.
        /// </summary>
        string payload;

        Callback<LobbyEnter_t> lobbyEntered;
        Callback<LobbyChatUpdate_t> lobbyChatUpdate;
        Callback<LobbyDataUpdate_t> lobbyDataUpdate;
        bool callbacksReady;

        /// <summary>
        /// The last payload string compared per peer, keyed by member SteamID or by the lobby ID
        /// for the host, so repeated data updates with unchanged text are not reported again.
        /// </summary>
        readonly Dictionary<ulong, string> compared = new Dictionary<ulong, string>();
        /// <summary>
        /// The deadline by which each expected peer must publish data; Update reports entries whose
        /// deadline has passed.
        /// </summary>
        readonly Dictionary<ulong, float> waiting = new Dictionary<ulong, float>();
        /// <summary>
        /// Members, on the host, that either differ in mods or published nothing in time; turning
        /// the lock on queues a kick for each of them.
        /// </summary>
        readonly HashSet<ulong> mismatched = new HashSet<ulong>();
        /// <summary>
        /// The kick deadline per member; Kick never overwrites an existing entry.
        /// </summary>
        readonly Dictionary<ulong, float> kicks = new Dictionary<ulong, float>();

        ulong lobby;                 // 0 when not in a lobby
        bool isHost, lobbyLock;
        float nextPoll;

        public void Init(PluginInfo info)
        {
            // Reflection, not direct references: the game types may differ between game builds.
            var type = AccessTools.TypeByName("BootstrapManager");
            // A missing type leaves all three lookups null; only the instance property is tested
            // below.
            bootstrapInstance = type == null ? null : AccessTools.Property(type, "instance");
            connectionsField = type == null ? null : AccessTools.Field(type, "NetworkconnectionToSteamID");
            kickPlayer = type == null ? null : AccessTools.Method(type, "KickPlayer");

            if (bootstrapInstance == null)
            {
                log.LogError("BootstrapManager not found: this Mage Arena build is different, ModSync fix is off.");
                // Disabling the component also stops Update, so no polling, lock key or callback
                // retry happens.
                enabled = false;
                return;
            }

            modSync = info.Instance;
            // Only a warning: an unexpected version still runs, and the reflected members below
            // are null-checked where they are used.
            if (info.Metadata.Version.ToString() != "1.1.0")
                log.LogWarning("Written for ModSync 1.1.0, found " + info.Metadata.Version + ".");

            StopModSyncEngine(info.Instance.GetType());

            var ui = info.Instance.GetType().Assembly.GetType("MageArena_StealthSpells.ModSyncUI");
            if (ui != null)
            {
                messageType = ui.GetNestedType("MessageType", BindingFlags.Public | BindingFlags.NonPublic);
                showMessage = AccessTools.Method(ui, "ShowMessage");
                uiInstance = AccessTools.Property(ui, "Instance");
            }
            createUi = AccessTools.Method(info.Instance.GetType(), "CreateModSyncUI");

            // Steam may not be initialised yet; the handler is then attached to SteamReady, and
            // Update also retries registration.
            if (Plugin.IsSteamReady) CreateCallbacks();
            else Plugin.SteamReady += CreateCallbacks;
        }

        void OnDestroy()
        {
            Plugin.SteamReady -= CreateCallbacks;
        }

        // Stops ModSync's own mod check and chat protocol so that only this comparison runs;
        // its UI and messages stay available.
        void StopModSyncEngine(Type type)
        {
            // Stops coroutines ModSync has already started; the Harmony patches below only stop
            // new calls.
            modSync.StopAllCoroutines();

            var harmony = new Harmony("magearena.spellmender.modsync");
            var skip = new HarmonyMethod(AccessTools.Method(typeof(ModSyncFix), "Skip"));
            var skipCoroutine = new HarmonyMethod(AccessTools.Method(typeof(ModSyncFix), "SkipCoroutine"));

            var stopped = 0;
            // Every method with one of these names, overloads included, is patched on ModSync's
            // own type only (DeclaredOnly).
            foreach (var name in new[] { "Update", "StartModSync", "StartClientModSync", "InitializeChatSystem",
                "OnChatMessageReceived", "ReinitializeAfterGame", "KickPlayer", "HandleModSyncFailure",
                "InitializeModSync", "DelayedStartModSync", "MonitorLobbyEvents", "MonitorPlayerJoins",
                "RetryChatSystemInitialization", "RetryChatSystem", "ModSyncTimeout", "LeaveLobbyAfterDelay",
                "LeaveGameAfterDelay", "CheckPlayerModsWithTimeout", "CheckPlayerModsWithTimeoutAndSteamID" })
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => m.Name == name).ToArray())
                {
                    try
                    {
                        // A prefix returning false skips the original; coroutine methods instead
                        // get an empty enumerator so callers such as StartCoroutine still receive
                        // a usable IEnumerator. Methods with any other return type are left alone
                        // and not counted.
                        if (method.ReturnType == typeof(void)) harmony.Patch(method, prefix: skip);
                        else if (method.ReturnType == typeof(IEnumerator)) harmony.Patch(method, prefix: skipCoroutine);
                        else continue;
                        stopped++;
                    }
                    catch (Exception e)
                    {
                        log.LogWarning("Could not stop ModSync." + name + ": " + e.Message);
                    }
                }
            }
            log.LogInfo("ModSync's own mod check stopped (" + stopped + " methods); its messages and lobby name are kept.");
        }

        /// <summary>
        /// Harmony prefix: returning false makes the patched void method do nothing.
        /// </summary>
        static bool Skip()
        {
            return false;
        }

        /// <summary>
        /// Harmony prefix for IEnumerator methods: sets the return value and skips the original.
        /// </summary>
        static bool SkipCoroutine(ref IEnumerator __result)
        {
            __result = Nothing();
            return false;
        }

        static IEnumerator Nothing()
        {
            yield break;
        }

        void Start()
        {
            mine = new Dictionary<string, Mod>();
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                // Plugins whose instance was never created are not listed and so are not compared.
                if (plugin.Instance == null) continue;
                var mod = new Mod
                {
                    Guid = plugin.Metadata.GUID,
                    Name = Clean(plugin.Metadata.Name),
                    Version = plugin.Metadata.Version.ToString(),
                    Hash = Hash(plugin.Location),
                    Tag = Tag(plugin.Instance.GetType(), plugin.Metadata.GUID),
                };
                // Keyed by GUID, so a repeated GUID keeps only the last plugin seen.
                mine[mod.Guid] = mod;
            }

            var sb = new System.Text.StringBuilder(Header);
            // Ordinal GUID order makes the same mod set always produce the same text, which is
            // what lets `compared` detect unchanged data by string equality. A line looks like
            // "guid\tname\t1.2.0\t0a1b2c3d\tall".
            foreach (var mod in mine.Values.OrderBy(m => m.Guid, StringComparer.Ordinal))
                sb.Append('\n').Append(mod.Guid).Append('\t').Append(mod.Name).Append('\t')
                  .Append(mod.Version).Append('\t').Append(mod.Hash).Append('\t').Append(mod.Tag);
            payload = sb.ToString();

            log.LogInfo("Mod list: " + mine.Count + " plugins, " +
                        mine.Values.Count(m => m.Tag == "all") + " required by all players (" +
                        payload.Length + " bytes of lobby data).");
        }

        static string Clean(string s)
        {
            // Tabs and line breaks in a name would split the payload's columns or lines, so they
            // become spaces; a null name becomes empty.
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        // The first four bytes of the file's hash are enough to tell two builds apart.
        static string Hash(string path)
        {
            try
            {
                // BitConverter gives "0A-1B-2C-3D" for the first four bytes; removing dashes and
                // lowering yields "0a1b2c3d". Any read or hash failure yields "?", which Report
                // never treats as a difference.
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path)), 0, 4)
                        .Replace("-", "").ToLowerInvariant();
            }
            catch { return "?"; }
        }

        // A plugin's static modsync tag: "all", "client" or "host", otherwise "-".
        // The two known modpack mods always count as "all".
        static string Tag(Type type, string guid)
        {
            // These two GUIDs count as required by everyone whatever their code declares.
            if (guid == "com.looney.overpower" || guid == "com.onigremlin.magustoolkit") return "all";

            try
            {
                object value = null;
                // A static field named modsync is tried first, then a static property; its value
                // is trimmed and compared case-insensitively, so " All " becomes "all".
                var field = type.GetField("modsync", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null) value = field.GetValue(null);
                else
                {
                    var property = type.GetProperty("modsync", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (property != null) value = property.GetValue(null, null);
                }
                if (value == null) return "-";

                var s = value.ToString().Trim().ToLowerInvariant();
                return s == "all" || s == "client" || s == "host" ? s : "-";
            }
            catch { return "-"; }
        }

        // ---- Steam -------------------------------------------------------------------------

        void CreateCallbacks()
        {
            // Guards against registering twice, since both the SteamReady event and Update's retry
            // call this.
            if (callbacksReady) return;
            try
            {
                lobbyEntered = Callback<LobbyEnter_t>.Create(OnLobbyEntered);
                lobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate);
                lobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate);
                callbacksReady = true;
                log.LogInfo("Listening to Steam lobby events.");
            }
            catch (Exception e)
            {
                log.LogError("Could not register Steam callbacks: " + e.Message);
            }
        }

        void OnLobbyEntered(LobbyEnter_t cb)
        {
            // Failed lobby entries are ignored, as is any entry before Start has built the
            // payload.
            if (cb.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess || payload == null)
                return;

            lobby = cb.m_ulSteamIDLobby;
            // State from a previous lobby must not carry over to comparisons in this one.
            compared.Clear(); waiting.Clear(); mismatched.Clear(); kicks.Clear();
            lobbyLock = false;

            var id = new CSteamID(lobby);
            // Every player publishes member data, so whoever becomes host can read it.
            SteamMatchmaking.SetLobbyMemberData(id, DataKey, payload);
            isHost = SteamMatchmaking.GetLobbyOwner(id) == SteamUser.GetSteamID();

            log.LogInfo("Entered lobby " + lobby + " as " + (isHost ? "host" : "client") + "; mod list published.");

            if (isHost)
            {
                // The host's list also goes into lobby data, which is where clients read it from
                // in CheckHost.
                SteamMatchmaking.SetLobbyData(id, DataKey, payload);
                // Each member gets a deadline and an immediate check, so mods already published
                // are compared right away.
                foreach (var member in Members()) Expect(member);
            }
            else
            {
                // Compare with the host's list once it is published.
                Expect(lobby);
            }
        }

        void OnLobbyChatUpdate(LobbyChatUpdate_t cb)
        {
            if (cb.m_ulSteamIDLobby != lobby || lobby == 0) return;

            var changed = cb.m_ulSteamIDUserChanged;
            var state = cb.m_rgfChatMemberStateChange;

            // On entry the host starts waiting for the newcomer; any other state change (leaving,
            // disconnecting, being kicked) drops all state for that member so a rejoin starts
            // fresh.
            if ((state & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0)
            {
                if (isHost && changed != SteamUser.GetSteamID().m_SteamID) Expect(changed);
            }
            else
            {
                waiting.Remove(changed); compared.Remove(changed); mismatched.Remove(changed); kicks.Remove(changed);
            }
        }

        void OnLobbyDataUpdate(LobbyDataUpdate_t cb)
        {
            if (cb.m_ulSteamIDLobby != lobby || lobby == 0 || cb.m_bSuccess == 0) return;

            // A member ID equal to the lobby ID means the lobby's own data changed, which carries
            // the host's list.
            if (cb.m_ulSteamIDMember == lobby)
            {
                if (!isHost) CheckHost();
            }
            else if (isHost && cb.m_ulSteamIDMember != SteamUser.GetSteamID().m_SteamID)
            {
                // A member's data changed; only the host compares members, and never itself.
                CheckMember(cb.m_ulSteamIDMember);
            }
        }

        /// <summary>
        /// Lazily yields every member except this player, reading the member count once at the
        /// start.
        /// </summary>
        IEnumerable<ulong> Members()
        {
            var id = new CSteamID(lobby);
            var me = SteamUser.GetSteamID().m_SteamID;
            int count = SteamMatchmaking.GetNumLobbyMembers(id);
            for (int i = 0; i < count; i++)
            {
                var steam = SteamMatchmaking.GetLobbyMemberByIndex(id, i).m_SteamID;
                if (steam != me) yield return steam;
            }
        }

        // `who` is the lobby's SteamID for the host, a member's SteamID for a client.
        void Expect(ulong who)
        {
            // The deadline is set before checking; when data is already present the check removes
            // it again immediately.
            waiting[who] = Time.unscaledTime + AnswerTimeout;
            if (who == lobby) CheckHost(); else CheckMember(who);
        }

        // ---- Comparison --------------------------------------------------------------------

        void CheckHost()
        {
            var data = SteamMatchmaking.GetLobbyData(new CSteamID(lobby), DataKey);
            // No data yet means the host's deadline keeps running and Update reports it when it
            // passes.
            if (string.IsNullOrEmpty(data)) return;

            waiting.Remove(lobby);
            // Identical text was already reported; a changed payload is compared again.
            if (compared.TryGetValue(lobby, out var done) && done == data) return;
            compared[lobby] = data;

            var owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby));
            // Member 0 tells Report this is the host, so nothing is recorded in `mismatched` or
            // queued for a kick.
            Report(SteamFriends.GetFriendPersonaName(owner), data, 0, withHost: true);
        }

        void CheckMember(ulong member)
        {
            var data = SteamMatchmaking.GetLobbyMemberData(new CSteamID(lobby), new CSteamID(member), DataKey);
            // An empty value leaves the member in `waiting` until its data arrives or its deadline
            // passes.
            if (string.IsNullOrEmpty(data)) return;

            waiting.Remove(member);
            if (compared.TryGetValue(member, out var done) && done == data) return;
            compared[member] = data;

            Report(SteamFriends.GetFriendPersonaName(new CSteamID(member)), data, member, withHost: false);
        }

        static Dictionary<string, Mod> Parse(string data)
        {
            var set = new Dictionary<string, Mod>();
            var lines = data.Split('\n');
            // Starts at 1 to skip the header; lines with fewer than five columns are dropped,
            // extra columns are ignored and a repeated GUID keeps the last line.
            for (int i = 1; i < lines.Length; i++)
            {
                var f = lines[i].Split('\t');
                if (f.Length < 5) continue;
                set[f[0]] = new Mod { Guid = f[0], Name = f[1], Version = f[2], Hash = f[3], Tag = f[4] };
            }
            return set;
        }

        void Report(string name, string data, ulong member, bool withHost)
        {
            // A payload from another format is reported but not parsed, and the member's mismatch
            // state is left as it was.
            if (!data.StartsWith(Header))
            {
                Show(3, "ModSync: " + name + " has another version of Spellmender; cannot compare mods.");
                log.LogWarning(name + " sent mod data in another format: " + data.Split('\n')[0]);
                return;
            }

            var theirs = Parse(data);

            // Mods tagged client or host are left out; a mod missing on one side only counts as a
            // mismatch when it is tagged all.
            var missingHere = new List<string>();   // tagged all, only this player has them
            var missingThere = new List<string>();  // tagged all, only the peer has them
            var version = new List<string>();       // present both sides with another version
            var content = new List<string>();       // same version, different file
            var optionalHere = new List<string>();
            var optionalThere = new List<string>();

            // A mod is skipped when either side tags it client or host. A version difference
            // counts whatever the tag; a file difference counts only when versions match and both
            // hashes are known. Example: mine "1.0"/"ab12cd34", theirs "1.0"/"?" gives no entry.
            foreach (var mod in mine.Values)
            {
                if (mod.Tag == "client" || mod.Tag == "host") continue;
                if (!theirs.TryGetValue(mod.Guid, out var them))
                {
                    (mod.Tag == "all" ? missingHere : optionalHere).Add(mod.Name);
                }
                else if (them.Tag == "client" || them.Tag == "host") continue;
                else if (them.Version != mod.Version) version.Add(mod.Name + " (" + mod.Version + " / " + them.Version + ")");
                else if (them.Hash != mod.Hash && them.Hash != "?" && mod.Hash != "?") content.Add(mod.Name);
            }
            // Only mods this player lacks are handled here; shared GUIDs were already classified
            // above.
            foreach (var them in theirs.Values)
            {
                if (mine.ContainsKey(them.Guid) || them.Tag == "client" || them.Tag == "host") continue;
                (them.Tag == "all" ? missingThere : optionalThere).Add(them.Name);
            }

            var peerInFull = withHost ? "the host (" + name + ")" : name;
            var peer = withHost ? "the host" : name;
            var peerCapitalized = withHost ? "The host" : name;
            // Only required-mod gaps, version differences and file differences count as a
            // mismatch; untagged mods only add a note.
            var hasIssues = missingHere.Count + missingThere.Count + version.Count + content.Count > 0;
            var hasNotes = optionalHere.Count + optionalThere.Count > 0;

            log.LogInfo("Compared with " + (withHost ? "host " : "player ") + name + ": " + (hasIssues ? "MISMATCH" : "match")
                + Detail(" | missing there: ", missingHere)
                + Detail(" | missing here: ", missingThere)
                + Detail(" | versions (here / there): ", version)
                + Detail(" | different file, same version: ", content)
                + Detail(" | untagged, only here: ", optionalHere)
                + Detail(" | untagged, only there: ", optionalThere));

            if (!hasIssues)
                Show(1, "ModSync: " + (withHost
                    ? "same mods as the host (" + name + ")."
                    : name + " has the same mods as you."));
            else
            {
                Show(3, "ModSync: mods differ from " + peerInFull + ".");
                if (missingHere.Count > 0) Show(3, peerCapitalized + " is missing: " + List(missingHere));
                if (missingThere.Count > 0) Show(3, "You are missing: " + List(missingThere));
                if (version.Count > 0) Show(3, "Versions (you / " + peer + "): " + List(version));
                if (content.Count > 0) Show(3, "Same version, different file: " + List(content));
            }

            // Untagged mods that only one side has are shown as a note, not as a mismatch.
            if (hasNotes)
                Show(2, "Other mods (no modsync tag): "
                    + (optionalHere.Count > 0 ? peer + " is missing " + List(optionalHere) : "")
                    + (optionalHere.Count > 0 && optionalThere.Count > 0 ? "; " : "")
                    + (optionalThere.Count > 0 ? "you are missing " + List(optionalThere) : ""));

            // Member is nonzero only for the host's comparisons with members; a match clears both
            // the mismatch flag and any pending kick.
            if (member != 0)
            {
                if (hasIssues)
                {
                    mismatched.Add(member);
                    // With the lock on, a mismatch found now is queued at once instead of waiting
                    // for the next toggle.
                    if (lobbyLock) Kick(member, name);
                }
                else
                {
                    mismatched.Remove(member);
                    kicks.Remove(member);
                }
            }
        }

        static string Detail(string label, List<string> items)
        {
            // Returns an empty string for no items, so the log line only shows the categories that
            // have entries.
            return items.Count == 0 ? "" : label + string.Join(", ", items.ToArray());
        }

        // Chat lines are short; keep the count, put the detail in the log.
        static string List(List<string> items)
        {
            // With six items this returns the first four joined by commas followed by " and 2
            // more".
            return items.Count <= 4
                ? string.Join(", ", items.ToArray())
                : string.Join(", ", items.Take(4).ToArray()) + " and " + (items.Count - 4) + " more";
        }

        // ---- UI ----------------------------------------------------------------------------

        void Show(int level, string text)
        {
            try
            {
                if (showMessage != null && messageType != null)
                {
                    // The integer level is converted to ModSyncUI's nested MessageType enum by its
                    // underlying value.
                    showMessage.Invoke(null, new object[] { text, Enum.ToObject(messageType, level) });
                    return;
                }
            }
            catch (Exception e) { log.LogWarning("ModSync message not shown: " + e.Message); }

            // Reached when the UI members were not found or the call threw, so the message still
            // ends up in the log.
            log.LogInfo("[message] " + text);
        }

        void Kick(ulong member, string name)
        {
            // Keeps the first deadline, so repeated mismatch reports or lock toggles do not
            // postpone a kick.
            if (kicks.ContainsKey(member)) return;

            kicks[member] = Time.unscaledTime + KickTimeout;
            log.LogInfo("Lobby lock: kicking " + name + " (" + member + ") once connected.");
        }

        // ---- Poll & lifetime ---------------------------------------------------------------

        void Update()
        {
            // Checked every frame so a key press is not missed; everything after the poll gate
            // runs at most every half second.
            if (Plugin.Instance.LobbyLockKey.Value.IsDown())
            {
                if (lobby == 0) Show(0, "ModSync: not in a lobby.");
                else if (!isHost) Show(2, "ModSync: only the host can lock the lobby.");
                else
                {
                    lobbyLock = !lobbyLock;
                    log.LogInfo("Lobby lock " + (lobbyLock ? "on" : "off"));
                    if (lobbyLock)
                    {
                        Show(2, "ModSync: lobby locked. Players with different mods or without Spellmender will be kicked.");
                        // Copied to an array first because Kick and later updates may change the
                        // set.
                        foreach (var member in mismatched.ToArray())
                            Kick(member, SteamFriends.GetFriendPersonaName(new CSteamID(member)));
                    }
                    else
                    {
                        // Unlocking drops all queued kicks but keeps `mismatched`, so locking
                        // again requeues the same members.
                        kicks.Clear();
                        Show(0, "ModSync: lobby unlocked.");
                    }
                }
            }

            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.5f;

            // A fallback when neither direct registration nor SteamReady succeeded; it waits ten
            // seconds and until the game's bootstrap instance exists.
            if (!callbacksReady && Time.unscaledTime > 10f && bootstrapInstance.GetValue(null, null) != null)
                CreateCallbacks();

            KeepUiAlive();

            if (lobby == 0) return;

            var id = new CSteamID(lobby);

            // No members left means this player has left the lobby.
            if (SteamMatchmaking.GetNumLobbyMembers(id) == 0)
            {
                log.LogInfo("Left lobby " + lobby + ".");
                lobby = 0; isHost = false; lobbyLock = false;
                compared.Clear(); waiting.Clear(); mismatched.Clear(); kicks.Clear();
                return;
            }

            // The host can leave and hand the lobby over; compare the other way round afterwards.
            var nowHost = SteamMatchmaking.GetLobbyOwner(id) == SteamUser.GetSteamID();
            if (nowHost != isHost)
            {
                isHost = nowHost;
                log.LogInfo("Lobby owner changed; now " + (isHost ? "host" : "client") + ".");
                // Old results were gathered in the other role; `mismatched` and `kicks` are kept.
                compared.Clear(); waiting.Clear();
                if (isHost)
                {
                    // A new host must publish lobby data itself, since clients read the host's
                    // list only from there.
                    SteamMatchmaking.SetLobbyData(id, DataKey, payload);
                    foreach (var member in Members()) Expect(member);
                }
                else Expect(lobby);
            }

            // Iterates over a copy because expired entries are removed inside the loop.
            foreach (var pair in waiting.ToList())
            {
                if (Time.unscaledTime < pair.Value) continue;
                waiting.Remove(pair.Key);

                // The host's entry only produces a message; a client cannot kick anyone.
                if (pair.Key == lobby)
                {
                    Show(2, "ModSync: the host does not have Spellmender; cannot compare mods.");
                }
                else
                {
                    var name = SteamFriends.GetFriendPersonaName(new CSteamID(pair.Key));
                    Show(2, "ModSync: " + name + " does not have Spellmender; cannot compare their mods.");
                    log.LogInfo(name + " (" + pair.Key + ") published no mod list within " + AnswerTimeout + " s.");
                    // A member that published nothing counts as mismatched, so the lock kicks
                    // players without this mod as well.
                    mismatched.Add(pair.Key);
                    if (lobbyLock) Kick(pair.Key, name);
                }
            }

            TryKicks();
        }

        void KeepUiAlive()
        {
            try
            {
                if (uiInstance == null || createUi == null || modSync == null) return;
                // The cast uses Unity's equality, so a destroyed UI object also counts as null and
                // is recreated through CreateModSyncUI; any failure is ignored.
                if (uiInstance.GetValue(null, null) as UnityEngine.Object == null)
                    createUi.Invoke(modSync, null);
            }
            catch { /* best effort */ }
        }
    }
}
