/*
 * Adds a draggable IMGUI window to the main menu with a Friends tab, listing Steam friends in the
 * same game, and a Public tab, listing lobbies from a worldwide Steam search. Toggle opens the
 * window and refreshes the active tab. Draw runs on each GUI event and closes the window as soon
 * as the main menu is hidden. The public search is asynchronous: RefreshPublicLobbies stores a
 * pending task, and PollPublicSearchTask picks up its result during a later Layout event. Both
 * tabs draw rows through DrawLobbyCard, and a card's JOIN button hands the lobby to JoinLobby.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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

        private sealed class FriendEntry
        {
            public string Name;
            public bool HasLobby;
            public Lobby Lobby;
        }

        /// <summary>
        /// Computed once per run, so GUI.Window gets the same id on every frame and keeps treating
        /// this as the same window.
        /// </summary>
        private static readonly int WindowId = "MuckLobbyBrowserWindow".GetHashCode();
        private static MenuUI _cachedMenuUi;
        private static bool _isOpen;
        private static bool _positionInitialized;
        private static Tab _activeTab = Tab.Friends;
        private static Rect _windowRect = new Rect(260f, 120f, WindowWidth, WindowHeight);
        private static Vector2 _scrollPos;
        private static string _statusText = "";
        /// <summary>
        /// Rebuilt from scratch on every friends refresh, so a failed refresh leaves the list empty
        /// rather than stale.
        /// </summary>
        private static readonly List<FriendEntry> FriendEntries = new List<FriendEntry>();
        private static readonly List<Lobby> PublicLobbies = new List<Lobby>();
        /// <summary>
        /// Non-null only while a public search is pending; DrawPublicList shows a searching message
        /// instead of rows while it is set.
        /// </summary>
        private static Task<Lobby[]> _publicSearchTask;
        /// <summary>
        /// Set again whenever the main menu is hidden, so the first frame the window draws after
        /// returning to the menu refreshes the active tab.
        /// </summary>
        private static bool _needsInitialRefresh = true;

        private const float WindowWidth = 620f;
        private const float WindowHeight = 580f;

        /// <summary>
        /// Unity's overloaded null check treats a destroyed MenuUI as null, so a menu rebuilt after
        /// a scene change is found again by a fresh search.
        /// </summary>
        internal static MenuUI GetMenuUI()
        {
            if (_cachedMenuUi == null)
                _cachedMenuUi = UnityEngine.Object.FindObjectOfType<MenuUI>();
            return _cachedMenuUi;
        }

        public static bool IsOnMainMenu()
        {
            MenuUI menu = GetMenuUI();
            return menu != null && menu.mainUi != null && menu.mainUi.activeInHierarchy;
        }

        /// <summary>
        /// On the first open the window is centered and clamped to at least 20 px from the
        /// top-left: on a 1920x1080 screen it lands at (650, 250), and on a 600 px wide screen
        /// (600-620)*0.5 = -10 becomes 20.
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
        /// Uses Event.current and GUI.Window, so it must be called from an OnGUI pass.
        /// </summary>
        public static void Draw()
        {
            if (!IsOnMainMenu())
            {
                _isOpen = false;
                _needsInitialRefresh = true;
                return;
            }

            // Results are only applied on Layout events, so the public list stays the same between
            // the Layout and Repaint passes of a frame. This runs before the open check, so a
            // search that finishes while the window is closed is still collected.
            if (Event.current.type == EventType.Layout)
                PollPublicSearchTask();

            if (!_isOpen) return;

            OakTheme.EnsureInitialized();
            if (_needsInitialRefresh)
            {
                _needsInitialRefresh = false;
                RefreshCurrentTab();
            }

            // The rect passed here reaches 8 px past each side of the window, 4 px above it and 14
            // px below it. It is drawn before GUI.Window so the window paints over it.
            MuckModsShared.Ob.Panel9(new Rect(_windowRect.x - 8, _windowRect.y - 4, _windowRect.width + 16, _windowRect.height + 18), OakTheme.ShadowTex, 20, 1f);

            // GUI.Window returns the rect after any drag, and storing it back is what keeps the
            // window where the player moved it.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow, string.Empty, OakTheme.WindowStyle);
        }

        /// <summary>
        /// Lays out a header, tab buttons, two option toggles, the scrolling list and a status and
        /// close row, with 22 px side padding.
        /// </summary>
        private static void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            if (MuckModsShared.Ob.Header("LobbyBrowser · " + Plugin.ToggleKey.Value, "Lobbies"))
            {
                _isOpen = false;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Space(22);
            GUILayout.BeginVertical();
            GUILayout.Space(16);

            GUILayout.BeginHorizontal();
            // Clicking a tab refreshes it even if it is already the active one.
            if (GUILayout.Button("FRIENDS", _activeTab == Tab.Friends ? OakTheme.TabSelectedStyle : OakTheme.TabNormalStyle, GUILayout.Width(130), GUILayout.Height(40)))
            {
                _activeTab = Tab.Friends;
                RefreshFriends();
            }

            GUILayout.Space(6);

            if (GUILayout.Button("PUBLIC LOBBIES", _activeTab == Tab.Public ? OakTheme.TabSelectedStyle : OakTheme.TabNormalStyle, GUILayout.Width(170), GUILayout.Height(40)))
            {
                _activeTab = Tab.Public;
                RefreshPublicLobbies();
            }

            GUILayout.FlexibleSpace();

            if (GUILayout.Button("REFRESH", OakTheme.ControlBtnStyle, GUILayout.Width(110), GUILayout.Height(40)))
                RefreshCurrentTab();

            GUILayout.EndHorizontal();

            GUILayout.Space(12);

            GUILayout.BeginVertical(OakTheme.SectionBoxStyle);
            // The config is written only when the toggle value actually changes, not on every
            // frame the control is drawn.
            bool newAutoRejoin = OakTheme.DrawPillToggle(Plugin.AutoRejoinHostAfterGame.Value,
                "Auto-rejoin host's lobby after death / game over");
            if (newAutoRejoin != Plugin.AutoRejoinHostAfterGame.Value)
            {
                Plugin.AutoRejoinHostAfterGame.Value = newAutoRejoin;
                Plugin.Instance?.Config.Save();
            }

            GUILayout.Space(6);

            bool newAutoRehost = OakTheme.DrawPillToggle(Plugin.AutoRehostAfterGame.Value,
                "Auto-rehost new lobby after death / game over (Host)");
            if (newAutoRehost != Plugin.AutoRehostAfterGame.Value)
            {
                Plugin.AutoRehostAfterGame.Value = newAutoRehost;
                Plugin.Instance?.Config.Save();
            }
            GUILayout.EndVertical();

            GUILayout.Space(8);

            // Both tabs share one scroll position, so switching tabs keeps the current offset.
            _scrollPos = GUILayout.BeginScrollView(_scrollPos, OakTheme.SectionBoxStyle, GUILayout.ExpandHeight(true));

            if (_activeTab == Tab.Friends)
                DrawFriendsList();
            else
                DrawPublicList();

            GUILayout.EndScrollView();

            GUILayout.Space(12);

            GUILayout.BeginHorizontal();

            GUILayout.Label(_statusText ?? "", OakTheme.MutedLabelStyle, GUILayout.ExpandWidth(true), GUILayout.Height(40));

            if (GUILayout.Button("CLOSE", OakTheme.ControlBtnStyle, GUILayout.Width(100), GUILayout.Height(40)))
                _isOpen = false;

            GUILayout.EndHorizontal();
            GUILayout.Space(18);

            GUILayout.EndVertical();
            GUILayout.Space(22);
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            // Called last so the buttons drawn above take mouse events first. The 10000 px width
            // simply covers the full window width, making the top 72 px the drag handle.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 72f));
        }

        private static void DrawFriendsList()
        {
            if (FriendEntries.Count == 0)
            {
                GUILayout.Space(12);
                GUILayout.Label("No Steam friends are currently playing Muck.", OakTheme.MutedLabelStyle);
                return;
            }

            for (int i = 0; i < FriendEntries.Count; i++)
            {
                FriendEntry entry = FriendEntries[i];
                // A MaxMembers of 0 drops the count: a lobby with 2 of 4 members reads "In Lobby •
                // 2/4 Players", while one with MaxMembers 0 reads just "In Lobby".
                string subtitle = entry.HasLobby
                    ? (entry.Lobby.MaxMembers > 0
                        ? $"In Lobby • {entry.Lobby.MemberCount}/{entry.Lobby.MaxMembers} Players"
                        : "In Lobby")
                    : "In Menu";

                // entry is declared inside the loop, so each closure joins its own friend's lobby.
                // Friends without a lobby get a card with no JOIN button, so the default Lobby is
                // never joined from here.
                DrawLobbyCard(entry.Name, subtitle, entry.HasLobby, () => JoinLobby(entry.Lobby, entry.Name));

                if (i < FriendEntries.Count - 1)
                    GUILayout.Space(6);
            }
        }

        private static void DrawPublicList()
        {
            // While a search is pending, the list just cleared by RefreshPublicLobbies is not
            // shown; the searching message stands in for it.
            if (_publicSearchTask != null)
            {
                GUILayout.Space(12);
                GUILayout.Label("Searching Steam lobbies...", OakTheme.MutedLabelStyle);
                return;
            }

            if (PublicLobbies.Count == 0)
            {
                GUILayout.Space(12);
                GUILayout.Label("No public lobbies found. Click Refresh to search again.", OakTheme.MutedLabelStyle);
                return;
            }

            for (int i = 0; i < PublicLobbies.Count; i++)
            {
                Lobby lobby = PublicLobbies[i];
                // Falls back to the lobby id when the owner id is 0 or the owner name is empty.
                string ownerName = (lobby.Owner.Id.Value != 0 && !string.IsNullOrEmpty(lobby.Owner.Name))
                    ? lobby.Owner.Name
                    : $"Lobby {lobby.Id.Value}";
                string subtitle = $"Public Lobby • {lobby.MemberCount}/{lobby.MaxMembers} Players";

                DrawLobbyCard(ownerName, subtitle, true, () => JoinLobby(lobby, ownerName));

                if (i < PublicLobbies.Count - 1)
                    GUILayout.Space(6);
            }
        }

        /// <summary>
        /// Draws a 36 px avatar square with the name's first letter upper-cased, or "?" when the
        /// name is empty. A 10 px dot sits in its bottom-right corner, spanning 25 to 35 px, and
        /// its texture depends on joinable. The name and subtitle follow, with a JOIN button only
        /// when joinable.
        /// </summary>
        private static void DrawLobbyCard(string displayName, string subtitle, bool joinable, Action onJoin)
        {
            GUILayout.BeginHorizontal(OakTheme.RowCardStyle);

            Rect avatarRect = GUILayoutUtility.GetRect(36, 36, GUILayout.Width(36), GUILayout.Height(36));
            GUI.DrawTexture(new Rect(avatarRect.x + 1, avatarRect.y + 1, 34, 34), OakTheme.AvatarBgTex);
            string initial = string.IsNullOrEmpty(displayName) ? "?" : displayName.Substring(0, 1).ToUpperInvariant();
            GUI.Label(new Rect(avatarRect.x + 1, avatarRect.y + 1, 34, 34), initial, OakTheme.AvatarInitialStyle);
            GUI.DrawTexture(new Rect(avatarRect.x + 25, avatarRect.y + 25, 10, 10),
                joinable ? OakTheme.OnlineDotTex : OakTheme.OfflineDotTex);

            GUILayout.Space(10);

            GUILayout.BeginVertical(GUILayout.Height(36));
            GUILayout.Label(displayName, OakTheme.NameLabelStyle, GUILayout.Height(19));
            GUILayout.Label(subtitle, OakTheme.SubStatusStyle, GUILayout.Height(15));
            GUILayout.EndVertical();

            GUILayout.FlexibleSpace();

            if (joinable)
            {
                GUILayout.BeginVertical(GUILayout.Height(36));
                if (GUILayout.Button("JOIN", OakTheme.JoinBtnStyle, GUILayout.Width(92), GUILayout.Height(36)))
                {
                    if (onJoin != null)
                        onJoin();
                }
                GUILayout.EndVertical();
            }

            GUILayout.EndHorizontal();
        }

        private static void RefreshCurrentTab()
        {
            if (_activeTab == Tab.Friends)
                RefreshFriends();
            else
                RefreshPublicLobbies();
        }

        /// <summary>
        /// Keeps only friends playing this game, and counts those whose game info carries a lobby.
        /// Lobby holders sort first, because comparing b to a reverses the bool order, then names
        /// sort case-insensitively. For example "Zed" (lobby), "amy" (none) and "Bob" (lobby)
        /// become Bob, Zed, amy.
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
                IEnumerable<Friend> friends = SteamFriends.GetFriends();

                foreach (Friend f in friends)
                {
                    if (!f.IsPlayingThisGame)
                        continue;

                    bool hasLobby = f.GameInfo.HasValue && f.GameInfo.Value.Lobby.HasValue;
                    if (hasLobby)
                        joinableCount++;

                    FriendEntries.Add(new FriendEntry
                    {
                        Name = string.IsNullOrEmpty(f.Name) ? $"Friend {f.Id.Value}" : f.Name,
                        HasLobby = hasLobby,
                        Lobby = hasLobby ? f.GameInfo.Value.Lobby.Value : default
                    });
                }

                FriendEntries.Sort((a, b) =>
                {
                    int cmp = b.HasLobby.CompareTo(a.HasLobby);
                    return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });

                _statusText = $"{FriendEntries.Count} friend(s) in Muck ({joinableCount} joinable).";
            }
            catch (Exception ex)
            {
                _statusText = "Failed to load friends: " + ex.Message;
                Plugin.LogSource?.LogWarning(ex);
            }
        }

        /// <summary>
        /// Starts a worldwide query capped at 50 results and returns immediately;
        /// PollPublicSearchTask fills the list later. A new request replaces any pending task, and
        /// that task's result is then never read.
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
                LobbyQuery query = SteamMatchmaking.LobbyList
                    .FilterDistanceWorldwide()
                    .WithMaxResults(50);
                _publicSearchTask = query.RequestAsync();
                _statusText = "Fetching public lobbies...";
            }
            catch (Exception ex)
            {
                _publicSearchTask = null;
                _statusText = "Failed to query lobbies: " + ex.Message;
                Plugin.LogSource?.LogWarning(ex);
            }
        }

        /// <summary>
        /// The task field is cleared before the result is read, so each completed search is applied
        /// exactly once. Lobbies reporting zero members are dropped, and a faulted task only sets a
        /// status message.
        /// </summary>
        private static void PollPublicSearchTask()
        {
            if (_publicSearchTask == null || !_publicSearchTask.IsCompleted)
                return;

            Task<Lobby[]> completed = _publicSearchTask;
            _publicSearchTask = null;

            PublicLobbies.Clear();

            if (completed.IsFaulted)
            {
                _statusText = "Lobby search failed.";
                return;
            }

            if (completed.Result != null)
                foreach (Lobby lobby in completed.Result)
                    if (lobby.MemberCount > 0)
                        PublicLobbies.Add(lobby);

            _statusText = $"Found {PublicLobbies.Count} public lobby(s).";
        }

        /// <summary>
        /// Closes the window and sets the status before handing the lobby to
        /// SteamManager.JoinLobby. If SteamManager is absent, the window stays open and only the
        /// status changes.
        /// </summary>
        internal static void JoinLobby(Lobby lobby, string label)
        {
            if (SteamManager.Instance == null)
            {
                _statusText = "SteamManager is not ready.";
                return;
            }
            _statusText = "Joining " + label + "...";
            _isOpen = false;
            SteamManager.Instance.JoinLobby(lobby);
        }

        /// <summary>
        /// Checks run in order and short-circuit, so ConnectedToSteam is only called on an existing
        /// SteamManager instance.
        /// </summary>
        internal static bool IsSteamReady()
        {
            return SteamClient.IsValid && SteamManager.Instance != null && SteamManager.Instance.ConnectedToSteam();
        }
    }
}
