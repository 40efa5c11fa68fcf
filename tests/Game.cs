using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LobbyBrowser.Tests;

/// <summary>Plays commands into a fresh run of the host program, as a player types them.</summary>
internal static class Game
{
    public static string NewConfigDir() => Directory.CreateTempSubdirectory("lobbybrowser-").FullName;

    public static string Play(params string[] commands) => PlayIn(NewConfigDir(), commands);

    public static string PlayIn(string configDir, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MuckHost.dll"));
        start.ArgumentList.Add(configDir);
        using Process host = Process.Start(start)!;
        Task<string> errors = host.StandardError.ReadToEndAsync();
        foreach (string c in commands) host.StandardInput.WriteLine(c);
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal("", errors.Result);
        Assert.DoesNotContain("error:", output);
        return output;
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

    public static readonly string[] HostWithAnnAndBob = { "match host Me", "player Ann", "player Bob", "gold 100", "frames 1", "key G", "frames 1" };
}
