/*
 * Drives the Gold Share panel: giving as match host, giving as a client through the lobby,
 * dropping coins for a teammate without the plug-in, the amount field, even splits, and how the
 * panel opens, closes and holds keys. Each test extends a shared setup from Game and then reads
 * screens and state.
 */
namespace LobbyBrowser.Tests;

public class GoldShareTests
{
    /// <summary>
    /// Builds a new array with the setup first and the test's commands after it; the shared setup
    /// is not changed.
    /// </summary>
    private static string[] With(string[] setup, params string[] commands) => setup.Concat(commands).ToArray();

    [Fact]
    public void HostGiveDeliversCoinsToTheTeammate()
    {
        // The second click targets the second GIVE 10 button, which goes to Bob, so two gifts of
        // 10 leave 100 - 20 = 80.
        string output = Game.Play(With(Game.HostWithAnnAndBob, "screen", "click GIVE 10", "frames 1", "screen", "click GIVE 10 #2", "frames 1", "state"));
        string panel = output.Split("> screen\n")[1];
        Assert.Contains("label \"Ann\"", panel);
        Assert.Contains("label \"12 m · direct\"", panel);
        Assert.Contains("Sent 10 gold to Ann.", Game.Last(output, "screen"));
        string state = Game.Last(output, "state");
        Assert.Contains("gold: 80", state);
        Assert.Contains("player 1 Ann received 10", state);
        Assert.Contains("player 2 Bob received 10", state);
        Assert.DoesNotContain("dropped object", state);
    }

    [Fact]
    public void ClientGiveThroughTheLobbyIsPendingUntilAcked()
    {
        using var game = new Game();
        string sent = game.Do(With(Game.ClientGivesAnn10, "screen", "data"));
        string seq = Game.GiftSeq(sent);
        Assert.Contains("Sending 10 gold to Ann… waiting for them to confirm.", Game.Last(sent, "screen"));
        Assert.Contains("label \"12 m · Sending 10…\"", Game.Last(sent, "screen"));
        Assert.Contains($"lb.gold: 1|1|{seq}:2:10|||", Game.Last(sent, "data"));

        // Ann's data now acknowledges my gift's sequence number. The 10 left my gold when it was
        // sent, so gold stays at 90 while the gift drops out of my published data.
        string acked = game.Do($"member 2 1|2||1:{seq}|||0", "frames 5", "screen", "state", "data");
        Assert.Contains("Ann received 10 gold.", Game.Last(acked, "screen"));
        Assert.Contains("Delivered 10 gold", Game.Last(acked, "screen"));
        Assert.Contains("gold: 90", Game.Last(acked, "state"));
        Assert.Contains("lb.gold: 1|1||||", Game.Last(acked, "data"));
    }

    [Fact]
    public void DropLeavesTheCoinsAtMyFeetForAnUnreachableTeammate()
    {
        // No teammate with the plug-in is added, so Bob gets only a DROP choice and the 10 coins
        // become a dropped object, not a gift.
        string output = Game.Play("match client Bob", "gold 100", "frames 1", "key G", "frames 1", "screen", "click DROP 10", "frames 1", "screen", "state");
        Assert.Contains("label \"No mod on their side · DROP at your feet\"", output.Split("> screen\n")[1]);
        Assert.DoesNotContain("GIVE", output.Split("> screen\n")[1]);
        Assert.Contains("Dropped 10 gold at your feet for Bob.", Game.Last(output, "screen"));
        string state = Game.Last(output, "state");
        Assert.Contains("gold: 90", state);
        Assert.Contains("dropped object 0: item 3 x10 at (12, 0, 0)", state);
    }

