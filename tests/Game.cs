using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LobbyBrowser.Tests;

/// <summary>A fresh run of the host program, played with typed commands as a player would.</summary>
internal sealed class Game : IDisposable
{
    private readonly Process _host;
    private readonly Task<string> _errors;

    public Game(string? configDir = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MuckHost.dll"));
        start.ArgumentList.Add(configDir ?? NewConfigDir());
        _host = Process.Start(start)!;
        _errors = _host.StandardError.ReadToEndAsync();
    }

    /// <summary>Types the commands and returns what the host printed for them.</summary>
    public string Do(params string[] commands)
    {
        foreach (string c in commands.Append("# done")) _host.StandardInput.WriteLine(c);
        var output = new StringBuilder();
        for (string? line = _host.StandardOutput.ReadLine(); line != null && line != "> # done"; line = _host.StandardOutput.ReadLine())
            output.Append(line).Append('\n');
        Assert.DoesNotContain("error:", output.ToString());
        return output.ToString();
    }

    public void Dispose()
    {
        _host.StandardInput.Close();
        _host.WaitForExit();
        Assert.Equal("", _errors.Result);
    }

    public static string NewConfigDir() => Directory.CreateTempSubdirectory("lobbybrowser-").FullName;

    public static string Play(params string[] commands) => PlayIn(NewConfigDir(), commands);

    public static string PlayIn(string configDir, params string[] commands)
    {
        using var game = new Game(configDir);
        return game.Do(commands);
    }

    /// <summary>What the last run of this command printed.</summary>
    public static string Last(string output, string command)
    {
        int at = output.LastIndexOf("> " + command + "\n", StringComparison.Ordinal);
        Assert.True(at >= 0, "not run: " + command);
        string rest = output.Substring(at + command.Length + 3);
        int next = rest.IndexOf("\n> ", StringComparison.Ordinal);
        return next < 0 ? rest : rest.Substring(0, next + 1);
    }

    /// <summary>The sequence number of the first gift in my published lobby data.</summary>
    public static string GiftSeq(string output) => Regex.Match(Last(output, "data"), @"lb\.gold: 1\|\d+\|(\d+):").Groups[1].Value;

    /// <summary>I am client pid 1 in Bob's lobby; Ann (pid 2) runs the plug-in and gets a pending gift of 10.</summary>
    public static readonly string[] ClientGivesAnn10 = { "match client Bob", "player Ann", "gold 100", "member 2 1|2|||||0", "frames 5", "key G", "frames 1",
        "click GIVE 10", "frames 2" };

    public static readonly string[] HostWithAnnAndBob = { "match host Me", "player Ann", "player Bob", "gold 100", "frames 1", "key G", "frames 1" };
}
