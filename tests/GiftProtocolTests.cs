/*
 * Tests the gift exchange carried in lobby member data. Each test sets a teammate's published data
 * with a member command, runs frames, and reads my gold, my messages and my own published data.
 * The cases are an ack, a refusal, a timeout, a host relay and a new match.
 */
namespace LobbyBrowser.Tests;

/// <summary>The lobby member-data gift protocol, played against teammates who run the plug-in.</summary>
public class GiftProtocolTests
{
    /// <summary>
    /// Leaves a gift of 10 to Ann open and returns its sequence number along with the game, which
    /// the caller must dispose.
    /// </summary>
    private static (Game Game, string Seq) PendingGiftToAnn()
    {
        var game = new Game();
        return (game, Game.GiftSeq(game.Do(Game.ClientGivesAnn10.Append("data").ToArray())));
    }

    [Fact]
    public void TargetTakesAGiftAndAcksButNacksOneTheSenderCancelled()
    {
        // Ann's data holds gifts of 30 and 40 and marks the second as cancelled, so only the 30 is
        // taken: 5 + 30 = 35.
        string output = Game.Play("match client Bob", "player Ann", "gold 5", "member 2 1|2|8:1:30,9:1:40|||9|0", "frames 5", "state", "data");
        Assert.Contains("gold: 35", Game.Last(output, "state"));
        Assert.Contains("lb.gold: 1|1||2:8|2:9||0", Game.Last(output, "data"));
    }

    [Fact]
    public void HostRelaysAGiftForAPlayerWithoutThePlugin()
    {
        string output = Game.Play("match host Me", "player Ann", "player Bob", "member 1 1|1|7:2:20:0|||0", "frames 5", "state", "data");
        Assert.Contains("player 2 Bob received 20", Game.Last(output, "state"));
        Assert.Contains("lb.gold: 1|0||1:7|||1", Game.Last(output, "data"));
    }

    [Fact]
    public void NackRefundsTheGift()
    {
        var (game, seq) = PendingGiftToAnn();
        using (game)
        {
            // A refusal naming that sequence number returns the 10, which brings gold back to 100.
            string output = game.Do($"member 2 1|2|||1:{seq}||0", "frames 5", "state", "screen");
            Assert.Contains("gold: 100", Game.Last(output, "state"));
            Assert.Contains("Ann couldn't take the gold. 10 returned to you.", Game.Last(output, "screen"));
        }
    }

    [Fact]
    public void UnansweredGiftIsCancelledAfter25SecondsAndRefunded()
    {
        var (game, seq) = PendingGiftToAnn();
        using (game)
        {
            // The 250 frames stand for the 25 seconds in the test name. The cancelled gift keeps
            // my gold at 90 until Ann's data is cleared and 60 more frames pass.
            string cancelled = game.Do("frames 250", "data", "state");
            Assert.Contains($"lb.gold: 1|1|{seq}:2:10|||{seq}|0", Game.Last(cancelled, "data"));
            Assert.Contains("gold: 90", Game.Last(cancelled, "state"));

            string refunded = game.Do("member 2", "frames 60", "state", "screen", "data");
            Assert.Contains("gold: 100", Game.Last(refunded, "state"));
            Assert.Contains("Returned 10 gold", Game.Last(refunded, "screen"));
            Assert.Contains("lb.gold: 1|1|||||0", Game.Last(refunded, "data"));
        }
    }

    [Fact]
    public void ANewMatchDropsTheOldGifts()
    {
        var (game, seq) = PendingGiftToAnn();
        using (game)
        {
            Assert.NotEqual("", seq);
            string output = game.Do("endmatch", "frames 1", "match client Bob", "player Ann", "frames 2", "data", "frames 400", "state");
            Assert.Contains("lb.gold: 1|1|||||0", Game.Last(output, "data"));
            Assert.Contains("gold: 0", Game.Last(output, "state"));
        }
    }
}
