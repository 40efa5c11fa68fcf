/*
 * Checks two runs. The first writes the config with its defaults and prints a load line naming the
 * toggle key. The second reads back a ToggleKey edited to F8, so F8 then opens the browser.
 */
namespace LobbyBrowser.Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsConfigLogsAndReadsSavedValuesBack()
    {
        string dir = Game.NewConfigDir();
        string first = Game.PlayIn(dir, "state");
        Assert.Contains("LobbyBrowser v1.2.0 loaded. Press F7 on the main menu", first);
        string file = Path.Combine(dir, "com.lobbybrowser.muck.cfg");
        string saved = File.ReadAllText(file);
        foreach (string entry in new[] { "ToggleKey = F7", "AutoRejoinHostAfterGame = True", "AutoRehostAfterGame = True", "GoldShareKey = G", "GoldShareAnnounce = False" })
            Assert.Contains(entry, saved);

        File.WriteAllText(file, saved.Replace("ToggleKey = F7", "ToggleKey = F8"));
        string second = Game.PlayIn(dir, "key F8", "frames 1", "screen");
        Assert.Contains("Press F8 on the main menu", second);
        Assert.Contains("button \"FRIENDS\"", Game.Last(second, "screen"));
    }
}
