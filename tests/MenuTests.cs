/*
 * Covers the lobby browser on the main menu: the injected menu button and hotkey, the friends and
 * public lobby tabs with their Steam failures, and the saved option toggles. It also covers what
 * happens after a match ends, when a client waits to rejoin its host's new lobby and a host
 * rehosts. Each test plays a fresh run and checks screens and state.
 */
namespace LobbyBrowser.Tests;

public class MenuTests
{
    /// <summary>
    /// Zed and Bob sit in lobbies, amy is in Muck without a lobby, and Off is not playing; the
    /// lobby and no-lobby entries are mixed so that the sorting is tested.
    /// </summary>
    private static readonly string[] Friends = { "friend Zed lobby 2/4", "friend amy", "friend Bob lobby 1/4", "friend Off notplaying" };

    [Fact]
    public void MenuButtonIsInjectedOnceAtTheTopAndTogglesTheBrowser()
    {
        string output = Game.Play("frames 5", "screen", "click Friend Lobby", "frames 1", "screen", "click Friend Lobby", "frames 1", "screen");
        string menu = Game.Last(output, "screen");
        // After five frames exactly one Friend Lobby button exists, so later frames do not inject
        // it again.
        Assert.Single(menu.Split('\n'), l => l.StartsWith("ui-button \"Friend Lobby\""));
        Assert.Contains("ui-button \"Friend Lobby\" at (0, 170)", menu);
        string[] shown = output.Split("> screen\n");
        Assert.Contains("button \"FRIENDS\"", shown[2]);
        Assert.DoesNotContain("button \"FRIENDS\"", shown[3]);
    }

    [Fact]
    public void HotkeyTogglesTheBrowserOnlyOnTheMainMenu()
    {
        string output = Game.Play("key F7", "frames 1", "screen", "key F7", "frames 1", "screen", "match host Me", "key F7", "frames 1", "screen");
        string[] shown = output.Split("> screen\n");
        Assert.Contains("button \"FRIENDS\"", shown[1]);
        Assert.DoesNotContain("button \"FRIENDS\"", shown[2]);
        Assert.DoesNotContain("button \"FRIENDS\"", shown[3]);
    }

    [Fact]
    public void FriendsTabListsLobbiesFirstAndJoinJoinsAndCloses()
    {
        // The first JOIN belongs to Bob, who is listed first, so joining makes his lobby 2/4 and
        // closes the browser.
        string output = Game.Play(Friends.Concat(new[] { "key F7", "frames 1", "screen", "click JOIN", "frames 1", "screen", "state" }).ToArray());
        string list = output.Split("> screen\n")[1];
        int bob = list.IndexOf("\"Bob\""), zed = list.IndexOf("\"Zed\""), amy = list.IndexOf("\"amy\"");
        // Lobbies come before the friend without one, with Bob ahead of Zed.
        Assert.True(bob >= 0 && bob < zed && zed < amy, list);
        Assert.DoesNotContain("\"Off\"", list);
        Assert.Contains("label \"In Lobby • 1/4 Players\"", list);
        Assert.Contains("label \"In Menu\"", list);
        Assert.Contains("3 friend(s) in Muck (2 joinable).", list);
        Assert.DoesNotContain("FRIENDS", Game.Last(output, "screen"));
        Assert.Contains("my lobby: ", Game.Last(output, "state"));
        Assert.Contains("owner Bob (2/4)", Game.Last(output, "state").Split('\n')[1]);
    }

    [Fact]
    public void FriendsTabShowsSteamAndSteamManagerFailures()
    {
        string offline = Game.Play("steam off", "key F7", "frames 1", "screen");
        Assert.Contains("Steam is not connected.", Game.Last(offline, "screen"));

        // steam nomanager comes after the browser has opened, so the failure shows on JOIN and the
        // browser stays open.
        string noManager = Game.Play(Friends.Concat(new[] { "key F7", "frames 1", "steam nomanager", "click JOIN", "frames 1", "screen" }).ToArray());
        string screen = Game.Last(noManager, "screen");
        Assert.Contains("SteamManager is not ready.", screen);
        Assert.Contains("button \"FRIENDS\"", screen);
    }

    [Fact]
    public void PublicTabSearchesDropsEmptyLobbiesAndJoins()
    {
        // The search needs a frame: the first screen still says Searching. The second lists only
        // Pat, since Emp has no players, and joining raises Pat to 4/8.
        string output = Game.Play("lobby Pat 3/8", "lobby Emp 0/8", "key F7", "frames 1", "click PUBLIC LOBBIES", "frames 1", "screen",
            "frames 1", "screen", "click JOIN", "frames 1", "state");
        Assert.Contains("Searching Steam lobbies...", output.Split("> screen\n")[1]);
        string found = Game.Last(output, "screen");
        Assert.Contains("Found 1 public lobby(s).", found);
        Assert.Contains("label \"Public Lobby • 3/8 Players\"", found);
        Assert.DoesNotContain("Emp", found);
        Assert.Contains("owner Pat (4/8)", Game.Last(output, "state").Split('\n')[1]);
    }

