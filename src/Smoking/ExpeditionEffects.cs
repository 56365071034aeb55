/*
 * Tracks, per spawned player object, how many cigarettes were finished this expedition, and turns
 * that count into a stamina cap and a carry-weight reduction. The server counts completions in
 * Complete and sends the updated record to each client over a named message. It applies damage and
 * the stamina clamp itself when the host owns that player. Clients accept records in Receive and
 * apply damage only for their own player. Bind must run before any network use. Unbind and
 * ReturnedToOrbit both clear the records.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalSmoking.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalSmoking.Smoking;

internal static class ExpeditionEffects
{
    private const string Message = "ralreria.lethalsmoking.expedition.v2";
    /// <summary>
    /// Two ulongs (8 bytes each) plus the completed count, cap and damage (4 bytes each) make 28
    /// bytes, so Send and Receive must keep the same field order.
    /// </summary>
    private const int WireSize = 28;
    private static NetworkManager network;
    private static CustomMessagingManager messages;
    private static Settings settings;
    /// <summary>
    /// Keyed by the player's network object id; each record also stores the owning client id, so a
    /// reused object id for another client starts fresh.
    /// </summary>
    private static readonly Dictionary<ulong, Record> Records = new();
    private static readonly System.Random CoughRandom = new();

    internal static float CoughChance => ValidFraction(settings.CoughChanceOnSmokingCompleted.Value, .2f, 1);

    /// <summary>
    /// Returns 0 for no cough, otherwise 1, 2 or 3, because the upper bound of Next is exclusive.
    /// </summary>
    internal static byte RollCough() => CoughRandom.NextDouble() < CoughChance ? (byte)CoughRandom.Next(1, 4) : (byte)0;

    internal static void Initialize(Settings configuration) => settings = configuration;

    internal static void Bind(NetworkManager manager, CustomMessagingManager messaging)
    {
        // Clears any earlier binding first, so rebinding never registers the handler or callbacks
        // twice.
        Unbind();
        network = manager;
        messages = messaging;
        messages.RegisterNamedMessageHandler(Message, Receive);
        manager.OnClientDisconnectCallback += Disconnected;
        if (manager.IsServer) manager.OnClientConnectedCallback += SyncClient;
    }

    internal static void Unbind()
    {
        if (network)
        {
            network.OnClientConnectedCallback -= SyncClient;
            network.OnClientDisconnectCallback -= Disconnected;
        }
        messages?.UnregisterNamedMessageHandler(Message);
        network = null;
        messages = null;
        Records.Clear();
    }

    internal static float WeightReduction(PlayerControllerB player)
    {
        Record record = Get(player.NetworkObjectId, player.actualClientId, false);
        // Efficiency peaks at the third cigarette and falls off on both sides: 0 completed gives 3
        // (0.15), 3 gives 6 (0.30), and 9 or more gives 0.
        int efficiency = Mathf.Max(0, 6 - Mathf.Abs((record?.Completed ?? 0) - 3));
        return .05f * efficiency;
    }

    private static float ValidFraction(float value, float fallback, float maximum) =>
        !float.IsNaN(value) && !float.IsInfinity(value) ? Mathf.Clamp(value, 0, maximum) : fallback;

    internal static float StaminaCap(PlayerControllerB player) =>
        Get(player.NetworkObjectId, player.actualClientId, false)?.StaminaCap ?? 1;

    private static Record Get(ulong id, ulong owner, bool create)
    {
        // A stored record with a different owner counts as absent; with create set, a fresh record
        // overwrites it.
        if (Records.TryGetValue(id, out Record record) && record.Owner == owner) return record;
        if (!create) return null;
        record = new Record { Owner = owner };
        Records[id] = record;
        return record;
    }

    private static bool OnExpedition => StartOfRound.Instance && !StartOfRound.Instance.inShipPhase;

    internal static void Complete(PlayerControllerB player)
    {
        // Only the server counts completions, and only outside the ship phase and for a living
        // player.
        if (!network || !network.IsServer || !OnExpedition || !SmokingProtocol.IsAlive(player)) return;
        ulong id = player.NetworkObjectId;
        Record record = Get(id, player.actualClientId, true);
        record.Completed++;
        float penalty = ValidFraction(settings.MaxStaminaPenaltyPerCigarette.Value, .05f, 1);
        // With a 0.05 penalty, four completions give a cap of 0.8, and twenty or more give 0.
        record.StaminaCap = Mathf.Clamp01(1 - record.Completed * penalty);
        int damage = settings.DamagePerCompletedCigarette.Value;
        Broadcast(id, record, damage);
        // Broadcast skips the server's own client id, so the host's player gets its effects here
        // instead.
        if (player.IsOwner) ApplyCompletion(player, record.StaminaCap, damage);
    }

    internal static void ReturnedToOrbit()
    {
        if (Records.Count == 0) return;
        Records.Clear();
        PlayerControllerB player = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (SmokingProtocol.IsAlive(player)) player.sprintMeter = 1;
    }

    private static void ApplyCompletion(PlayerControllerB player, float cap, int damage)
    {
        if (!SmokingProtocol.IsAlive(player)) return;
        player.sprintMeter = Mathf.Min(player.sprintMeter, cap);
        if (damage == 0) return;
        // When the hit would reach current health, criticallyInjured is set around the
        // DamagePlayer call. The finally clears it again only if it was set here and the player is
        // still alive, even if DamagePlayer throws.
        bool protectHealth = player.health <= damage && !player.criticallyInjured;
        if (protectHealth) player.criticallyInjured = true;
        try { player.DamagePlayer(damage); }
        finally { if (protectHealth && !player.isPlayerDead) player.criticallyInjured = false; }
    }

    private static void Broadcast(ulong id, Record record, int damage)
    {
        var clients = network.ConnectedClientsIds;
        for (int index = 0; index < clients.Count; index++)
        {
            ulong client = clients[index];
            // Only the player's owner receives the damage value; other clients get 0, so they
            // update the record without applying anything.
            if (client != NetworkManager.ServerClientId) Send(client, id, record, client == record.Owner ? damage : 0);
        }
    }

    private static void SyncClient(ulong client)
    {
        if (client == NetworkManager.ServerClientId || !OnExpedition) return;
        // A client that connects mid-expedition receives every current record with zero damage, so
        // it learns the caps without taking hits.
        foreach (KeyValuePair<ulong, Record> item in Records) Send(client, item.Key, item.Value, 0);
    }

    private static void Send(ulong client, ulong id, Record record, int damage)
    {
        using FastBufferWriter writer = new(WireSize, Allocator.Temp);
        writer.WriteValueSafe(id); writer.WriteValueSafe(record.Owner);
        writer.WriteValueSafe(record.Completed); writer.WriteValueSafe(record.StaminaCap); writer.WriteValueSafe(damage);
        messages.SendNamedMessage(Message, client, writer);
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        if (!network || network.IsServer || sender != NetworkManager.ServerClientId || !OnExpedition || !reader.TryBeginRead(WireSize)) return;
        reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out ulong owner);
        reader.ReadValueSafe(out int completed); reader.ReadValueSafe(out float cap); reader.ReadValueSafe(out int damage);
        Record record = Get(id, owner, true);
        // Taken before the record is overwritten: only a higher count than stored triggers damage.
        // An equal count, as from a resync, just refreshes the cap, and a lower, stale count is
        // dropped.
        bool applyDamage = completed > record.Completed;
        if (completed < record.Completed) return;
        record.Completed = completed; record.StaminaCap = cap;
        if (!FindPlayer(id, owner, out PlayerControllerB player)) return;
        if (applyDamage && player.IsOwner) ApplyCompletion(player, cap, damage);
    }

    private static bool FindPlayer(ulong id, ulong owner, out PlayerControllerB player)
    {
        player = null;
        return network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject)
            && networkObject.TryGetComponent(out player) && player.actualClientId == owner;
    }

    private static void Disconnected(ulong owner)
    {
        ulong? remove = null;
        // Stops at the first record with this owner, so at most one record is removed per
        // disconnect.
        foreach (KeyValuePair<ulong, Record> item in Records)
            if (item.Value.Owner == owner) { remove = item.Key; break; }
        if (remove.HasValue) Records.Remove(remove.Value);
    }

    private sealed class Record { internal ulong Owner; internal int Completed; internal float StaminaCap = 1; }
}
