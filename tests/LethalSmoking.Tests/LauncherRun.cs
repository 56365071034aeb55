using System;
using System.Diagnostics;
using System.IO;

namespace LethalSmoking.Tests;

/// <summary>Plays a command script through the launcher, as a user does, and returns what it prints.</summary>
internal static class LauncherRun
{
    private static readonly string Launcher = Path.Combine(Path.GetDirectoryName(typeof(LauncherRun).Assembly.Location)!
        .Replace(Path.Combine("tests", "LethalSmoking.Tests"), Path.Combine("stubs", "Launcher")), "Launcher.dll");

    internal static string NewGame() => Directory.CreateTempSubdirectory("lethalsmoking-").FullName;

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
