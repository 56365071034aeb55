/*
 * Exercises AmbientSmokeField and AmbientSmokeManager directly, plus the menu's input handling,
 * inside the shared World so the ship's colliders are present for the casts. Deposit returns the
 * index of the area it joined or created, or -1. Advance takes an absolute second, not a step.
 */
using System.Linq;
using LethalSmoking.Smoking;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LethalSmoking.Tests.World;

namespace LethalSmoking.Tests;

[Collection("World")]
public class AmbientRuleTests
{
    /// <summary>
    /// The layers that the Deposit and Fit casts test against.
    /// </summary>
    private static readonly int Mask = LayerMask.GetMask("Default", "Room", "Colliders");

    [Fact]
    public void DepositJoinsTheNearestAreaOfTheSameShelterHeightAndRoom()
    {
        var field = new AmbientSmokeField();
        Vector3 start = new(0, 1, 0);
        Assert.Equal(0, field.Deposit(start, true, .5f, false, 0, Mask));
        // One up and one across still joins area 0. Six along x makes area 1, the same spot
        // unsheltered makes area 2, and 1.5 m higher with shelter makes area 3.
        Assert.Equal(0, field.Deposit(start + new Vector3(1, 1, 0), true, .5f, false, 0, Mask));
        Assert.Equal(1, field.Deposit(start + new Vector3(6, 0, 0), true, .5f, false, 0, Mask));
        Assert.Equal(2, field.Deposit(start, false, .5f, false, 0, Mask));
        Assert.Equal(3, field.Deposit(start + Vector3.up * 1.5f, true, .5f, false, 0, Mask));
        // The ship's partition at x = 3 stands between 2.5 and 3.5.
        Assert.Equal(4, field.Deposit(new Vector3(3.5f, 1, 6.5f), true, .5f, false, 0, Mask));
        // A deposit of zero amount creates nothing and returns -1.
        Assert.Equal(-1, new AmbientSmokeField().Deposit(start, true, 0, false, 0, Mask));
        var test = new AmbientSmokeField();
        // With the fourth argument true, a .5 deposit has density .1 after Advance(1).
        test.Deposit(start, true, .5f, true, 0, Mask);
        test.Advance(1);
        Assert.Equal(.1f, test.Areas[0].Density, 3);
    }

    [Theory]
    [InlineData(false, 37, 62)]
    [InlineData(true, 63, 88)]
    public void SmokeClearsInItsWindowAndShelterKeepsItLonger(bool sheltered, int stillThere, int gone)
    {
        var field = new AmbientSmokeField();
        field.Deposit(Vector3.zero, sheltered, 1, false, 0, Mask);
        // Advance gets each second from 1 upward once. Unsheltered smoke stays above .05 through
        // second 37, stays active through 61 and ends at 62; sheltered smoke lasts until 88.
        for (int second = 1; second <= stillThere; second++) field.Advance(second);
        Assert.True(field.Areas[0].Density > .05f);
        for (int second = stillThere + 1; second < gone; second++) field.Advance(second);
        Assert.True(field.Areas[0].Active);
        field.Advance(gone);
        Assert.False(field.Areas[0].Active);
    }

    [Fact]
    public void FitStopsShortOfAWallAndDensityThinsTheFog()
    {
        // In open space the fitted box is 4.24 wide. Centred at x = 2, the partition at x = 3
        // limits its far side to between 2.8 and 2.9.
        Bounds open = AmbientSmokeManager.Fit(new Vector3(0, 1, 0), new Vector3(2, .5f, 2), Mask);
        Assert.Equal(4.24f, open.size.x, 2);
        Bounds walled = AmbientSmokeManager.Fit(new Vector3(2, 1, 0), new Vector3(2, .5f, 2), Mask);
        Assert.InRange(walled.max.x, 2.8f, 2.9f);
        // Density 1 gives a mean free path of 1, and density .5 gives 3.42, so thinner smoke lets
        // the view reach further.
        Assert.Equal(1f, AmbientSmokeManager.MeanFreePath(1), 3);
        Assert.Equal(3.42f, AmbientSmokeManager.MeanFreePath(.5f), 2);
    }

    [Fact]
    public void ClosingTheMenuRestoresOnlyKeysThePanelTurnedOff()
    {
        Reset();
        InputActionAsset stock = InputSystem.actions;
        // Encodes each action of the first map as + for enabled or - for disabled, in map order.
        string Enabled() => string.Concat(stock.actionMaps[0].actions.Select(a => a.enabled ? '+' : '-'));
        string before = Enabled();
        // Opening the keybind panel disables all ten actions. Closing it must restore the exact
        // earlier pattern, which already had one action off.
        Play("menu; keybinds; wait 0.1");
        Assert.Equal("----------", Enabled());
        Play("menu");
        Assert.Equal(before, Enabled());
        Assert.Contains('-', before);
        Play("menu; keybinds; wait 0.1");
        // Swapping in a new asset while the panel is open means closing it must leave the old
        // asset's actions all disabled.
        InputSystem.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        InputSystem.actions.AddActionMap("Movement");
        Play("menu");
        Assert.Equal("----------", Enabled());
        // Puts back the stock asset with UseUtilitySlot off, which is the state the other tests
        // expect.
        InputSystem.actions = stock;
        stock.Enable();
        stock.FindAction("UseUtilitySlot").Disable();
    }
}
