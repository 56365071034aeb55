/*
 * Launcher runs of the pack and cigarette items: buying, borrowed stock sounds, holding, opening
 * and closing the pack, moving cigarettes between pack and hotbar, and saving. Pack slots are
 * checked by their icon positions at y 502, from x 794 in steps of about 83, where "hidden" marks
 * a slot already taken. Hotbar targets sit at y 60.
 */
using Xunit;
using static LethalSmoking.Tests.LauncherRun;

namespace LethalSmoking.Tests;

/// <summary>The store, stock sounds, holding a cigarette and the pack menu, through the launcher.</summary>
public class ItemJobTests
{
    [Fact]
    public void J2_ClientBuysThePackAndItBorrowsThePocketSound()
    {
        // LogShopCheck adds the PHASE1_SHOP line checked below.
        string output = Play("join; " + Client(Pack + "; slot 1; wait 0.2; state"),
            gameDir: Configured("[LethalSmoking.Diagnostics]; LogShopCheck = true"));
        string state = States(output)[0];
        Assert.Contains("[LethalSmoking] PHASE1_SHOP index=1 price=30", output);
        Assert.Contains("Cibarettes 30 credits \"CIBARETTES\\nA fresh red-and-white pack containing five filter cigarettes.", state);
        Assert.Contains("credits: 30", state);
        Assert.Contains("[0] Cibarettes (icon)", state);
        // Pocketing the pack plays the walkie-talkie's pocket sound.
        Assert.Contains("PocketWalkieTalkie on Player 1", state);
    }

    [Fact]
    public void J3_PackTakesTheWalkieTalkieSounds()
    {
        string output = Play(Pack + "; state", "-ls-smoking-diagnostics");
        Assert.Contains("PHASE62_STOCK_AUDIO walkie=GrabWalkieTalkie/ThrowWalkieTalkie/DropWalkieTalkie paper=PaperTurn1/PaperTurn2 cigarette=GrabToiletPaper/DropToiletPaper", output);
        // The pack's grab, throw and drop sounds are the walkie-talkie's.
        Assert.Contains("Cibarettes#2 held=True pocketed=False by=0 grab=GrabWalkieTalkie/ThrowWalkieTalkie/DropWalkieTalkie", States(output)[0]);
    }

    [Fact]
    public void J8_CigaretteHeldBetweenTheFingersThenDropped()
    {
        // State 0 uses the keyboard. Turning the controller on and switching slots shows B in
        // state 1. Holding g for 0.5 s drops the cigarette, so state 2 has slot 1 empty.
        string output = Play(Cigarette + "; state; controller on; slot 0; slot 1; wait 0.2; state; controller off; press g; wait 0.5; release g; state");
        string[] states = States(output);
        Assert.Contains("tips: Drop Cibarka : [G] | Smoke Cibarka : [J]", states[0]);
        Assert.Contains("GrabToiletPaper on ralreria.lethalsmoking.cigarette.v1(Clone)", states[0]);
        // The grip puts it 7 cm in front of the index and middle fingers of the first-person hand.
        Assert.Contains("held: Cibarka at (0.192, 1.229, 0.463)", states[0]);
        Assert.Contains("tips: Drop Cibarka : [B]", states[1]);
        Assert.Contains("DropToiletPaper on ralreria.lethalsmoking.cigarette.v1(Clone)", states[2]);
        Assert.Contains("[1*] - ", states[2]);
    }

    [Fact]
    public void J4_ClientOpensThePackAndClosesItByEachWay()
    {
        // The client opens the pack once per closing method: the close mark, a click away at (300,
        // 900), switching slot, and dropping with g.
        string output = Play("join; " + Client(Pack + "; " + Open + "; state; " + CloseMark + "; state; " + Open + "; mouse 300 900; click; wait 0.3; state; "
            + Open + "; slot 1; wait 0.3; state; slot 0; wait 0.2; " + Open + "; press g; wait 0.3; release g; state"));
        string[] states = States(output);
        Assert.Contains("cursor: None visible inventory alpha=1.00 special menu=True", states[0]);
        for (int slot = 1; slot <= 5; slot++) Assert.Contains($"Pack slot {slot} at", states[0]);
        Assert.DoesNotContain("Cigarette icon at (794, 502) size 46x28 hidden", states[0]);
        Assert.Contains("PaperTurn1 on ralreria.lethalsmoking.pack.v1(Clone)", states[0]);
        foreach (string closed in states[1..])
        {
            // The replace lets an empty ui line pass, so a closed menu shows either nothing or
            // only the dragged cigarette.
            Assert.Contains("ui: Dragged cigarette", closed.Replace("ui: -", "ui: Dragged cigarette"));
            Assert.Contains("special menu=False", closed);
        }
        Assert.Contains("PaperTurn2 on ralreria.lethalsmoking.pack.v1(Clone)", states[1]);
    }

