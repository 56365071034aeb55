/*
 * Runs whole sessions through the launcher. Play executes a script, Client(...) runs commands on
 * the joined client, and States returns each state dump in order so that states[i] is the i-th
 * "state". Configured writes the given config lines into a game directory, and the flag strings
 * turn on diagnostics lines that the assertions search for.
 */
using Xunit;
using static LethalSmoking.Tests.LauncherRun;

namespace LethalSmoking.Tests;

/// <summary>Expedition effects, ambient smoke, the smoke key and the diagnostics flags, through the launcher.</summary>
public class ExpeditionJobTests
{
    [Fact]
    public void J12_ClientSmokingOnTheMoonIsLighterThenCappedHurtAndResetInOrbit()
    {
        // The client lights up on the moon and dumps state after 8 s and after 3 more s, then once
        // more in orbit. The host then smokes 11 s, the client leaves and rejoins, and its state
        // is dumped last.
        string output = Play("join; land; wait 0.2; " + Client(Cigarette + "; press j; release j; wait 8; state; wait 3; state") + "; orbit; wait 0.3; client state; "
            + "land; " + Cigarette + "; press j; release j; wait 11; client leave; join; wait 0.5; client state",
            gameDir: Configured("[Smoking]; PassiveBurnDuration = 10"));
        string[] states = States(output);
        // The pack alone weighs 5 lb; the burnt cigarette takes part of it off while smoking.
        Assert.Contains("player 1: health=100 dead=False stamina=1.00 weight=4 lb", states[0]);
        // With a 10 s burn, the finished cigarette costs 5 health and caps stamina at .95.
        Assert.Contains("player 1: health=95 dead=False stamina=0.95 weight=5 lb", states[1]);
        // The blocked-stamina overlay fill of 0.05 matches the 5% taken off the cap.
        Assert.Contains("LethalSmoking blocked stamina at (90, 990) size 120x120 fill 0.05", states[1]);
        // In orbit stamina returns to 1.00 but health stays 95, and the overlay is hidden.
        Assert.Contains("player 1: health=95 dead=False stamina=1.00", states[2]);
        Assert.Contains("LethalSmoking blocked stamina at (90, 990) size 120x120 fill 0.05 hidden", states[2]);
        // A client that joins after the host's cigarette takes no damage for it.
        Assert.Contains("player 2: health=100 dead=False stamina=1.00", states[3]);
    }

    [Fact]
    public void J13_SmokeGathersStopsAtWallsAndClearsSoonerOutdoors()
    {
        string both = Cigarette + "; " + Client(Cigarette);
        // The client moves to x = 4.5 so the two cigarettes make areas on either side of the
        // partition. It then goes outdoors to (10, 0, 30) and smokes a cigarette taken from pack
        // slot 877, since 794 is already empty. The three later dumps come after 36, 30 and 28 s.
        string output = Play("join; land; wait 0.2; " + both + "; client move 4.5 0 0; wait 0.2; press j; release j; client press j; client release j; wait 2.3; state; client state; "
            + "client move 10 0 30; " + Client("slot 0; wait 0.2; " + Open + "; " + TakeFirst.Replace("794", "877") + "; " + CloseMark + "; slot 1; wait 0.2; press j; release j")
            + "; wait 36; state; wait 30; state; wait 28; state",
            "-ls-ambient-diagnostics", Configured("[Smoking]; PassiveBurnDuration = 2"));
        string[] states = States(output);
        Assert.Contains("[AmbientSmoke] area=0 created at (0.00, 1.05, 0.00) sheltered=True", output);
        Assert.Contains("[AmbientSmoke] area=1 created at (4.50, 1.05, 0.00) sheltered=True", output);
        Assert.Contains("received host snapshot volumes=2", output);
        // The smoke beside the partition at x = 3 stops short of it.
        Assert.Contains("Ambient cigarette fog at (4.5, 1.0, 0.0) size (2.8,", states[0]);
        Assert.Contains("Ambient cigarette fog at (4.5, 1.0, 0.0) size (2.8,", states[1]);
        // The camera fog is on only while rendering and is switched off again afterwards.
        Assert.Contains("camera fog: during render enabled=True volumetric=True meanFreePath=1E+07, after enabled=False volumetric=False", states[1]);
        Assert.Contains("Ambient cigarette fog at (10.0, 1.0, 30.0)", states[2]);
        // After 66 s the outdoor fog has cleared while the sheltered fog at the origin remains; by
        // the last dump both are gone.
        Assert.DoesNotContain("Ambient cigarette fog at (10.0, 1.0, 30.0)", states[3]);
        Assert.Contains("Ambient cigarette fog at (0.0, 1.0, 0.0)", states[3]);
        Assert.Contains("fog volumes: -", states[4]);
    }

