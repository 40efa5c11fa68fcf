/*
 * Detects when the player goes from an active match back to the main menu and then either hosts a
 * new lobby or searches for the previous host's new lobby. Update runs every frame. While a match
 * is running it records the current lobby, the player's role and the host. When the main menu
 * appears after a match, it arms either a short rehost delay or a friends-list search that times
 * out. DrawBanner reads the same static state to show the countdown and a Cancel button, and
 * Cancel stops the search on the next Update.
 */
using System;
using Steamworks.Data;
using UnityEngine;

namespace LobbyBrowser
{
    internal static class AutoRejoinManager
    {
        /// <summary>
        /// Lobby and host recorded during the last match; they remain set after the match so the
        /// client search can compare against them.
        /// </summary>
        private static ulong _lastLobbyId;
        private static ulong _lastHostSteamId;
        private static string _lastHostName = "Host";
        private static bool _wasInGame;
        private static bool _pendingHostRehost;
        private static float _hostRehostTimer;
        private static bool _searchingForHost;
        private static float _searchElapsed;
        private static float _pollTimer;
        /// <summary>
        /// Role recorded during the match; it is reset to None on every return to the menu, so each
        /// match has to record it again.
        /// </summary>
        private static SessionRole _lastRole = SessionRole.None;

        private const float HostRehostDelaySeconds = 1.2f;
        private const float ClientPollIntervalSeconds = 1.2f;
        private const float ClientSearchTimeoutSeconds = 60f;
        private const float SameLobbyFallbackSeconds = 5f;

        private enum SessionRole
        {
            None,
            Host,
            Client
        }

        /// <summary>
        /// Must be called once per frame. Any frame spent in a match clears both pending actions,
        /// and leaving the main menu for any other screen cancels them as well.
        /// </summary>
        public static void Update()
        {
            bool inGame = GameManager.instance != null;

            if (inGame)
            {
                _wasInGame = true;
                _pendingHostRehost = false;
                _searchingForHost = false;
                CaptureInGameLobbyInfo();
                return;
            }

            // Player died / quit to menu / game over
            if (_wasInGame && LobbyBrowserUI.IsOnMainMenu())
            {
                _wasInGame = false;
                OnReturnedToMainMenu();
            }

            if (!LobbyBrowserUI.IsOnMainMenu())
            {
                _pendingHostRehost = false;
                _searchingForHost = false;
                return;
            }

            // A rehost armed on this same frame still waits the full delay, because the timer only
            // reaches zero after about 1.2 seconds of unscaled frames.
            if (_pendingHostRehost)
            {
                _hostRehostTimer -= Time.unscaledDeltaTime;
                if (_hostRehostTimer <= 0f)
                {
                    _pendingHostRehost = false;
                    TryRehostLobby();
                }
            }

            if (_searchingForHost)
            {
                UpdateClientAutoRejoin();
            }
        }