    [Fact]
    public void AmountKeepsDigitsOnlyClampsToMyGoldAndZeroGivesNothing()
    {
        // The screens check, in order: 1x5 keeps its digits as 15, 100 is clamped to my 40 gold,
        // an empty entry stays empty, and 0 disables GIVE, so the click moves nothing.
        string output = Game.Play(With(Game.HostWithAnnAndBob, "gold 40", "type 1x5", "frames 1", "screen", "type 100", "frames 1", "screen",
            "type", "frames 1", "screen", "type 0", "frames 1", "screen", "click GIVE", "frames 1", "state"));
        string[] shown = output.Split("> screen\n");
        Assert.Contains("field \"15\"", shown[1]);
        Assert.Contains("control \"GIVE 15\"", shown[1]);
        Assert.Contains("control \"GIVE 40\"", shown[2]);
        Assert.Contains("field \"\"", shown[3]);
        Assert.Contains("control \"GIVE\" (", shown[4]);
        Assert.Contains("disabled", shown[4].Split('\n').First(l => l.StartsWith("control \"GIVE\"")));
        Assert.Contains("gold: 40", Game.Last(output, "state"));
        Assert.Contains("player 1 Ann received 0", Game.Last(output, "state"));
    }

    [Fact]
    public void SplitEvenlyGivesEveryLivingTeammateAShareAndAnnounces()
    {
        string dir = Game.NewConfigDir();
        File.WriteAllText(Path.Combine(dir, "com.lobbybrowser.muck.cfg"), "[GoldShare]\nGoldShareAnnounce = true\n");
        string output = Game.PlayIn(dir, "match host Me", "player Ann", "player Bob", "player Cid", "player Dee dead", "gold 100",
            "frames 1", "key G", "frames 1", "click SPLIT EVENLY · 25 EACH", "frames 1", "screen", "state");
        Assert.Contains("Split: 25 gold to 3 teammates.", Game.Last(output, "screen"));
        string state = Game.Last(output, "state");
        Assert.Contains("gold: 25", state);
        foreach (string p in new[] { "1 Ann", "2 Bob", "3 Cid" }) Assert.Contains($"player {p} received 25", state);
        Assert.Contains("player 4 Dee dead received 0", state);
        Assert.Contains("chat: split gold: 25 to each teammate", state);
    }

    [Fact]
    public void PanelOpensByInventoryButtonNotWhileChattingAndClosesOutsideAMatch()
    {
        // The first G press comes while chat is open and is ignored. The inventory's GOLD SHARE
        // button then opens the panel, and ending the match closes it, so it is not shown in the
        // next one.
        string output = Game.Play("match host Me", "player Ann", "frames 1", "chat on", "key G", "frames 1", "screen",
            "chat off", "inventory", "frames 1", "click GOLD SHARE · G", "frames 1", "screen", "endmatch", "frames 1", "match host Me", "frames 1", "screen");
        string[] shown = output.Split("> screen\n");
        Assert.DoesNotContain("Gold Share", shown[1]);
        Assert.Contains("label \"Gold Share\"", shown[2]);
        Assert.Contains("CLOSE GOLD SHARE", shown[2]);
        Assert.DoesNotContain("Gold Share", shown[3]);
    }

    [Fact]
    public void OpenPanelTakesEscapeAndBlocksHotbarUseAndBuildOnlyWhileOpen()
    {
        string[] input = { "key Alpha3", "key Mouse0", "key Mouse1", "frames 1", "state" };
        // The same hotbar key and mouse buttons are pressed with the panel open and again after
        // Escape closes it; a second Escape then reaches the game and pauses it.
        string output = Game.Play(With(Game.HostWithAnnAndBob, input.Concat(new[] { "key Escape", "frames 1", "screen", "state" }).Concat(input)
            .Concat(new[] { "key Escape", "frames 1", "state" }).ToArray()));
        string[] states = output.Split("> state\n");
        Assert.Contains("paused: False, hotbar slot 0, uses 0, builds 0", states[1]);
        Assert.DoesNotContain("Gold Share", Game.Last(output, "screen"));
        Assert.Contains("paused: False, hotbar slot 2, uses 1, builds 1", states[3]);
        Assert.Contains("paused: True", states[4]);
    }
}
