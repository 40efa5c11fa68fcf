/*
 * Holds the state of a draggable IMGUI window that lists joinable lobbies on two tabs, friends
 * currently in the game and a public lobby search, and joins the one the user picks. Draw must be
 * called every IMGUI pass. It closes the window whenever the main menu is hidden and collects
 * finished public searches even while the window is closed. Friends are read synchronously from
 * the friends list, while public lobbies come from an async Steam matchmaking request that Draw
 * polls, so the list never blocks a frame. The class also provides the main-menu and
 * Steam-readiness checks that AutoRejoinManager relies on.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace LobbyBrowser
{
    internal static class LobbyBrowserUI
    {
        private enum Tab
        {
            Friends,
            Public
        }

        /// <summary>
        /// Found once with FindObjectOfType and searched for again only after Unity reports the
        /// cached object as destroyed.
        /// </summary>
        private static MenuUI _cachedMenuUi;

        private const float WindowWidth = 540f;
        private const float WindowHeight = 470f;
        /// <summary>
        /// A fixed id from a string hash, so GUI.Window keeps the same window id across calls
        /// within the process.
        /// </summary>
        private static readonly int WindowId = "MuckLobbyBrowserWindow".GetHashCode();

        private static bool _isOpen;
        private static Tab _activeTab = Tab.Friends;
        private static bool _positionInitialized;
        /// <summary>
        /// Placeholder position. The first Toggle that opens the window centres it on screen, and
        /// every later open keeps the position the user dragged it to.
        /// </summary>
        private static Rect _windowRect = new Rect(260f, 120f, WindowWidth, WindowHeight);
        private static Vector2 _scrollPos;
        private static string _statusText = "";

        private static readonly List<FriendEntry> FriendEntries = new List<FriendEntry>();
        private static readonly List<Lobby> PublicLobbies = new List<Lobby>();
        /// <summary>
        /// Non-null while a public search is in flight. DrawPublicList shows the searching message
        /// in that state.
        /// </summary>
        private static System.Threading.Tasks.Task<Lobby[]> _publicSearchTask;
        private static bool _needsInitialRefresh = true;

        internal static MenuUI GetMenuUI()
        {
            if (_cachedMenuUi == null)
            {
                _cachedMenuUi = UnityEngine.Object.FindObjectOfType<MenuUI>();
            }

            return _cachedMenuUi;
        }

        public static bool IsOnMainMenu()
        {
            MenuUI menuUi = GetMenuUI();
            return menuUi != null && menuUi.mainUi != null && menuUi.mainUi.activeInHierarchy;
        }

        /// <summary>
        /// Opening the window centres it the first time, with a 20-pixel minimum margin, and
        /// refreshes the active tab on every open.
        /// </summary>
        public static void Toggle()
        {
            _isOpen = !_isOpen;
            if (_isOpen)
            {
                if (!_positionInitialized)
                {
                    _positionInitialized = true;
                    _windowRect = new Rect(
                        Mathf.Max(20f, (Screen.width - WindowWidth) * 0.5f),
                        Mathf.Max(20f, (Screen.height - WindowHeight) * 0.5f),
                        WindowWidth,
                        WindowHeight);
                }

                RefreshCurrentTab();
            }
        }

        /// <summary>
        /// Leaving the main menu closes the window and marks a refresh as due, so the lists are
        /// rebuilt the next time the window is drawn open.
        /// </summary>
        public static void Draw()
        {
            if (!IsOnMainMenu())
            {
                _isOpen = false;
                _needsInitialRefresh = true;
                return;
            }

            // Runs before the open check, so a search started before closing still fills the list
            // and the status text.
            PollPublicSearchTask();

            if (!_isOpen)
            {
                return;
            }

            OakTheme.EnsureInitialized();

            if (_needsInitialRefresh)
            {
                _needsInitialRefresh = false;
                RefreshCurrentTab();
            }

            GUI.DrawTexture(
                new Rect(_windowRect.x - 6f, _windowRect.y - 4f, _windowRect.width + 12f, _windowRect.height + 14f),
                OakTheme.ShadowTex);

            // GUI.Window returns the dragged rectangle, and storing it is what makes the drag
            // persist between frames.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow, string.Empty, OakTheme.WindowStyle);
        }

        private static void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            GUILayout.Label("FRIEND LOBBY", OakTheme.TitleStyle);
            GUILayout.Space(8f);
            GUILayout.Label(Plugin.ToggleKey.Value.ToString(), OakTheme.BadgeStyle, GUILayout.Width(34f), GUILayout.Height(22f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("✕", OakTheme.CloseBtnStyle, GUILayout.Width(28f), GUILayout.Height(26f)))
            {
                _isOpen = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUI.DrawTexture(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), OakTheme.GoldDividerTex);
            GUILayout.Space(10f);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(
                    "Friends",
                    _activeTab == Tab.Friends ? OakTheme.TabSelectedStyle : OakTheme.TabNormalStyle,
                    GUILayout.Width(120f),
                    GUILayout.Height(30f)))
            {
                _activeTab = Tab.Friends;
                RefreshFriends();
            }

            GUILayout.Space(6f);
            if (GUILayout.Button(
                    "Public Lobbies",
                    _activeTab == Tab.Public ? OakTheme.TabSelectedStyle : OakTheme.TabNormalStyle,
                    GUILayout.Width(135f),
                    GUILayout.Height(30f)))
            {
                _activeTab = Tab.Public;
                RefreshPublicLobbies();
            }

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Refresh", OakTheme.ControlBtnStyle, GUILayout.Width(90f), GUILayout.Height(30f)))
            {
                RefreshCurrentTab();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);

            GUILayout.BeginVertical(OakTheme.SectionBoxStyle);
            // Toggle changes are written to the config value and saved at once. AutoRejoinManager
            // reads these values when the player returns from a match.
            bool autoJoin = OakTheme.DrawPillToggle(Plugin.AutoRejoinHostAfterGame.Value, "Auto-rejoin host's lobby after death / game over");
            if (autoJoin != Plugin.AutoRejoinHostAfterGame.Value)
            {
                Plugin.AutoRejoinHostAfterGame.Value = autoJoin;
                Plugin.Instance?.Config.Save();
            }

            GUILayout.Space(6f);
            bool autoHost = OakTheme.DrawPillToggle(Plugin.AutoRehostAfterGame.Value, "Auto-rehost new lobby after death / game over (Host)");
            if (autoHost != Plugin.AutoRehostAfterGame.Value)
            {
                Plugin.AutoRehostAfterGame.Value = autoHost;
                Plugin.Instance?.Config.Save();
            }
            GUILayout.EndVertical();

            GUILayout.Space(8f);

            _scrollPos = GUILayout.BeginScrollView(_scrollPos, OakTheme.SectionBoxStyle, GUILayout.ExpandHeight(true));
            if (_activeTab == Tab.Friends)
            {
                DrawFriendsList();
            }
            else
            {
                DrawPublicList();
            }
            GUILayout.EndScrollView();

            GUILayout.Space(8f);

            GUILayout.BeginHorizontal();
            GUILayout.Label(_statusText, OakTheme.MutedLabelStyle, GUILayout.ExpandWidth(true), GUILayout.Height(30f));
            if (GUILayout.Button("Close", OakTheme.ControlBtnStyle, GUILayout.Width(90f), GUILayout.Height(30f)))
            {
                _isOpen = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            // The drag area is the top 36 pixels, minus the right 46 pixels, so pressing the close
            // button does not start a drag.
            GUI.DragWindow(new Rect(0f, 0f, WindowWidth - 46f, 36f));
        }

        private static void DrawFriendsList()
        {
            if (FriendEntries.Count == 0)
            {
                GUILayout.Space(12f);
                GUILayout.Label("No Steam friends are currently playing Muck.", OakTheme.MutedLabelStyle);
                return;
            }

            for (int i = 0; i < FriendEntries.Count; i++)
            {
                FriendEntry entry = FriendEntries[i];
                // Friends without a lobby are still listed, but they show "In Menu" and have no
                // join button. A lobby with no max-member value shows just "In Lobby".
                string subtitle = entry.HasLobby
                    ? (entry.Lobby.MaxMembers > 0
                        ? $"In Lobby • {entry.Lobby.MemberCount}/{entry.Lobby.MaxMembers} Players"
                        : "In Lobby")
                    : "In Menu";

                // entry is declared inside the loop body, so each card's closure joins its own
                // friend's lobby.
                DrawLobbyCard(entry.Name, subtitle, entry.HasLobby, () => JoinLobby(entry.Lobby, entry.Name));
                if (i < FriendEntries.Count - 1)
                {
                    GUILayout.Space(5f);
                }
            }
        }

        private static void DrawPublicList()
        {
            if (_publicSearchTask != null)
            {
                GUILayout.Space(12f);
                GUILayout.Label("Searching Steam lobbies...", OakTheme.MutedLabelStyle);
                return;
            }

            if (PublicLobbies.Count == 0)
            {
                GUILayout.Space(12f);
                GUILayout.Label("No public lobbies found. Click Refresh to search again.", OakTheme.MutedLabelStyle);
                return;
            }

            for (int i = 0; i < PublicLobbies.Count; i++)
            {
                Lobby lobby = PublicLobbies[i];
                // Falls back to the lobby id when the owner is unknown or unnamed, for example
                // "Lobby 1234".
                string ownerName = lobby.Owner.Id.Value != 0 && !string.IsNullOrEmpty(lobby.Owner.Name)
                    ? lobby.Owner.Name
                    : $"Lobby {lobby.Id.Value}";
                string subtitle = $"Public Lobby • {lobby.MemberCount}/{lobby.MaxMembers} Players";

                DrawLobbyCard(ownerName, subtitle, true, () => JoinLobby(lobby, ownerName));
                if (i < PublicLobbies.Count - 1)
                {
                    GUILayout.Space(5f);
                }
            }
        }

        /// <summary>
        /// Lays out one row: a 36-pixel avatar square showing the upper-cased first letter ("?" for
        /// an empty name), a status dot in its lower-right corner, the name and subtitle lines, and
        /// a JOIN button only when joinable is true.
        /// </summary>
        private static void DrawLobbyCard(string displayName, string subtitle, bool joinable, Action onJoin)
        {
            GUILayout.BeginHorizontal(OakTheme.RowCardStyle);

            // Avatar placeholder
            Rect avatarRect = GUILayoutUtility.GetRect(36f, 36f, GUILayout.Width(36f), GUILayout.Height(36f));
            GUI.DrawTexture(new Rect(avatarRect.x + 1f, avatarRect.y + 1f, 34f, 34f), OakTheme.AvatarBgTex);
            string initial = !string.IsNullOrEmpty(displayName) ? displayName.Substring(0, 1).ToUpperInvariant() : "?";
            GUI.Label(new Rect(avatarRect.x + 1f, avatarRect.y + 1f, 34f, 34f), initial, OakTheme.AvatarInitialStyle);

            // Status dot
            GUI.DrawTexture(
                new Rect(avatarRect.x + 25f, avatarRect.y + 25f, 10f, 10f),
                joinable ? OakTheme.OnlineDotTex : OakTheme.OfflineDotTex);

            GUILayout.Space(10f);

            GUILayout.BeginVertical(GUILayout.Height(36f));
            GUILayout.Label(displayName, OakTheme.NameLabelStyle, GUILayout.Height(19f));
            GUILayout.Label(subtitle, OakTheme.SubStatusStyle, GUILayout.Height(15f));
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();

            if (joinable)
            {
                GUILayout.BeginVertical(GUILayout.Height(36f));
                GUILayout.Space(4f);
                if (GUILayout.Button("JOIN", OakTheme.JoinBtnStyle, GUILayout.Width(78f), GUILayout.Height(28f)))
                {
                    onJoin?.Invoke();
                }

                GUILayout.EndVertical();
            }

            GUILayout.EndHorizontal();
        }

        private static void RefreshCurrentTab()
        {
            if (_activeTab == Tab.Friends)
            {
                RefreshFriends();
            }
            else
            {
                RefreshPublicLobbies();
            }
        }

        /// <summary>
        /// Rebuilds the friend list synchronously. The list is cleared first, so a Steam failure
        /// leaves it empty while the status text explains why.
        /// </summary>
        private static void RefreshFriends()
        {
            FriendEntries.Clear();

            if (!IsSteamReady())
            {
                _statusText = "Steam is not connected.";
                return;
            }

            try
            {
                int joinableCount = 0;
                foreach (Steamworks.Friend friend in Steamworks.SteamFriends.GetFriends())
                {
                    if (!friend.IsPlayingThisGame)
                    {
                        continue;
                    }

                    bool hasLobby = friend.GameInfo.HasValue && friend.GameInfo.Value.Lobby.HasValue;
                    if (hasLobby)
                    {
                        joinableCount++;
                    }

                    FriendEntries.Add(new FriendEntry
                    {
                        Name = string.IsNullOrEmpty(friend.Name) ? $"Friend {friend.Id.Value}" : friend.Name,
                        HasLobby = hasLobby,
                        Lobby = hasLobby ? friend.GameInfo.Value.Lobby.Value : default(Lobby)
                    });
                }

                // Friends with a lobby sort first, because b is compared to a and true is greater
                // than false. Ties sort by name, ignoring case. For example, bob (lobby), Alice
                // (none), carl (lobby) becomes bob, carl, Alice.
                FriendEntries.Sort((a, b) =>
                {
                    int joinableSort = b.HasLobby.CompareTo(a.HasLobby);
                    return joinableSort != 0
                        ? joinableSort
                        : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });

                _statusText = $"{FriendEntries.Count} friend(s) in Muck ({joinableCount} joinable).";
            }
            catch (Exception e)
            {
                _statusText = $"Failed to load friends: {e.Message}";
                Plugin.LogSource?.LogWarning(e);
            }
        }

        /// <summary>
        /// Starts an async search for up to 50 lobbies worldwide. A new request replaces the stored
        /// task, so the result of any older request still in flight is never read.
        /// </summary>
        private static void RefreshPublicLobbies()
        {
            PublicLobbies.Clear();

            if (!IsSteamReady())
            {
                _statusText = "Steam is not connected.";
                return;
            }

            try
            {
                _publicSearchTask = SteamMatchmaking.LobbyList
                    .FilterDistanceWorldwide()
                    .WithMaxResults(50)
                    .RequestAsync();
                _statusText = "Fetching public lobbies...";
            }
            catch (Exception e)
            {
                _publicSearchTask = null;
                _statusText = $"Failed to query lobbies: {e.Message}";
                Plugin.LogSource?.LogWarning(e);
            }
        }

        /// <summary>
        /// Collects a finished search exactly once by clearing the field before reading the result.
        /// A faulted task leaves the list empty. Lobbies reporting zero members are skipped, so 50
        /// results that include 3 empty lobbies show as 47.
        /// </summary>
        private static void PollPublicSearchTask()
        {
            if (_publicSearchTask == null || !_publicSearchTask.IsCompleted)
            {
                return;
            }

            System.Threading.Tasks.Task<Lobby[]> task = _publicSearchTask;
            _publicSearchTask = null;

            PublicLobbies.Clear();
            if (task.IsFaulted)
            {
                _statusText = "Lobby search failed.";
                return;
            }

            Lobby[] result = task.Result;
            if (result != null)
            {
                for (int i = 0; i < result.Length; i++)
                {
                    if (result[i].MemberCount > 0)
                    {
                        PublicLobbies.Add(result[i]);
                    }
                }
            }

            _statusText = $"Found {PublicLobbies.Count} public lobby(s).";
        }

        /// <summary>
        /// Closes the window before asking SteamManager to join. Only the status text reports the
        /// attempt.
        /// </summary>
        internal static void JoinLobby(Lobby lobby, string label)
        {
            if (SteamManager.Instance == null)
            {
                _statusText = "SteamManager is not ready.";
                return;
            }

            _statusText = $"Joining {label}...";
            _isOpen = false;
            SteamManager.Instance.JoinLobby(lobby);
        }

        internal static bool IsSteamReady()
        {
            // The short-circuit order ensures SteamManager.Instance is non-null before
            // ConnectedToSteam is called on it.
            return SteamClient.IsValid && SteamManager.Instance != null && SteamManager.Instance.ConnectedToSteam();
        }

        private sealed class FriendEntry
        {
            public string Name;
            public bool HasLobby;
            /// <summary>
            /// Holds default(Lobby) when HasLobby is false, and the join button is never drawn for
            /// those entries.
            /// </summary>
            public Lobby Lobby;
        }
    }
}
