/*
 * Starts the host program: `dotnet run --project stubs/MuckHost [-- CONFIG_DIR]`. Reads one command a
 * line from standard input and prints what happened; `quit` or the end of input stops it.
 */
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        var host = new Host(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            Console.Write(host.Run(line));
        }
    }
}
