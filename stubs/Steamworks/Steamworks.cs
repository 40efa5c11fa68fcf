/*
 * Stand-in for the Steam client library (Steamworks: SteamClient, SteamId, Friend, SteamFriends,
 * SteamMatchmaking; Steamworks.Data: Lobby, LobbyQuery). It is an in-memory Steam: LocalSteam holds
 * the users, friends and lobbies that the host program sets up, and a lobby search really filters
 * and limits them. As with the real client, search results arrive through callbacks, which the host
 * runs once a frame (LocalSteam.RunCallbacks); a search still pending when Steam goes offline fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
    }

    /// <summary>The in-memory Steam network: users, their friendship and lobbies.</summary>
    public static class LocalSteam
    {
        public sealed class User { public string Name; public bool Friend, PlayingThisGame; public ulong LobbyId; }

        public sealed class LobbyData
        {
            public ulong Owner;
            public int MaxMembers;
            public bool Public;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> MemberData = new Dictionary<string, string>();
        }

        public static bool Online = true;
        public static ulong Me = 76561190000000001UL;
        public static readonly Dictionary<ulong, User> Users = new Dictionary<ulong, User>();
        public static readonly Dictionary<ulong, LobbyData> Lobbies = new Dictionary<ulong, LobbyData>();
        private static readonly List<(LobbyQuery Query, TaskCompletionSource<Lobby[]> Result)> Pending = new List<(LobbyQuery, TaskCompletionSource<Lobby[]>)>();
        private static ulong _nextId = 109775240000000000UL;

        public static ulong AddUser(string name, bool friend)
        {
            ulong id = ++_nextId;
            Users[id] = new User { Name = name, Friend = friend, PlayingThisGame = true };
            return id;
        }

        public static ulong CreateLobby(ulong owner, int maxMembers, bool isPublic)
        {
            ulong id = ++_nextId;
            Lobbies[id] = new LobbyData { Owner = owner, MaxMembers = maxMembers, Public = isPublic };
            Join(id, owner);
            return id;
        }

        public static void Join(ulong lobbyId, ulong user)
        {
            if (!Lobbies.TryGetValue(lobbyId, out LobbyData lobby)) return;
            Leave(user);
            lobby.Members.Add(user);
            if (Users.TryGetValue(user, out User u)) u.LobbyId = lobbyId;
        }

        /// <summary>Takes the user out of the lobby they are in, with their member data; an empty lobby closes.</summary>
        public static void Leave(ulong user)
        {
            foreach (KeyValuePair<ulong, LobbyData> l in Lobbies.Where(l => l.Value.Members.Contains(user)).ToList())
            {
                l.Value.Members.Remove(user);
                foreach (string key in l.Value.MemberData.Keys.Where(k => k.StartsWith(user + "/")).ToList()) l.Value.MemberData.Remove(key);
                if (l.Value.Members.Count == 0) Lobbies.Remove(l.Key);
            }
            if (Users.TryGetValue(user, out User u)) u.LobbyId = 0;
        }

        internal static Task<Lobby[]> Search(LobbyQuery query)
        {
            var result = new TaskCompletionSource<Lobby[]>();
            Pending.Add((query, result));
            return result.Task;
        }

        /// <summary>Answers the pending lobby searches, as Steam's callbacks do once a frame.</summary>
        public static void RunCallbacks()
        {
            foreach (var (query, result) in Pending.ToList())
            {
                Pending.Remove((query, result));
                if (!Online) { result.SetException(new InvalidOperationException("Steam connection lost")); continue; }
                Lobby[] found = Lobbies.Where(l => l.Value.Public)
                    .Take(query.MaxResults).Select(l => new Lobby(l.Key)).ToArray();
                result.SetResult(found.Length > 0 ? found : null);
            }
        }
    }

    public static class SteamClient
    {
        public static bool IsValid => LocalSteam.Online;
        public static SteamId SteamId => LocalSteam.Me;
    }

    public struct Friend
    {
        public struct FriendGameInfo
        {
            public Lobby? Lobby;
        }

        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        private LocalSteam.User User => LocalSteam.Users.TryGetValue(Id.Value, out LocalSteam.User u) ? u : null;
        public string Name => User?.Name ?? "";
        public bool IsPlayingThisGame => User?.PlayingThisGame ?? false;

        public FriendGameInfo? GameInfo =>
            IsPlayingThisGame ? new FriendGameInfo { Lobby = User.LobbyId != 0 ? new Lobby(User.LobbyId) : (Lobby?)null } : (FriendGameInfo?)null;
    }

    public static class SteamFriends
    {
        public static IEnumerable<Friend> GetFriends() =>
            LocalSteam.Users.Where(u => u.Value.Friend).Select(u => new Friend(u.Key)).ToList();
    }

    public static class SteamMatchmaking
    {
        public static LobbyQuery LobbyList => new LobbyQuery { MaxResults = int.MaxValue };
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id;
        public Lobby(SteamId id) { Id = id; }
        private LocalSteam.LobbyData Data => LocalSteam.Lobbies.TryGetValue(Id.Value, out LocalSteam.LobbyData d) ? d : null;
        public int MemberCount => Data?.Members.Count ?? 0;
        public int MaxMembers => Data?.MaxMembers ?? 0;
        public Friend Owner => new Friend(Data?.Owner ?? 0UL);
        public IEnumerable<Friend> Members => (Data?.Members ?? new List<ulong>()).Select(m => new Friend(m)).ToList();

        public string GetMemberData(Friend member, string key) =>
            Data != null && Data.MemberData.TryGetValue(member.Id.Value + "/" + key, out string v) ? v : "";

        /// <summary>Sets this client's own member data, which every member can read.</summary>
        public void SetMemberData(string key, string value)
        {
            if (Data == null || !Data.Members.Contains(LocalSteam.Me)) throw new InvalidOperationException("not in this lobby");
            Data.MemberData[LocalSteam.Me + "/" + key] = value;
        }
    }

    /// <summary>A search for public lobbies. The in-memory Steam has no regions, so every lobby is in range.</summary>
    public struct LobbyQuery
    {
        internal int MaxResults;
        public LobbyQuery FilterDistanceWorldwide() => this;
        public LobbyQuery WithMaxResults(int max) { MaxResults = max; return this; }
        public Task<Lobby[]> RequestAsync() => LocalSteam.Search(this);
    }
}
