/*
 * Launcher runs of a cigarette's life from lighting to burnout, as seen by host and client. Fast
 * shortens the passive burn to 10 s and the active burn to 4 s and turns on detailed logging, so
 * that ignored key presses are logged.
 */
using Xunit;
using static LethalSmoking.Tests.LauncherRun;

namespace LethalSmoking.Tests;

/// <summary>Smoking a cigarette and its visuals and sounds, through the launcher.</summary>
public class SmokingJobTests
{
    private const string Fast = "[Smoking]; PassiveBurnDuration = 10; ActiveBurnDuration = 4; [LethalSmoking.Diagnostics]; DetailedLogging = true";

    [Fact]
    public void J9_ClientLightsACigaretteThatBothPeersSeeBurning()
    {
        // The first j press has no cigarette to act on. After lighting, slot 1 is empty and the
        // cigarette is worn with its paper near 0.9.
        string output = Play("join; " + Client("press j; release j; wait 0.2; " + Cigarette + "; state; press j; release j; wait 0.3; state; wait 5; state"),
            gameDir: Configured(Fast));
        string[] states = States(output);
        Assert.Contains("SmokeAction ignored: no active, spawned cigarette", output);
        Assert.Contains("tips: Drop Cibarka : [G] | Smoke Cibarka : [J]", states[0]);
        Assert.Contains("hotbar: [0] Cibarettes (icon) | [1*] - |", states[1]);
        Assert.Contains("tips: - | - |", states[1]);
        Assert.Contains("worn: player 1: Cigarette(Clone) [Filter 1.000, Paper 0.9", states[1]);
        Assert.Contains("ignition on LethalSmoking particles", states[1]);
        // Once worn, the cigarette is no longer listed among the items.
        Assert.DoesNotContain("Cibarka#", Line(states[1], "items"));
        // Ten seconds a cigarette: about half of the paper is left after five more.
        Assert.Contains("worn: player 1: Cigarette(Clone) [Filter 1.000, Paper 0.4", states[2]);
        Assert.Contains("Phase=PassiveBurning", states[2]);
        // A separate run checks that the host also sees the client's worn cigarette.
        Assert.Contains("worn: player 1: Cigarette(Clone)", Play("join; " + Client(Cigarette + "; press j; release j") + "; wait 0.5; state"));
    }

    [Fact]
    public void J10_HoldingTheKeyDrawsAndReleasingExhales()
    {
        // Holding j for a second inhales, and releasing it exhales. Presses while the window is
        // unfocused or the quick menu is open are only logged as ignored.
        string output = Play(Cigarette + "; press j; release j; wait 0.3; press j; wait 1; state; release j; wait 0.3; state; focus off; press j; release j; focus on; "
            + "menu; press j; release j; menu; wait 0.2; state", gameDir: Configured(Fast));
        string[] states = States(output);
        Assert.Contains("Phase=Inhaling", states[0]);
        Assert.Contains("lights: Ember intensity=", states[0]);
        Assert.Contains("draw on LethalSmoking particles", states[0]);
        // A second of drawing at four seconds a cigarette burns a quarter of it.
        Assert.Contains("Paper 0.7", Line(states[0], "worn"));
        Assert.Contains("exhale1 on LethalSmoking particles", states[1]);
        Assert.Matches("particles: Smoke=[1-9]", states[1]);
        Assert.Contains("SmokeAction ignored: window not focused", output);
        Assert.Contains("SmokeAction ignored: quick menu is open", output);
        Assert.Contains("ExhaleSequence=1", states[2]);
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public void J11_BurntOutItIsSpitAndCoughedOnEveryPeer(string chance, bool coughs)
    {
        // With a 2 s burn, the client is Finishing at 2.05 s. The dumps alternate client, host,
        // client, host, so states 2 and 3 show the end on both peers.
        string output = Play("join; " + Client(Cigarette + "; press j; release j; wait 2.05; state") + "; state; wait 0.6; client state; wait 1.5; state",
            gameDir: Configured("[Smoking]; PassiveBurnDuration = 2; [Expedition Effects (Host)]; CoughChanceOnSmokingCompleted = " + chance));
        string[] states = States(output);
        Assert.Contains("Phase=Finishing", states[0]);
        Assert.Matches("spit[0-2] on LethalSmoking particles", states[0]);
        Assert.Contains("network: -", states[2]);
        // A cough chance of 1 always plays the cough and 0 never does, on both peers alike.
        Assert.Equal(coughs, Line(states[2], "sounds").Contains("cough_recorded"));
        Assert.Equal(coughs, Line(states[3], "sounds").Contains("cough_recorded"));
    }

    [Fact]
    public void SessionEndsWhenTheSmokerLeaves()
    {
        // The client leaves while smoking; the host must then show no network session and nothing
        // worn.
        string output = Play("join; " + Client(Cigarette + "; press j; release j; wait 0.5") + "; state; client leave; wait 0.3; state");
        Assert.Contains("worn: player 1: Cigarette(Clone)", States(output)[0]);
        Assert.Contains("network: -", States(output)[1]);
        Assert.Contains("worn: -", States(output)[1]);
    }

    [Fact]
    public void J14_AshDropsAndTheEmberLightsAsConfigured()
    {
        // A 0.2 ash threshold with 0.5 amount makes ash fall within 4 s of burning.
        string output = Play(Cigarette + "; press j; release j; wait 4; state",
            gameDir: Configured(Fast + "; [Smoking]; AshDropThreshold = 0.2; AshDropAmount = 0.5"));
        string state = States(output)[0];
        Assert.Contains("ash on LethalSmoking particles", state);
        Assert.Matches(@"Ash 0\.0[0-9][0-9], Char 0\.003, Ember 0\.001", Line(state, "worn"));
        // With the ember light and smoking sounds turned off, no light appears and no plug-in
        // sound plays.
        string quiet = Play(Cigarette + "; press j; release j; wait 0.2; press j; wait 0.5; state",
            gameDir: Configured(Fast + "; [Smoking Effects]; EnableEmberLight = false; EnableSmokingSounds = false"));
        Assert.Contains("lights: -", States(quiet)[0]);
        Assert.DoesNotContain("LethalSmoking particles", Line(States(quiet)[0], "sounds"));
        Assert.DoesNotContain("ralreria", Line(States(quiet)[0], "sounds"));
    }
}
