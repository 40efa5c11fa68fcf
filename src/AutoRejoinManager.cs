/*
 * Tracks across frames whether a match was running and which lobby role the player held, then acts
 * once on returning to the main menu: it either creates a new lobby after a short delay (last role
 * Host) or searches Steam friends for the last host's new lobby and joins it (last role Client).
 * Update drives everything. During a match it cancels pending actions and records lobby info. On
 * the first main-menu frame after a match it arms one action. It then runs the rehost countdown or
 * the client search. DrawBanner reads the same static search state to show a countdown and a
 * Cancel button that ends the search.
 */
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace LobbyBrowser;

internal static class AutoRejoinManager
{
    private enum SessionRole
    {
        None,
        Host,
        Client
    }

    /// <summary>
    /// All delays are in real seconds, counted down with Time.unscaledDeltaTime so game time
    /// scaling doesn't affect them.
    /// </summary>
    private const float HostRehostDelaySeconds = 1.2f;
    private const float ClientPollIntervalSeconds = 1.2f;
    private const float ClientSearchTimeoutSeconds = 60f;
    /// <summary>
    /// For the first 5 seconds of a search, a host lobby whose id equals the match's lobby id is
    /// ignored; after that the same id is accepted and joined.
    /// </summary>
    private const float SameLobbyFallbackSeconds = 5f;

    private static SessionRole _lastRole = SessionRole.None;
    private static ulong _lastLobbyId;
    private static ulong _lastHostSteamId;
    private static string _lastHostName = "Host";
    private static bool _wasInGame;
    private static bool _pendingHostRehost;
    private static float _hostRehostTimer;
    private static bool _searchingForHost;
    private static float _searchElapsed;
    private static float _pollTimer;