    [Fact]
    public void J13_LeavingTheMoonClearsTheSmoke()
    {
        // Going into orbit removes the moon's fog volume within 0.5 s.
        string[] states = States(Play("land; wait 0.2; " + Cigarette + "; press j; release j; wait 2.3; state; orbit; wait 0.5; state"));
        Assert.Contains("fog volumes: Ambient cigarette fog at (0.0, 1.0, 0.0)", states[0]);
        Assert.Contains("fog volumes: -", states[1]);
    }

    [Fact]
    public void J13_PreviewFogAtTheGivenPercentForThirtySeconds()
    {
        // The percent flag starts a 50% preview without any cigarette; it has expired by the dump
        // at 37 s.
        string output = Play("wait 2; state; wait 35; state", "-ls-ambient-percent 50");
        string[] states = States(output);
        // The ship's partition at x = 3 cuts the preview short on that side.
        Assert.Contains("[AmbientSmoke] preview=50% center=(-0.74, 1.05, 0.00) size=(7.15, 4.04, 8.64) duration=30s", output);
        // The allowed mean free path from 3.4 up to 3.9 includes 3.42, the value MeanFreePath
        // gives for density .5.
        Assert.Matches(@"fog volumes: Ambient cigarette fog at \(-0\.7, 1\.0, 0\.0\) size \(7\.2, 4\.0, 8\.6\) meanFreePath=3\.[4-9]", states[0]);
        Assert.Contains("fog volumes: -", states[1]);
    }

    [Fact]
    public void J15_RebindingTheSmokeKeyAndClosingTheKeybindPanel()
    {
        // After rebinding to k, pressing j does nothing and k lights the cigarette. The keybind
        // panel disables movement, and closing it restores every action but UseUtilitySlot.
        string output = Play(Cigarette + "; rebind SmokeAction <Keyboard>/k; wait 0.1; state; press j; release j; press k; release k; wait 0.2; state; "
            + "menu; keybinds; wait 0.1; state; menu; wait 0.1; state");
        string[] states = States(output);
        Assert.Contains("tips: Drop Cibarka : [G] | Smoke Cibarka : [K]", states[0]);
        Assert.Contains("worn: player 0: Cigarette(Clone)", states[1]);
        Assert.Contains("Move-, Sprint-, Jump-", states[2]);
        Assert.Contains("actions: Move+, Sprint+, Jump+, Crouch+, Interact+, ScrollMouse+, UseUtilitySlot-, OpenMenu+, ActivateItem+, Discard+", states[3]);
    }

    [Fact]
    public void J16_DiagnosticsFlagsLogTheirLifecycles()
    {
        string output = Play(Cigarette + "; press j; release j; menu; menu",
            "-ls-input-diagnostics -ls-control-diagnostics", Configured("[LethalSmoking.Diagnostics]; DetailedLogging = true"));
        // Each flag or config key turns on its own family of log lines, and every one of them must
        // appear.
        foreach (string line in new[] { "[InputLifecycle] enabled", "[InputLifecycle] OpenQuickMenu before", "[InputLifecycle] CloseQuickMenu after",
            "[PackControl] diagnostics active", "[PackControl] GrabObjectClientRpc after", "[PackControl] menu open", "[PackControl] menu close",
            "SmokeAction pressed: /Keyboard/j", "SmokeAction start request for cigarette", "Pack host: sender=0" })
            Assert.Contains(line, output);
    }
}
