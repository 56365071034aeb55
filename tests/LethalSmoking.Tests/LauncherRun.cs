using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LethalSmoking.Tests;

/// <summary>Plays a command script through the launcher, as a user does, and returns what it prints.</summary>
internal static class LauncherRun
{
    private static readonly string Launcher = Path.Combine(Path.GetDirectoryName(typeof(LauncherRun).Assembly.Location)!
        .Replace(Path.Combine("tests", "LethalSmoking.Tests"), Path.Combine("stubs", "Launcher")), "Launcher.dll");

    /// <summary>Buys a pack and holds it; opens it; takes from the first pack slot; closes it by its mark.</summary>
    internal const string Pack = "buy Cibarettes; wait 0.2; grab Cibarettes; wait 0.2";
    internal const string Open = "click; wait 0.4";
    internal const string TakeFirst = "mouse 794 502; click; wait 0.3";
    internal const string CloseMark = "mouse 1140 532; click; wait 0.3";
    internal const string Cigarette = Pack + "; " + Open + "; " + TakeFirst + "; " + CloseMark + "; slot 1; wait 0.2";

    /// <summary>The same commands played by the client's player.</summary>
    internal static string Client(string script) => "client " + script.Replace("; wait", "; wait_").Replace("; ", "; client ").Replace("client wait_", "wait");

    /// <summary>The text printed for each state command (client lines without their prefix).</summary>
    internal static string[] States(string output)
    {
        var states = new System.Collections.Generic.List<string>();
        foreach (string block in output.Split("\n> ").Skip(1))
            if (block.StartsWith("state") || block.StartsWith("client state")) states.Add(block.Replace("client| ", ""));
        return states.ToArray();
    }

    /// <summary>One line of a state, by its label.</summary>
    internal static string Line(string state, string label) =>
        state.Split('\n').FirstOrDefault(line => line.StartsWith(label + ":")) ?? "";

    internal static string NewGame() => Directory.CreateTempSubdirectory("lethalsmoking-").FullName;

    /// <summary>A game folder whose plug-in config (the host's and the client's) already holds these lines.</summary>
    internal static string Configured(string config)
    {
        string game = NewGame();
        foreach (string peer in new[] { game, Path.Combine(game, "Client") })
        {
            string folder = Directory.CreateDirectory(Path.Combine(peer, "BepInEx", "config")).FullName;
            File.WriteAllText(Path.Combine(folder, "exampleauthor.lethalsmoking.cfg"), config.Replace("; ", "\n") + "\n");
        }
        return game;
    }

    internal static string Play(string script, string flags = "", string gameDir = null)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Launcher}\" {flags}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.Environment["LS_GAME_DIR"] = gameDir ?? NewGame();
        using Process process = Process.Start(start)!;
        process.StandardInput.Write(script.Replace("; ", "\n") + "\nquit\n");
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(180_000)) { process.Kill(true); throw new TimeoutException(output); }
        return output + errors.Result;
    }
}