    [Fact]
    public void PublicSearchIsCappedAt50AndAFailedSearchSaysSo()
    {
        string many = Game.Play(Enumerable.Range(0, 55).Select(i => $"lobby P{i} 1/4")
            .Concat(new[] { "key F7", "frames 1", "click PUBLIC LOBBIES", "frames 2", "screen" }).ToArray());
        Assert.Contains("Found 50 public lobby(s).", Game.Last(many, "screen"));

        // Steam goes off while the search is running, and this is reported as a failed search.
        string failed = Game.Play("lobby Pat 3/8", "key F7", "frames 1", "click PUBLIC LOBBIES", "frames 1", "steam off", "frames 1", "screen");
        Assert.Contains("Lobby search failed.", Game.Last(failed, "screen"));
    }

    [Fact]
    public void OptionTogglesChangeAndSaveTheConfig()
    {
        string dir = Game.NewConfigDir();
        Game.PlayIn(dir, "key F7", "frames 1", "click Auto-rehost new lobby after death / game over (Host)", "frames 1");
        string saved = File.ReadAllText(Path.Combine(dir, "com.lobbybrowser.muck.cfg"));
        Assert.Contains("AutoRehostAfterGame = False", saved);
        Assert.Contains("AutoRejoinHostAfterGame = True", saved);
    }

    [Fact]
    public void ClientRejoinsTheHostsNewLobbyWithABannerAndCancelStopsIt()
    {
        // Bob's new lobby is joined within the 40 frames. The pattern requires my lobby id to
        // equal the lobby friend Bob is shown in.
        string output = Game.Play("match client Bob", "frames 1", "endmatch", "frames 5", "screen", "frames 40", "state");
        Assert.Contains("label \"Waiting for Bob's lobby... (60s)\"", Game.Last(output, "screen"));
        string state = Game.Last(output, "state");
        Assert.Matches(@"my lobby: (\d+) owner Bob .*\n.*friend Bob: playing, lobby \1 ", state);

        string cancelled = Game.Play("match client Bob", "frames 1", "endmatch", "frames 2", "click Cancel", "frames 40", "screen", "state");
        Assert.DoesNotContain("Waiting for", Game.Last(cancelled, "screen"));
        Assert.Contains("my lobby: none", Game.Last(cancelled, "state"));
    }

    [Fact]
    public void BannerCountsDownAndTheSearchEndsAfterAMinute()
    {
        // Steam dropping for a frame during the wait ends the search, and it does not restart when
        // Steam returns.
        string output = Game.Play("match client Bob", "frames 1", "endmatch", "frames 2", "steam off", "frames 1", "steam on", "frames 1", "screen");
        Assert.DoesNotContain("Waiting for", Game.Last(output, "screen"));

        // Bob is not playing, so no lobby is found. After 124 frames the banner reads 48s, which
        // fits about a tenth of a second per frame (60 - 12 = 48). After 480 more frames, about
        // 60.4 seconds in all, the banner is gone.
        string timedOut = Game.Play("friend Bob notplaying", "match client Bob", "frames 1", "endmatch", "frames 124", "screen", "frames 480", "screen");
        Assert.Contains("Waiting for Bob's lobby... (48s)", timedOut.Split("> screen\n")[1]);
        Assert.DoesNotContain("Waiting for", Game.Last(timedOut, "screen"));
    }

    [Fact]
    public void HostRehostsOnlyWithTeammatesAndWhenTheOptionIsOn()
    {
        // Rehosting gives a lobby owned by Me at 1/8 within 20 frames. No lobby is made without a
        // teammate, or with the option turned off from the browser.
        string rehost = Game.Play("match host Me", "player Ann", "frames 1", "endmatch", "frames 20", "state");
        Assert.Contains("my lobby: ", Game.Last(rehost, "state"));
        Assert.Contains("owner Me (1/8)", Game.Last(rehost, "state"));

        string solo = Game.Play("match host Me", "frames 1", "endmatch", "frames 20", "state");
        Assert.Contains("my lobby: none", Game.Last(solo, "state"));

        string off = Game.Play("key F7", "frames 1", "click Auto-rehost new lobby after death / game over (Host)", "frames 1",
            "match host Me", "player Ann", "frames 1", "endmatch", "frames 20", "state");
        Assert.Contains("my lobby: none", Game.Last(off, "state"));
    }
}