        /// <summary>
        /// Intended for the IMGUI pass. It draws only while a client search is active, and it hides
        /// without cancelling the search when the main menu is not showing.
        /// </summary>
        public static void DrawBanner()
        {
            if (!_searchingForHost || !LobbyBrowserUI.IsOnMainMenu())
            {
                return;
            }

            OakTheme.EnsureInitialized();

            float width = 460f;
            float height = 46f;
            float x = (Screen.width - width) * 0.5f;
            float y = 20f;

            GUI.Box(new Rect(x, y, width, height), GUIContent.none, OakTheme.BannerStyle);
            GUILayout.BeginArea(new Rect(x + 14f, y + 9f, width - 28f, 28f));
            GUILayout.BeginHorizontal();
            // Rounds up, so after 12.3 seconds elapsed the label shows ceil(60 - 12.3) = 48s and
            // never goes below 0.
            int remaining = Mathf.Max(0, Mathf.CeilToInt(ClientSearchTimeoutSeconds - _searchElapsed));
            GUILayout.Label(
                $"Waiting for {_lastHostName}'s lobby... ({remaining}s)",
                OakTheme.NameLabelStyle,
                GUILayout.ExpandWidth(true),
                GUILayout.Height(28f));
            if (GUILayout.Button("Cancel", OakTheme.ControlBtnStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
            {
                _searchingForHost = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Runs every in-match frame and does nothing while the lobby id is 0, so values captured
        /// earlier survive those frames.
        /// </summary>
        private static void CaptureInGameLobbyInfo()
        {
            if (SteamManager.Instance == null) return;

            Lobby currentLobby = SteamManager.Instance.currentLobby;
            ulong lobbyId = currentLobby.Id.Value;
            if (lobbyId == 0)
            {
                return;
            }

            if (LocalClient.serverOwner)
            {
                // A host alone in the lobby is recorded as Host only if Host was already recorded
                // during this match, so a solo game never triggers a rehost.
                if (currentLobby.MemberCount > 1 || _lastRole == SessionRole.Host)
                {
                    _lastRole = SessionRole.Host;
                    _lastLobbyId = lobbyId;
                }
            }
            else
            {
                // Prefers the id from SteamManager and falls back to the lobby's Owner when that
                // id is 0. With no host id at all, the role stays as it was.
                ulong hostSteamId = SteamManager.Instance.lobbyOwnerSteamId.Value;
                if (hostSteamId == 0)
                {
                    hostSteamId = currentLobby.Owner.Id.Value;
                }

                if (hostSteamId != 0)
                {
                    _lastRole = SessionRole.Client;
                    _lastLobbyId = lobbyId;
                    _lastHostSteamId = hostSteamId;
                    string ownerName = currentLobby.Owner.Name;
                    if (!string.IsNullOrEmpty(ownerName))
                    {
                        _lastHostName = ownerName;
                    }
                }
            }
        }

        /// <summary>
        /// Called once per return from a match. It arms at most one action, chooses by the recorded
        /// role and its config toggle, and always clears the role afterwards.
        /// </summary>
        private static void OnReturnedToMainMenu()
        {
            if (!LobbyBrowserUI.IsSteamReady())
            {
                _lastRole = SessionRole.None;
                return;
            }

            // If a lobby exists already, no action needed
            if (SteamManager.Instance.currentLobby.Id.Value != 0)
            {
                _lastRole = SessionRole.None;
                return;
            }

            if (_lastRole == SessionRole.Host && Plugin.AutoRehostAfterGame.Value)
            {
                _pendingHostRehost = true;
                _hostRehostTimer = HostRehostDelaySeconds;
            }
            else if (_lastRole == SessionRole.Client && _lastHostSteamId != 0 && Plugin.AutoRejoinHostAfterGame.Value)
            {
                _searchingForHost = true;
                _searchElapsed = 0f;
                // The first friends poll happens 0.5 seconds after returning, and every later poll
                // follows 1.2 seconds after the previous one.
                _pollTimer = 0.5f;
            }

            _lastRole = SessionRole.None;
        }

        /// <summary>
        /// Checks menu, Steam and lobby state again because they may have changed during the rehost
        /// delay. It prefers the menu's own StartLobby and otherwise calls SteamManager's.
        /// </summary>
        private static void TryRehostLobby()
        {
            if (!LobbyBrowserUI.IsOnMainMenu() || !LobbyBrowserUI.IsSteamReady())
            {
                return;
            }

            if (SteamManager.Instance.currentLobby.Id.Value != 0)
            {
                return;
            }

            MenuUI menuUi = LobbyBrowserUI.GetMenuUI();
            if (menuUi != null)
            {
                menuUi.StartLobby();
                return;
            }

            // Fallback if MenuUI cache was lost
            SteamManager.Instance.StartLobby();
        }

        /// <summary>
        /// Stops the search as soon as a lobby exists, for example after the player joins one by
        /// hand or after the join issued below. A 60-second limit ends the search in all other
        /// cases.
        /// </summary>
        private static void UpdateClientAutoRejoin()
        {
            if (!LobbyBrowserUI.IsSteamReady() || SteamManager.Instance.currentLobby.Id.Value != 0)
            {
                _searchingForHost = false;
                return;
            }

            _searchElapsed += Time.unscaledDeltaTime;
            if (_searchElapsed >= ClientSearchTimeoutSeconds)
            {
                _searchingForHost = false;
                return;
            }

            _pollTimer -= Time.unscaledDeltaTime;
            if (_pollTimer > 0f)
            {
                return;
            }

            _pollTimer = ClientPollIntervalSeconds;

            try
            {
                // Only the entry matching the recorded host matters. Every branch after the id
                // match breaks, so each poll checks that friend at most once.
                foreach (Steamworks.Friend friend in Steamworks.SteamFriends.GetFriends())
                {
                    if (friend.Id.Value != _lastHostSteamId)
                    {
                        continue;
                    }

                    if (!friend.IsPlayingThisGame || !friend.GameInfo.HasValue || !friend.GameInfo.Value.Lobby.HasValue)
                    {
                        break;
                    }

                    Lobby hostLobby = friend.GameInfo.Value.Lobby.Value;
                    if (hostLobby.Id.Value == 0)
                    {
                        break;
                    }

                    ulong newLobbyId = hostLobby.Id.Value;
                    // For the first 5 seconds, the host still advertising the old lobby id is
                    // treated as not yet moved. After that, the same id is accepted and joined,
                    // for example at 6 seconds elapsed.
                    if (newLobbyId == _lastLobbyId && _searchElapsed < SameLobbyFallbackSeconds)
                    {
                        break;
                    }

                    // The search flag is cleared before joining so that no later poll issues a
                    // second join.
                    _searchingForHost = false;
                    SteamManager.Instance.JoinLobby(hostLobby);
                    break;
                }
            }
            catch (Exception e)
            {
                Plugin.LogSource?.LogWarning($"AutoRejoin poll error: {e.Message}");
            }
        }
    }
}