    [Fact]
    public void J4_HostClosesThePackOfAReaderWhoDied()
    {
        // The client dies with the pack open. The host must drop it from the client's hands and
        // change its state from 127 to 159 or 223.
        string output = Play("join; " + Client(Pack + "; " + Open) + "; state; client die; wait 0.5; state");
        string[] states = States(output);
        Assert.Contains("Cibarettes#3 held=True pocketed=False by=1 grab=GrabWalkieTalkie/ThrowWalkieTalkie/DropWalkieTalkie state=127", states[0]);
        Assert.Matches("Cibarettes#3 held=False pocketed=False by=- grab=[^ ]+ state=(159|223)", states[1]);
    }

    [Fact]
    public void J5_ClientTakesByClickAndByDragWithItsReceipt()
    {
        // TakeFirst puts the 794 cigarette in hotbar slot 1. Dragging the 877 one to (1095, 60)
        // puts it in slot 3, leaving slot 2 empty.
        string output = Play("join; " + Client(Pack + "; " + Open + "; " + TakeFirst + "; mouse 877 502; down; mouse 900 300; mouse 1095 60; up; wait 0.3; state"),
            "-ls-smoking-diagnostics");
        string state = States(output)[0];
        Assert.Contains("hotbar: [0*] Cibarettes (icon) | [1] Cibarka (icon) | [2] - | [3] Cibarka (icon)", state);
        Assert.Contains("Cigarette icon at (794, 502) size 46x28 hidden", state);
        Assert.Contains("Cigarette icon at (877, 502) size 45x28 hidden", state);
        Assert.Contains("Cigarette icon at (960, 502) size 44x28 |", state);
        Assert.Contains("extraction committed, owner=1, receipt=True", output);
    }

    [Fact]
    public void J6_ReturnByClickFillsTheLowestEmptySlotAndByDragTheChosenOne()
    {
        // Two are taken, then clicking hotbar slot 1 at (915, 60) sends its cigarette back to 794,
        // the lowest empty pack slot. Slot 2's cigarette is then dragged onto 1126.
        string output = Play(Pack + "; " + Open + "; " + TakeFirst + "; mouse 877 502; click; wait 0.3; mouse 915 60; click; wait 0.3; state; "
            + "mouse 1005 60; down; mouse 900 300; mouse 1126 502; up; wait 0.3; state");
        string[] states = States(output);
        Assert.Contains("hotbar: [0*] Cibarettes (icon) | [1] - | [2] Cibarka (icon) | [3] -", states[0]);
        Assert.Contains("Cigarette icon at (794, 502) size 46x28 |", states[0]);
        Assert.Contains("Cigarette icon at (877, 502) size 45x28 hidden", states[0]);
        Assert.Contains("DropToiletPaper on ralreria.lethalsmoking.pack.v1(Clone)", states[0]);
        // Slot 5 is full, so the dragged cigarette is refused and stays in the hotbar.
        Assert.Contains("[2] Cibarka (icon)", states[1]);
    }

    [Fact]
    public void J7_PackWithTwoTakenLoadsWithThree()
    {
        // Both runs share one game directory, so the second run loads what the first saved.
        string game = NewGame();
        Play(Pack + "; " + Open + "; " + TakeFirst + "; mouse 877 502; click; wait 0.3; " + CloseMark + "; save", gameDir: game);
        string output = Play("load; wait 0.2; grab Cibarettes; wait 0.2; " + Open + "; state", gameDir: game);
        string state = States(output)[0];
        Assert.Contains("Loaded 3 items", output);
        Assert.Contains("Cigarette icon at (794, 502) size 46x28 hidden", state);
        Assert.Contains("Cigarette icon at (877, 502) size 45x28 hidden", state);
        // After loading, 794 and 877 are still taken while 1126 is present.
        Assert.Contains("Cigarette icon at (1126, 502) size 46x28 |", state);
    }
}
