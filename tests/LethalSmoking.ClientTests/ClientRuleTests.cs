/*
 * Drives the client-side rules with hand-built host packets. Deliver writes a kind byte, a zero
 * ulong and a body, passes the bytes to NetworkManager.Deliver and runs one frame. Spawn and Named
 * build on Deliver to create network objects and send named messages. The constructor connects
 * only once, and every later test reuses that connection because the class shares the World
 * collection. Each test puts back the slots, health and round flags it changed, so the next test
 * starts from the same world.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LethalSmoking.Items;
using LethalSmoking.Smoking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static LethalSmoking.Tests.World;

namespace LethalSmoking.Tests;

/// <summary>
/// The plug-in on a client: what the host would send arrives as packets in the netcode stand-in's
/// own wire format, so the client-side rules run as the netcode hands them on.
/// </summary>
[Collection("World")]
public class ClientRuleTests
{
    /// <summary>
    /// The byte written at the head of every packet; these four kinds are the only ones this class
    /// sends.
    /// </summary>
    private enum Kind : byte { Welcome = 1, Spawn = 2, Variable = 4, Named = 7 }
    /// <summary>
    /// Self is this client's player object id and Host the host's. The constructor spawns them with
    /// owners 1 and 0.
    /// </summary>
    private const ulong Self = 2, Host = 1;

    public ClientRuleTests(World world)
    {
        // The World outlives a single test, so only the first instance sends the welcome and
        // spawns the two players; later instances return here.
        if (NetworkManager.Singleton.IsConnectedClient) return;
        Deliver(Kind.Welcome, w => { w.Write(1UL); w.Write(0d); });
        // The host's player is object 1 owned by client 0, and this client's player is object 2
        // owned by client 1.
        Spawn("Player", Host, 0, true);
        Spawn("Player", Self, 1, true);
    }

    private static void Deliver(Kind kind, Action<BinaryWriter> body)
    {
        var stream = new MemoryStream();
        // The writer is disposed before ToArray so all bytes are flushed; MemoryStream.ToArray
        // still works after the stream is closed.
        using (var writer = new BinaryWriter(stream)) { writer.Write((byte)kind); writer.Write(0UL); body(writer); }
        NetworkManager.Deliver(stream.ToArray());
        // One frame gives the netcode time to dispatch the packet before the caller checks its
        // effect.
        Frames(1);
    }

    private static void Spawn(string prefab, ulong id, ulong owner, bool player, params ulong[] variables) => Deliver(Kind.Spawn, w =>
    {
        // The prefab is looked up by name. A missing name throws a NullReferenceException here
        // rather than failing an assertion.
        w.Write(NetworkManager.Prefabs.Find(p => p.name == prefab)!.GetComponent<NetworkObject>().GlobalObjectIdHash);
        w.Write(id); w.Write(owner); w.Write(player); w.Write(false);
        foreach (float f in new[] { 0f, 0, 0, 0, 0, 0, 1 }) w.Write(f);
        // Each network variable is written as its length, 8 for a ulong, followed by the value.
        foreach (ulong value in variables) { w.Write(8); w.Write(value); }
    });

    private static void Named(string name, params object[] values) => Deliver(Kind.Named, w =>
    {
        var payload = new MemoryStream();
        // Each value is encoded by its runtime type, and any other type is skipped without error.
        // Callers must pass exact literals such as 1UL or (byte)33, because a plain 1 is written
        // as an int.
        using (var body = new BinaryWriter(payload))
            foreach (object value in values)
                switch (value) { case ulong u: body.Write(u); break; case int i: body.Write(i); break; case float f: body.Write(f); break; case byte b: body.Write(b); break; case uint u: body.Write(u); break; }
        byte[] bytes = payload.ToArray();
        // The name goes out as a BinaryWriter length-prefixed string, followed by the payload's
        // byte count and the payload itself.
        w.Write(name); w.Write(bytes.Length); w.Write(bytes);
    });

    /// <summary>
    /// Slot 1 is filled with a walkie-talkie before the cigarette spawns owned by this client with
    /// variables Self and 1. After 0.3 s the cigarette must still be waiting: not grabbable, and
    /// the walkie-talkie still in slot 1.
    /// </summary>
    private static CigaretteProp PocketIntoBusySlot(ulong id)
    {
        var walkie = UnityEngine.Object.Instantiate(NetworkManager.Prefabs.Find(p => p.name == "Walkie-talkie")!).GetComponent<GrabbableObject>();
        Player.ItemSlots[1] = walkie;
        Spawn("ralreria.lethalsmoking.cigarette.v1", id, 1, false, Self, 1);
        var cigarette = (CigaretteProp)NetworkManager.Singleton.SpawnManager.SpawnedObjects[id].GetComponent<GrabbableObject>();
        Wait(.3f);
        Assert.False(cigarette.grabbable);
        Assert.Same(walkie, Player.ItemSlots[1]);
        return cigarette;
    }

    [Fact]
    public void PocketWaitsForABusySlotThenConfirms()
    {
        // Drains the packets queued so far, so the receipt check below sees only what this test
        // sent.
        NetworkManager.TakeOutgoing();
        CigaretteProp cigarette = PocketIntoBusySlot(20);
        // Freeing the slot lets the waiting pocket go through within the next 0.2 s.
        Player.ItemSlots[1] = null;
        Wait(.2f);
        Assert.Same(cigarette, Player.ItemSlots[1]);
        Assert.True(cigarette.isPocketed);
        // The receipt is found by searching the raw packet bytes, read as UTF-8, for the message
        // name.
        Assert.Contains(NetworkManager.TakeOutgoing(), packet => Encoding.UTF8.GetString(packet.Data).Contains("cigarette.receipt"));
        Player.ItemSlots[1] = null;
    }

    [Fact]
    public void PocketGivesTheItemBackWhenTheHostClearsIt()
    {
        CigaretteProp cigarette = PocketIntoBusySlot(21);
        // A variable update for object 21 carries ints 0 and 1, then an 8-byte ulong.MaxValue.
        // After it the cigarette must be grabbable and visible again, and absent from slot 1.
        Deliver(Kind.Variable, w => { w.Write(21UL); w.Write(0); w.Write(1); w.Write(8); w.Write(ulong.MaxValue); });
        Assert.True(cigarette.grabbable);
        Assert.True(cigarette.GetComponentInChildren<MeshRenderer>().enabled);
        Assert.NotSame(cigarette, Player.ItemSlots[1]);
        Player.ItemSlots[1] = null;
    }

    [Fact]
    public void ExpeditionNewsHurtsOnlyForANewCigaretteOfYourOwn()
    {
        // Expedition news is only acted on outside the ship phase; the flag and health are
        // restored at the end.
        StartOfRound.Instance.inShipPhase = false;
        const string news = "ralreria.lethalsmoking.expedition.v2";
        // Catching up on earlier cigarettes, as a joining client does, caps without hurting.
        Named(news, Self, 1UL, 1, .95f, 0);
        Named(news, Host, 0UL, 3, .85f, 0);
        // Both catch-up messages carry 0 damage, so health stays 100. The cap becomes .95 for Self
        // and .85 for the host's player.
        Assert.Equal((100, .95f), (Player.health, ExpeditionEffects.StaminaCap(Player)));
        Assert.Equal(.85f, ExpeditionEffects.StaminaCap(StartOfRound.Instance.allPlayerScripts.First(p => p.actualClientId == 0)));
        // A new message for Self with 5 damage takes health from 100 to 95 and lowers the cap to
        // .9.
        Named(news, Self, 1UL, 2, .9f, 5);
        Assert.Equal((95, .9f), (Player.health, ExpeditionEffects.StaminaCap(Player)));
        // Repeating index 2 and sending the older index 1, both with damage, change nothing:
        // health stays 95 and the cap .9.
        Named(news, Self, 1UL, 2, .9f, 5);
        Named(news, Self, 1UL, 1, .95f, 5);
        Assert.Equal((95, .9f), (Player.health, ExpeditionEffects.StaminaCap(Player)));
        // The sprint meter is held at or below the cap.
        Assert.True(Player.sprintMeter <= .9f);
        StartOfRound.Instance.inShipPhase = true;
        Player.health = 100;
    }

    [Fact]
    public void SnapshotWithTooManyVolumesIsRefused()
    {
        const string snapshot = "ralreria.lethalsmoking.ambient.v1";
        // One volume is a uint key, six floats and a byte.
        object[] Volume(uint key) => new object[] { key, 0f, 1f, 0f, 2f, 2f, 2f, (byte)200 };
        // A count of 33 with 33 volumes is refused as a whole, so no fog volume appears at all.
        Named(snapshot, new object[] { (byte)33 }.Concat(Enumerable.Range(0, 33).SelectMany(i => Volume((uint)i + 1))).ToArray());
        Wait(1);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<LocalVolumetricFog>());
        // The same volume format sent with a count of 1 is accepted, which shows the count alone
        // caused the refusal.
        Named(snapshot, new object[] { (byte)1 }.Concat(Volume(5)).ToArray());
        Wait(1);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<LocalVolumetricFog>());
    }
}