    public static void Update()
    {
        // Each frame of a match refreshes the recorded lobby info, so OnReturnedToMainMenu sees
        // the last values captured before the match ended.
        if (GameManager.instance != null)
        {
            _wasInGame = true;
            _pendingHostRehost = false;
            _searchingForHost = false;
            CaptureInGameLobbyInfo();
            return;
        }

        // Clearing _wasInGame here makes the post-match decision run once per match, not on every
        // menu frame.
        if (_wasInGame && LobbyBrowserUI.IsOnMainMenu())
        {
            _wasInGame = false;
            OnReturnedToMainMenu();
        }

        // Any frame spent off the main menu cancels both the rehost countdown and the host search.
        if (!LobbyBrowserUI.IsOnMainMenu())
        {
            _pendingHostRehost = false;
            _searchingForHost = false;
            return;
        }

        if (_pendingHostRehost)
        {
            // With the 1.2 s delay at 60 fps this counts down for about 72 frames, then
            // TryRehostLobby runs exactly once.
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

    public static void DrawBanner()
    {
        if (!_searchingForHost || !LobbyBrowserUI.IsOnMainMenu())
        {
            return;
        }

        OakTheme.EnsureInitialized();

        const float width = 460f;
        const float height = 46f;
        var x = (Screen.width - width) * 0.5f;

        GUI.Box(new Rect(x, 20f, width, height), GUIContent.none, OakTheme.BannerStyle);

        GUILayout.BeginArea(new Rect(x + 14f, 29f, width - 28f, 28f));
        GUILayout.BeginHorizontal();
        // Seconds left are rounded up and clamped at zero; for example, 12.3 s elapsed shows 48.
        var remaining = Mathf.Max(0, Mathf.CeilToInt(ClientSearchTimeoutSeconds - _searchElapsed));
        GUILayout.Label($"Waiting for {_lastHostName}'s lobby... ({remaining}s)", OakTheme.NameLabelStyle,
            GUILayout.ExpandWidth(true), GUILayout.Height(28f));
        if (GUILayout.Button("Cancel", OakTheme.ControlBtnStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
        {
            _searchingForHost = false;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    private static void CaptureInGameLobbyInfo()
    {
        if (SteamManager.Instance == null)
        {
            return;
        }

        var lobbyId = SteamManager.Instance.currentLobby.Id.Value;
        if (lobbyId == 0UL)
        {
            return;
        }

        // The server owner becomes Host only when another member is present, so a solo match
        // doesn't arm a rehost; once Host, the role is kept even if the others leave.
        if (LocalClient.serverOwner)
        {
            if (SteamManager.Instance.currentLobby.MemberCount > 1 || _lastRole == SessionRole.Host)
            {
                _lastRole = SessionRole.Host;
                _lastLobbyId = lobbyId;
            }
        }
        else
        {
            // The host id comes from SteamManager first, then from the lobby owner; the Client
            // role is recorded only when one of them is nonzero.
            var hostSteamId = SteamManager.Instance.lobbyOwnerSteamId.Value;
            if (hostSteamId == 0UL)
            {
                hostSteamId = SteamManager.Instance.currentLobby.Owner.Id.Value;
            }

            if (hostSteamId != 0UL)
            {
                _lastRole = SessionRole.Client;
                _lastLobbyId = lobbyId;
                _lastHostSteamId = hostSteamId;

                var hostName = SteamManager.Instance.currentLobby.Owner.Name;
                if (!string.IsNullOrEmpty(hostName))
                {
                    _lastHostName = hostName;
                }
            }
        }
    }

    private static void OnReturnedToMainMenu()
    {
        if (!LobbyBrowserUI.IsSteamReady())
        {
            _lastRole = SessionRole.None;
            return;
        }

        // If a lobby is already joined on return, nothing is armed and the role is reset.
        if (SteamManager.Instance.currentLobby.Id.Value != 0UL)
        {
            _lastRole = SessionRole.None;
            return;
        }

        if (_lastRole == SessionRole.Host && Plugin.AutoRehostAfterGame.Value)
        {
            _pendingHostRehost = true;
            _hostRehostTimer = HostRehostDelaySeconds;
        }
        else if (_lastRole == SessionRole.Client && _lastHostSteamId != 0UL &&
                 Plugin.AutoRejoinHostAfterGame.Value)
        {
            _searchingForHost = true;
            _searchElapsed = 0f;
            // The first poll happens after 0.5 s instead of the full poll interval.
            _pollTimer = 0.5f;
        }

        // The role is reset in every case, so the next match must record it again before another
        // rehost or rejoin can happen.
        _lastRole = SessionRole.None;
    }

    private static void TryRehostLobby()
    {
        if (!LobbyBrowserUI.IsOnMainMenu() || !LobbyBrowserUI.IsSteamReady())
        {
            return;
        }

        // An existing lobby blocks the rehost, so a second lobby is not created on top of it.
        if (SteamManager.Instance.currentLobby.Id.Value != 0UL)
        {
            return;
        }

        var menu = LobbyBrowserUI.GetMenuUI();
        // Uses the menu's StartLobby when the menu UI is found, otherwise starts the lobby through
        // SteamManager directly.
        if (menu != null)
        {
            menu.StartLobby();
        }
        else
        {
            SteamManager.Instance.StartLobby();
        }
    }

    private static void UpdateClientAutoRejoin()
    {
        // The search ends as soon as any lobby is joined or Steam stops being ready.
        if (!LobbyBrowserUI.IsSteamReady() || SteamManager.Instance.currentLobby.Id.Value != 0UL)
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

        // Friends are polled once per 1.2 s rather than every frame.
        _pollTimer -= Time.unscaledDeltaTime;
        if (_pollTimer > 0f)
        {
            return;
        }

        _pollTimer = ClientPollIntervalSeconds;

        try
        {
            // Only the last host's friend entry matters. The loop stops at that entry whether or
            // not a join happens. If the host isn't in the friends list, nothing happens and the
            // next poll tries again.
            foreach (var friend in SteamFriends.GetFriends())
            {
                if (friend.Id.Value != _lastHostSteamId)
                {
                    continue;
                }

                if (!friend.IsPlayingThisGame || !friend.GameInfo.HasValue || !friend.GameInfo.Value.Lobby.HasValue)
                {
                    break;
                }

                var friendLobby = friend.GameInfo.Value.Lobby.Value;
                // `&&` binds tighter than `||`: the lobby is skipped if its id is zero, or if it
                // is the old lobby and less than 5 s have passed. For example, the same id at 3 s
                // waits and at 6 s joins.
                if (friendLobby.Id.Value == 0UL || friendLobby.Id.Value == _lastLobbyId &&
                    _searchElapsed < SameLobbyFallbackSeconds)
                {
                    break;
                }

                // The search flag is cleared before joining, so a later frame can't start a second
                // join.
                _searchingForHost = false;
                SteamManager.Instance.JoinLobby(friendLobby);
                break;
            }
        }
        catch (System.Exception ex)
        {
            // A failed poll is only logged; the search continues on the next interval until
            // timeout.
            Plugin.LogSource?.LogWarning($"AutoRejoin poll error: {ex.Message}");
        }
    }
}
