/*
 * Calls the pack's host rules directly. HandleRequest takes a sender, the revision the sender saw,
 * an action, two slot numbers and an item id, and returns a Result. Revision reads the pack's
 * "state" network variable by name, and every request after a change must pass the new value.
 */
using LethalSmoking.Items;
using Unity.Netcode;
using UnityEngine.InputSystem;
using Xunit;
using static LethalSmoking.Tests.World;
using Result = LethalSmoking.Items.PackProtocol.Result;
using Action = LethalSmoking.Items.PackProtocol.Action;

namespace LethalSmoking.Tests;

[Collection("World")]
public class ItemRuleTests
{
    /// <summary>
    /// Buys the pack, grabs it and clicks it open.
    /// </summary>
    private const string OpenPack = "buy Cibarettes; wait 0.2; grab Cibarettes; wait 0.2; click; wait 0.4";

    private static ulong Revision(PackProp pack) => Get<NetworkVariable<ulong>>(pack, "state").Value;

    [Fact]
    public void BindingLabelFollowsTheDeviceInUse()
    {
        var discard = new InputAction("Discard", InputActionType.Button, "<Keyboard>/g");
        discard.AddBinding("<XInputController>/buttonEast");
        Assert.Equal("G", CigaretteProp.BindingLabel(discard, false));
        Assert.Equal("B", CigaretteProp.BindingLabel(discard, true));
        Assert.Equal("", CigaretteProp.BindingLabel(new InputAction("Look", InputActionType.Value, "<Mouse>/leftButton"), true));
        Assert.Equal("", CigaretteProp.BindingLabel(null, false));
    }

    [Fact]
    public void HostAnswersStaleStrangersFullHotbarsAndWrongCigarettes()
    {
        Reset();
        Play(OpenPack);
        PackProp pack = Find<PackProp>();
        ulong now = Revision(pack);
        // A revision 0x40 behind is OutOfDate, and sender 1, who does not hold the pack, is
        // Unavailable.
        Assert.Equal(Result.OutOfDate, pack.HandleRequest(0, now - 0x40, Action.Take, 0, -1, 0));
        Assert.Equal(Result.Unavailable, pack.HandleRequest(1, now, Action.Take, 0, -1, 0));
        // Slot 0 of the hotbar holds the pack itself, so the take is refused; with 1 it goes
        // through.
        Assert.Equal(Result.Unavailable, pack.HandleRequest(0, now, Action.Take, 0, 0, 0));
        Assert.Equal(Result.Changed, pack.HandleRequest(0, now, Action.Take, 0, 1, 0));
        // Hotbar slot 1 now holds the taken cigarette, so another take into it is Full.
        Assert.Equal(Result.Full, pack.HandleRequest(0, Revision(pack), Action.Take, 1, 1, 0));
        var cigarette = (CigaretteProp)Player.ItemSlots[1];
        // Returning the pack's own id, or a used-up cigarette, is InvalidItem.
        Assert.Equal(Result.InvalidItem, pack.HandleRequest(0, Revision(pack), Action.Return, 0, 1, pack.NetworkObjectId));
        cigarette.itemUsedUp = true;
        Assert.Equal(Result.InvalidItem, pack.HandleRequest(0, Revision(pack), Action.Return, 0, 1, cigarette.NetworkObjectId));
        cigarette.itemUsedUp = false;
        Assert.Equal(Result.Full, pack.HandleRequest(0, Revision(pack), Action.Return, 1, 1, cigarette.NetworkObjectId));
        Assert.Equal(Result.Changed, pack.HandleRequest(0, Revision(pack), Action.Take, 1, 2, 0));
        Assert.Equal(Result.Changed, pack.HandleRequest(0, Revision(pack), Action.Take, 2, 3, 0));
        Assert.Equal(Result.Full, pack.HandleRequest(0, Revision(pack), Action.Take, 3, -1, 0));
        // Takes from pack slots 0, 1 and 2 clear those bits and leave 0b11000; slots 3 and 4
        // remain.
        Assert.Equal(0b11000, pack.Mask);
    }

    [Fact]
    public void SaveTagKeepsTheMaskAndUntaggedDataLoadsAFullPack()
    {
        Reset();
        Play(OpenPack + "; mouse 794 502; click; wait 0.3");
        PackProp pack = Find<PackProp>();
        // Taking the cigarette at 794 clears bit 0, so the saved value is the tag with 0b11110.
        Assert.Equal(0x4C530200 | 0b11110, pack.GetItemDataToSave());
        pack.LoadItemSaveData(0x4C530200 | 0b00101);
        Assert.Equal(0b00101, pack.Mask);
        // Without the tag in the high bits the saved mask is ignored and the pack loads full.
        pack.LoadItemSaveData(0b00011);
        Assert.Equal(0b11111, pack.Mask);
    }

    [Fact]
    public void RejectedOpeningIsRetriedUnlessTheHotbarIsFull()
    {
        Reset();
        Play("buy Cibarettes; wait 0.2; grab Cibarettes; wait 0.2");
        PackProp pack = Find<PackProp>();
        foreach (Result result in new[] { Result.Full, Result.OutOfDate })
        {
            // Forces the pack into a pending request 9 that wants the menu open and has retries
            // left. OnRejected is then given the matching id.
            Set(pack, "pendingRequest", (uint?)9);
            Set(pack, "wantsOpen", true);
            Set(pack, "openRetries", 2);
            pack.OnRejected(9, result);
            Wait(0.5f);
            // Full gives up, so the menu stays closed, while OutOfDate retries and opens it within
            // 0.5 s.
            Assert.Equal(result != Result.Full, Player.inSpecialMenu);
        }
    }

    [Fact]
    public void UnconfirmedTakeByAClientIsRolledBack()
    {
        Reset();
        NetworkManager manager = NetworkManager.Singleton;
        // Adds client 7 and spawns a copy of the player 2 m away as its player object, then hands
        // it the pack.
        manager.ConnectedClients[7] = new NetworkClient { ClientId = 7 };
        var other = UnityEngine.Object.Instantiate(Player.gameObject, new UnityEngine.Vector3(2, 0, 0), UnityEngine.Quaternion.identity);
        other.GetComponent<NetworkObject>().SpawnAsPlayerObject(7);
        var reader = other.GetComponent<GameNetcodeStuff.PlayerControllerB>();
        Play("buy Cibarettes; wait 0.2");
        PackProp pack = Find<PackProp>();
        pack.NetworkObject.ChangeOwnership(7);
        reader.GrabObjectClientRpc(true, pack.NetworkObject);
        Assert.Equal(Result.Changed, pack.HandleRequest(7, Revision(pack), Action.Open, -1, -1, 0));
        // The take for client 7 is Pending, but the cigarette already sits in the reader's slot 1.
        Assert.Equal(Result.Pending, pack.HandleRequest(7, Revision(pack), Action.Take, 0, -1, 0));
        Assert.IsType<CigaretteProp>(reader.ItemSlots[1]);
        // With no receipt from client 7 after 7.2 s, the take is undone: the pack is full again
        // and the slot is empty.
        Wait(7.2f);
        Assert.Equal(0b11111, pack.Mask);
        Assert.True(reader.ItemSlots[1] == null);
        // Removes client 7 so later tests see only the two original players.
        other.GetComponent<NetworkObject>().Despawn();
        manager.ConnectedClients.Remove(7);
    }
}
