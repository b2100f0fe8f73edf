/*
 * Stand-in for Steamworks.NET over an in-memory Steam, not Steam itself: this player, friends'
 * names, lobbies with their data and members, rich presence and the overlay. Calls made before
 * the game has started Steam (SteamAPI.Init) throw InvalidOperationException, as Steamworks.NET
 * does. Callbacks are queued and delivered by SteamAPI.RunCallbacks, which the game calls every
 * frame. LocalSteam is the other side: friends, other players and the Steam client.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2
    }

    [Flags]
    public enum EChatMemberStateChange
    {
        k_EChatMemberStateChangeEntered = 0x0001,
        k_EChatMemberStateChangeLeft = 0x0002,
        k_EChatMemberStateChangeDisconnected = 0x0004,
        k_EChatMemberStateChangeKicked = 0x0008
    }

    /// <summary>
    /// Carries only the lobby and the response code; the Steamworks.NET LobbyEnter_t also has
    /// m_rgfChatPermissions and m_bLocked.
    /// </summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public ulong m_ulSteamIDMakingChange;
        public uint m_rgfChatMemberStateChange;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct GameRichPresenceJoinRequested_t
    {
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate func;

        private Callback(DispatchDelegate func)
        {
            this.func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            LocalSteam.CheckStarted();
            Callback<T> callback = new Callback<T>(func);
            LocalSteam.Listeners.Add(callback);
            return callback;
        }

        public void Unregister()
        {
            LocalSteam.Listeners.Remove(this);
        }

        internal void Dispatch(T value)
        {
            func(value);
        }
    }

    public static class SteamAPI
    {
        /// <summary>
        /// Always succeeds here and only marks the stub as started, while the real SteamAPI.Init
        /// returns false when the Steam client is not running.
        /// </summary>
        public static bool Init()
        {
            LocalSteam.Started = true;
            return true;
        }

        /// <summary>Delivers the queued callbacks to everything registered for their type.</summary>
        public static void RunCallbacks()
        {
            LocalSteam.CheckStarted();
            while (LocalSteam.Queue.Count > 0)
            {
                object value = LocalSteam.Queue.Dequeue();
                Type type = typeof(Callback<>).MakeGenericType(value.GetType());
                foreach (object listener in LocalSteam.Listeners.Where(l => l.GetType() == type).ToArray())
                {
                    try
                    {
                        type.GetMethod("Dispatch", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                            .Invoke(listener, new[] { value });
                    }
                    catch (System.Reflection.TargetInvocationException e)
                    {
                        Console.WriteLine("[Error  :  Steamworks] callback " + value.GetType().Name + ": " + e.InnerException);
                    }
                }
            }
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            LocalSteam.CheckStarted();
            return new CSteamID(LocalSteam.Me);
        }
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID friend)
        {
            LocalSteam.CheckStarted();
            return LocalSteam.Names.TryGetValue(friend.m_SteamID, out string name) ? name : "[unknown]";
        }

        /// <summary>
        /// Stores any key and value and returns true, while Steam's SetRichPresence returns false
        /// for a key or value that is too long or when too many keys are set.
        /// </summary>
        public static bool SetRichPresence(string key, string value)
        {
            LocalSteam.CheckStarted();
            LocalSteam.RichPresence[key] = value;
            return true;
        }

        public static void ClearRichPresence()
        {
            LocalSteam.CheckStarted();
            LocalSteam.RichPresence.Clear();
        }

        /// <summary>
        /// Only records the lobby in LocalSteam.InviteDialogLobby and shows nothing, while Steam
        /// opens its overlay invite dialog.
        /// </summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID lobby)
        {
            LocalSteam.CheckStarted();
            LocalSteam.InviteDialogLobby = lobby.m_SteamID;
        }
    }

    public static class SteamMatchmaking
    {
        /// <summary>Empty unless this player is in the lobby or its data has arrived.</summary>
        public static string GetLobbyData(CSteamID lobby, string key)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            if (l == null || !(l.Members.Contains(LocalSteam.Me) || l.Cached))
            {
                return "";
            }
            return l.Data.TryGetValue(key, out string value) ? value : "";
        }

        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            if (l == null || l.Owner != LocalSteam.Me)
            {
                return false;
            }
            LocalSteam.SetLobbyData(l.Id, key, value);
            return true;
        }

        public static bool RequestLobbyData(CSteamID lobby)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            if (l != null)
            {
                l.Cached = true;
            }
            LocalSteam.Raise(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDMember = lobby.m_SteamID, m_bSuccess = (byte)(l != null ? 1 : 0) });
            return true;
        }

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            if (l == null || !l.Members.Contains(member.m_SteamID)
                || !l.MemberData.TryGetValue(member.m_SteamID, out Dictionary<string, string> data))
            {
                return "";
            }
            return data.TryGetValue(key, out string value) ? value : "";
        }

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            LocalSteam.SetMemberData(lobby.m_SteamID, LocalSteam.Me, key, value);
        }

        /// <summary>
        /// Answers for any known lobby, even one this player has not joined, and gives 0 for an
        /// unknown one; Steam gives the owner only to members of the lobby.
        /// </summary>
        public static CSteamID GetLobbyOwner(CSteamID lobby)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            return new CSteamID(l == null ? 0 : l.Owner);
        }

        /// <summary>0 unless this player is in the lobby.</summary>
        public static int GetNumLobbyMembers(CSteamID lobby)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            return l != null && l.Members.Contains(LocalSteam.Me) ? l.Members.Count : 0;
        }

        /// <summary>
        /// Reads the member list whether or not this player is in the lobby, while Steam lets only
        /// a member of the lobby list the other members.
        /// </summary>
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            LocalSteam.Lobby l = LocalSteam.Find(lobby.m_SteamID);
            return new CSteamID(l != null && index >= 0 && index < l.Members.Count ? l.Members[index] : 0);
        }
    }

    /// <summary>The in-memory Steam and its other side: the Steam client, friends and other
    /// players act through these methods.</summary>
    public static class LocalSteam
    {
        public sealed class Lobby
        {
            public ulong Id, Owner;
            public bool Cached;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        }

        internal static bool Started;
        internal static readonly List<object> Listeners = new List<object>();
        internal static readonly Queue<object> Queue = new Queue<object>();
        private static readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
        private static ulong nextLobby = 109775240000000001UL;

        /// <summary>This player's SteamID.</summary>
        public static ulong Me = 76561198000000001UL;
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public static readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();
        /// <summary>The lobby the invite overlay was last opened for.</summary>
        public static ulong InviteDialogLobby;

        internal static void CheckStarted()
        {
            if (!Started)
            {
                throw new InvalidOperationException("Steamworks is not initialized.");
            }
        }

        public static Lobby Find(ulong id)
        {
            CheckStarted();
            return lobbies.TryGetValue(id, out Lobby lobby) ? lobby : null;
        }

        public static void Raise(object callback)
        {
            Queue.Enqueue(callback);
        }

        /// <summary>A new lobby owned by the given player, who is its first member.</summary>
        public static ulong CreateLobby(ulong owner)
        {
            Lobby lobby = new Lobby { Id = nextLobby++, Owner = owner };
            lobbies[lobby.Id] = lobby;
            Enter(lobby.Id, owner);
            return lobby.Id;
        }

        /// <summary>A player enters: this player hears LobbyEnter_t, members LobbyChatUpdate_t.</summary>
        public static void Enter(ulong lobby, ulong member)
        {
            Lobby l = Find(lobby);
            if (!l.Members.Contains(member))
            {
                l.Members.Add(member);
            }
            if (member == Me)
            {
                Raise(new LobbyEnter_t { m_ulSteamIDLobby = lobby, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            }
            else if (l.Members.Contains(Me))
            {
                Raise(new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDUserChanged = member, m_ulSteamIDMakingChange = member, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered });
            }
        }

        /// <summary>A player leaves; the next member becomes owner when the owner leaves.</summary>
        public static void Leave(ulong lobby, ulong member)
        {
            Lobby l = Find(lobby);
            l.Members.Remove(member);
            l.MemberData.Remove(member);
            if (l.Owner == member && l.Members.Count > 0)
            {
                l.Owner = l.Members[0];
            }
            if (member != Me && l.Members.Contains(Me))
            {
                Raise(new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDUserChanged = member, m_ulSteamIDMakingChange = member, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft });
            }
        }

        public static void SetOwner(ulong lobby, ulong owner)
        {
            Find(lobby).Owner = owner;
        }

        public static void SetLobbyData(ulong lobby, string key, string value)
        {
            Lobby l = Find(lobby);
            l.Data[key] = value;
            if (l.Members.Contains(Me))
            {
                Raise(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDMember = lobby, m_bSuccess = 1 });
            }
        }

        public static void SetMemberData(ulong lobby, ulong member, string key, string value)
        {
            Lobby l = Find(lobby);
            if (l == null || !l.Members.Contains(member))
            {
                return;
            }
            if (!l.MemberData.TryGetValue(member, out Dictionary<string, string> data))
            {
                l.MemberData[member] = data = new Dictionary<string, string>();
            }
            data[key] = value;
            if (l.Members.Contains(Me))
            {
                Raise(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDMember = member, m_bSuccess = 1 });
            }
        }

        /// <summary>The player accepts an invite, or clicks a friend's Join Game.</summary>
        public static void RequestLobbyJoin(ulong lobby, ulong friend)
        {
            Raise(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby), m_steamIDFriend = new CSteamID(friend) });
        }

        /// <summary>A Join Game through the friend's rich presence connect string.</summary>
        public static void RequestPresenceJoin(string connect, ulong friend)
        {
            Raise(new GameRichPresenceJoinRequested_t { m_rgchConnect = connect, m_steamIDFriend = new CSteamID(friend) });
        }
    }
}
