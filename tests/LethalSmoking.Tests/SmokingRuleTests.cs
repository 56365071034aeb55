/*
 * Checks the smoking rules against the shared running game: burn and ash arithmetic on a bare
 * SmokingState, the smoke ribbon's world-space rise, inhale sequencing, teardown on death, the
 * host's checks on Start and Stop requests, cough clip fallback, and the weight and stamina
 * effects of expeditions. Tests that need a lit cigarette go through Light, which clears the world
 * with Reset and replays launcher commands with Play. Tests that change shared player, config or
 * static audio state put it back before they end, because every test in the collection sees the
 * same game.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalSmoking.Items;
using LethalSmoking.Smoking;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static LethalSmoking.Tests.World;

namespace LethalSmoking.Tests;

[Collection("World")]
public class SmokingRuleTests
{
    /// <summary>
    /// Launcher script that buys and grabs a cigarette and ends with slot 1 selected, so the
    /// cigarette is in hand; Light and the refusal test both build on it.
    /// </summary>
    private const string HoldCigarette = "buy Cibarettes; wait 0.2; grab Cibarettes; wait 0.2; click; wait 0.4; mouse 794 502; click; wait 0.3; mouse 1140 532; click; wait 0.3; slot 1; wait 0.2";

    private static SmokingSession Light()
    {
        Reset();
        // Pressing and releasing j while holding lights the cigarette, and the session is then
        // looked up for the local player.
        Play(HoldCigarette + "; press j; release j; wait 0.1");
        return SmokingProtocol.For(Player);
    }

    [Fact]
    public void BurnIsLinearFromTheLastChangeAndAshDropsInWholeAmounts()
    {
        // Trace: from ChangedAt 10 to 40 is 30 s at 1/300 per second, so .8 falls to .7; a time
        // before ChangedAt leaves .8 untouched; the inhaled amount is zero until the phase is
        // Inhaling, and then 2 s at .1 gives .2.
        var state = new SmokingState { ChangedAt = 10, Remaining = .8f, PassiveRate = 1 / 300f, InhaleRate = .1f, AshDropThreshold = .5f, AshDropAmount = .25f };
        Assert.Equal(.7f, state.RemainingAt(40), 3);
        Assert.Equal(.8f, state.RemainingAt(5), 3);
        Assert.Equal(0f, state.InhaledAt(12));
        state.Phase = SmokingPhase.Inhaling;
        Assert.Equal(.2f, state.InhaledAt(12), 3);
        // Remaining never goes below zero, however late the time asked for.
        Assert.Equal(0f, state.RemainingAt(100));
        state.AshAt(0, out int dropped, out float length);
        Assert.Equal(2, dropped);
        Assert.Equal(.0205f, length, 4);
        state.AshAt(.5f, out dropped, out length);
        Assert.Equal((0, .0305f), (dropped, length), new Tolerance());
        // In the Finishing phase the cigarette reads as spent even at the moment of its last
        // change.
        state.Phase = SmokingPhase.Finishing;
        Assert.Equal(0f, state.RemainingAt(10));
    }

    /// <summary>
    /// Compares the int exactly and the float within 1e-4; the hash uses only the int, so tuples
    /// counted as equal always hash alike.
    /// </summary>
    private sealed class Tolerance : IEqualityComparer<(int, float)>
    {
        public bool Equals((int, float) a, (int, float) b) => a.Item1 == b.Item1 && Mathf.Abs(a.Item2 - b.Item2) < 1e-4f;
        public int GetHashCode((int, float) value) => value.Item1;
    }

    [Fact]
    public void SmokeTrailRisesInTheWorldUnderARotatedScaledParent()
    {
        var parent = new GameObject("Tilted mount").transform;
        // A 90 degree turn about Z points the parent's local up along world X, so smoke rising in
        // local space would fail the x check below.
        parent.SetPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(0, 0, 90));
        parent.localScale = Vector3.one * 2;
        SmokeRibbon ribbon = SmokeRibbon.Create(parent);
        for (int frame = 0; frame < 60; frame++) ribbon.Track(parent.position, new Vector3(1, 2, 1), 0, 1, 1 / 60f);
        Mesh mesh = Get<Mesh>(ribbon, "mesh");
        // Only vertices referenced by triangles are taken, moved to world space and measured from
        // the mount.
        Vector3[] drawn = mesh.triangles.Select(index => ribbon.transform.TransformPoint(mesh.vertices[index]) - parent.position).ToArray();
        Assert.True(drawn.Max(offset => offset.y) > .2f);
        Assert.True(drawn.Max(offset => Mathf.Abs(offset.x)) < .1f);
        Object.Destroy(parent.gameObject);
    }

    [Fact]
    public void InhaleTakesOnlyNewerSequencesAndRealPhaseChanges()
    {
        SmokingSession session = Light();
        // Sequence 0 is refused, 5 is accepted, 6 is newer but repeats the inhaling phase, 4 is
        // older, and only 7 is both newer and a real change.
        Assert.False(session.SetInhale(true, 0));
        Assert.True(session.SetInhale(true, 5));
        Assert.False(session.SetInhale(true, 6));
        Assert.False(session.SetInhale(false, 4));
        Assert.True(session.SetInhale(false, 7));
    }

    [Fact]
    public void DeathEndsTheSession()
    {
        Light();
        Play("die; wait 0.2");
        Assert.Null(SmokingProtocol.For(Player));
        Assert.DoesNotContain(NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values, o => o.GetComponent<SmokingSession>());
        // Restores the local player, which every later test in the collection shares.
        Player.isPlayerDead = false;
        Player.isPlayerControlled = true;
        Player.health = 100;
    }

    [Fact]
    public void HostRefusesACigaretteNotInTheSendersHand()
    {
        Reset();
        // Switching to slot 0 leaves the cigarette in slot 1, pocketed rather than held.
        Play(HoldCigarette + "; slot 0; wait 0.2");
        var pocketed = (CigaretteProp)Player.ItemSlots[1];
        Assert.Equal(SmokingProtocol.Dispatch.Refused, SmokingProtocol.Send(Player, pocketed.NetworkObjectId, SmokingProtocol.Action.Start, 0));
        Assert.Equal(SmokingProtocol.Dispatch.Refused, SmokingProtocol.Send(Player, Player.ItemSlots[0].NetworkObjectId, SmokingProtocol.Action.Start, 0));
        Play("slot 1; wait 0.2");
        // Even once held, a Stop is refused while no session is running.
        Assert.Equal(SmokingProtocol.Dispatch.Refused, SmokingProtocol.Send(Player, pocketed.NetworkObjectId, SmokingProtocol.Action.Stop, 0));
        // With client 7 as owner the sender no longer owns the cigarette, so Start is refused
        // until ownership returns to client 0; a second Start after that is refused because it is
        // already lit.
        pocketed.NetworkObject.ChangeOwnership(7);
        Assert.Equal(SmokingProtocol.Dispatch.Refused, SmokingProtocol.Send(Player, pocketed.NetworkObjectId, SmokingProtocol.Action.Start, 0));
        pocketed.NetworkObject.ChangeOwnership(0);
        Assert.Equal(SmokingProtocol.Dispatch.Accepted, SmokingProtocol.Send(Player, pocketed.NetworkObjectId, SmokingProtocol.Action.Start, 0));
        Assert.Equal(SmokingProtocol.Dispatch.Refused, SmokingProtocol.Send(Player, pocketed.NetworkObjectId, SmokingProtocol.Action.Start, 0));
    }

    [Fact]
    public void CoughFallsBackToAnyRecording()
    {
        Assert.Null(SmokingAudio.Cough(0));
        Assert.Equal("cough_recorded2", SmokingAudio.Cough(3)!.name);
        // Reaches the private static clip table by reflection; the removed clip is put back
        // because the table is shared by every test.
        var clips = (Dictionary<string, AudioClip>)typeof(SmokingAudio).GetField("Clips", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        AudioClip second = clips["cough_recorded2"];
        clips.Remove("cough_recorded2");
        Assert.Equal("cough_recorded0", SmokingAudio.Cough(3)!.name);
        clips["cough_recorded2"] = second;
    }

    [Fact]
    public void WeightReliefPeaksAtThreeCigarettesAndTheCapStopsAtZero()
    {
        Reset();
        // Bind with the same section and key returns the plug-in's existing entry, so setting its
        // value changes the live penalty.
        ConfigEntry<float> penalty = Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("Expedition Effects (Host)", "MaxStaminaPenaltyPerCigarette", .05f);
        penalty.Value = .3f;
        Play("land; wait 0.1");
        var relief = new List<float> { ExpeditionEffects.WeightReduction(Player) };
        for (int cigarette = 1; cigarette <= 9; cigarette++)
        {
            Player.health = 100;
            ExpeditionEffects.Complete(Player);
            relief.Add(ExpeditionEffects.WeightReduction(Player));
        }
        // Relief, rounded to two decimals, rises by .05 from .15 to .3 at three cigarettes, then
        // falls by .05 to zero at nine.
        Assert.Equal(new[] { .15f, .2f, .25f, .3f, .25f, .2f, .15f, .1f, .05f, 0f }, relief.Select(r => System.MathF.Round(r * 100) / 100));
        // Nine cigarettes at .3 each would take more than the whole cap, so the cap stops at zero
        // and the sprint meter follows it down.
        Assert.Equal(0f, ExpeditionEffects.StaminaCap(Player));
        Assert.Equal(0f, Player.sprintMeter);
        // A second player for a fake client 7 shows that one cigarette lowers the cap to 1 - .3 =
        // .7 and that disconnecting restores it to 1.
        NetworkManager.Singleton.ConnectedClients[7] = new NetworkClient { ClientId = 7 };
        var other = Object.Instantiate(Player.gameObject).GetComponent<NetworkObject>();
        other.SpawnAsPlayerObject(7);
        var leaver = other.GetComponent<GameNetcodeStuff.PlayerControllerB>();
        ExpeditionEffects.Complete(leaver);
        Assert.Equal(.7f, ExpeditionEffects.StaminaCap(leaver), 3);
        NetworkManager.Singleton.DisconnectClient(7);
        Assert.Equal(1f, ExpeditionEffects.StaminaCap(leaver));
        // Going into orbit puts the local player's cap back to 1.
        Play("orbit; wait 0.1");
        Assert.Equal(1f, ExpeditionEffects.StaminaCap(Player));
        penalty.Value = .05f;
        Player.health = 100;
    }
}
