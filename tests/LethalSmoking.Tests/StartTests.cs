/*
 * Starts the game through the launcher, and Settings directly, to check three things: startup logs
 * every loading step without errors, legacy config keys are carried onto their new names and
 * removed, and the wave reader rejects unsupported audio.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using LethalSmoking.Configuration;
using LethalSmoking.Smoking;
using Xunit;

namespace LethalSmoking.Tests;

public class StartTests
{
    [Fact]
    public void J1_StartLoadsEverythingAndMigratesOldKeys()
    {
        string game = LauncherRun.NewGame();
        string config = Path.Combine(game, "BepInEx", "config", "exampleauthor.lethalsmoking.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // Writes a config holding only legacy keys before the first start, so the saved file shows
        // how each one was migrated.
        File.WriteAllText(config, "[Smoking]\nPassiveBurnSeconds = 90\nInhaleBurnSeconds = 20\n\n[Expedition Effects (Host)]\nCoughThreshold = 4\n");

        // The diagnostics flag makes the plug-in log the phase lines checked below.
        string output = LauncherRun.Play("wait 0.2", "-ls-smoking-diagnostics", game);

        foreach (string line in new[] { "PHASE1_BUNDLE atlas=512x512", "PHASE1_REGISTERED Cibarettes (30 credits)", "PHASE2_REGISTERED",
            "PHASE6_AUDIO 14 clips", "SmokeAction registered via InputUtils (J)" })
            Assert.Contains(line, output);
        Assert.DoesNotContain("[Error", output);
        string saved = File.ReadAllText(config);
        Assert.Contains("PassiveBurnDuration = 90", saved);
        // The legacy inhale value of 20 is saved as 15 under the new key.
        Assert.Contains("ActiveBurnDuration = 15", saved);
        Assert.Contains("# Acceptable value range: From 1 to 3600", saved);
        foreach (string gone in new[] { "PassiveBurnSeconds", "InhaleBurnSeconds", "CoughThreshold", "MaxSmokingWeightReduction" })
            Assert.DoesNotContain(gone, saved);
    }

    private static Settings Migrate(string file)
    {
        string path = Path.Combine(LauncherRun.NewGame(), "test.cfg");
        File.WriteAllText(path, file);
        // saveOnInit is false, so opening the ConfigFile does not rewrite the file before Settings
        // reads it.
        return new Settings(new ConfigFile(path, false));
    }

    /// <summary>
    /// A new key that is already set wins over the legacy one; a legacy NaN or 120 leaves the
    /// default 40; a legacy 90 moves onto the untouched key.
    /// </summary>
    [Theory]
    [InlineData("PassiveBurnDuration = 55\nPassiveBurnSeconds = 90", 55f)]
    [InlineData("PassiveBurnSeconds = NaN", 40f)]
    [InlineData("PassiveBurnSeconds = 120", 40f)]
    [InlineData("PassiveBurnSeconds = 90", 90f)]
    public void LegacyPassiveDurationMovesOnlyOntoAnUntouchedKey(string keys, float expected)
    {
        Assert.Equal(expected, Migrate("[Smoking]\n" + keys + "\n").PassiveBurnSeconds.Value);
    }

    [Fact]
    public void WaveReaderRefusesAnythingButMonoSixteenBitPcm()
    {
        MethodInfo read = typeof(SmokingAudio).GetMethod("ReadWave", BindingFlags.NonPublic | BindingFlags.Static)!;
        byte[] stereo = Convert.FromBase64String("UklGRiYAAABXQVZFZm10IBAAAAABAAIAESsAAESsAAAEABAAZGF0YQIAAAAAAA==");
        // Reflection wraps the reader's InvalidDataException in a TargetInvocationException, and
        // its message is the clip name passed in.
        var error = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { "clip", new BinaryReader(new MemoryStream(stereo)) }));
        Assert.Equal("clip", Assert.IsType<InvalidDataException>(error.InnerException).Message);
    }
}
