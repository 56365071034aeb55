/*
 * Runs smoking sessions on the host and relays cough sounds to every peer over two named custom
 * messages. Initialize must run first: it stores the settings, registers the SmokingState
 * network-variable serializer and builds the session prefab. Send calls Register every time, which
 * binds the host's request handler or a client's cough handler to the current messaging manager.
 * On the host a request goes straight to Handle; elsewhere it travels as a 13-byte message that
 * OnRequest decodes into the same Handle. Handle either spawns a session for the held cigarette or
 * changes a running session's inhale state, and For finds a player's session in the map that Track
 * and Untrack keep.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using LethalSmoking.Configuration;
using LethalSmoking.Items;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalSmoking.Smoking;

/// <summary>
/// Host-authoritative smoking requests and cough events. Clients ask the host to start a session or
/// to change its inhale state; the host keeps the sessions and tells every peer when to cough.
/// </summary>
internal static class SmokingProtocol
{
    /// <summary>
    /// Named messages are matched by this exact string, so host and clients must use the same names
    /// for a request or cough to reach its handler.
    /// </summary>
    private const string RequestName = "ralreria.lethalsmoking.smoking.request.v1";
    private const string CoughName = "ralreria.lethalsmoking.smoking.cough.v1";
    /// <summary>Object id (8), action (1) and sequence (4).</summary>
    private const int RequestSize = sizeof(ulong) + sizeof(byte) + sizeof(uint);
    /// <summary>Player id (8), session id (8) and variant (1).</summary>
    private const int CoughSize = sizeof(ulong) + sizeof(ulong) + sizeof(byte);
    /// <summary>Seconds after the spit before the cough starts.</summary>
    private const double CoughDelay = .45;
    /// <summary>
    /// Keyed by the player's NetworkObjectId. A value can be a destroyed Unity object, which is why
    /// For tests the session itself as well as the key.
    /// </summary>
    private static readonly Dictionary<ulong, SmokingSession> Sessions = new();
    /// <summary>
    /// Set and cleared together with registeredMessages; a non-null registeredMessages means
    /// handlers are bound to this manager.
    /// </summary>
    private static NetworkManager registeredManager;
    private static CustomMessagingManager registeredMessages;
    /// <summary>
    /// Null until Initialize runs, so AshDropThreshold, AshDropAmount and Handle's session start
    /// would throw before it.
    /// </summary>
    private static Settings settings;
    private static GameObject sessionPrefab;

    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Reads the config entry on every call, so a changed setting takes effect at once.
    /// </summary>
    internal static float AshDropThreshold => settings.AshDropThreshold.Value;
    /// <summary>Capped at the threshold, as the setting's description says.</summary>
    internal static float AshDropAmount => Mathf.Min(settings.AshDropAmount.Value, AshDropThreshold);

    internal static void Initialize(GameObject cigarette, Settings configuration, ManualLogSource logger)
    {
        Log = logger;
        settings = configuration;
        MouthCigarette.Model = cigarette;
        MouthCigarette.EffectSettings = configuration;
        // Lets a network variable of the unmanaged SmokingState be serialized by a memory copy and
        // compared through its IEquatable implementation.
        NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<SmokingState>();
        NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<SmokingState>();
        // One prefab serves every session; the component is added here, before any Instantiate in
        // Handle, so every spawned copy carries it.
        sessionPrefab = NetworkPrefabs.CreateNetworkPrefab("ralreria.lethalsmoking.session.v1");
        sessionPrefab.AddComponent<SmokingSession>();
    }

    /// <summary>
    /// Unity's bool conversion also treats a destroyed player as missing.
    /// </summary>
    internal static bool IsAlive(PlayerControllerB player) =>
        player && player.IsSpawned && player.isPlayerControlled && !player.isPlayerDead;

    internal static bool CanUse(PlayerControllerB player) => GetInputBlock(player) == null;

    /// <summary>Null when the smoke key may act for the player, otherwise why it may not.</summary>
    internal static string GetInputBlock(PlayerControllerB player)
    {
        // The checks run in order and the first failing one names the reason, so a dead player who
        // is still in the terminal gets "player is not alive".
        if (!player) return "no local player";
        if (!IsAlive(player)) return "player is not alive";
        if (player.inTerminalMenu) return "player is in the terminal";
        if (player.quickMenuManager && player.quickMenuManager.isMenuOpen) return "quick menu is open";
        if (player.inSpecialMenu) return "player is in a menu";
        return null;
    }

    /// <summary>
    /// Gives null for a missing player, an untracked player or a tracked session that was
    /// destroyed; a stale entry is left in the map.
    /// </summary>
    internal static SmokingSession For(PlayerControllerB player) =>
        player && Sessions.TryGetValue(player.NetworkObjectId, out SmokingSession session) && session ? session : null;

    /// <summary>
    /// Replaces any session already tracked for the same player.
    /// </summary>
    internal static void Track(ulong playerId, SmokingSession session) => Sessions[playerId] = session;

    internal static void Untrack(ulong playerId, SmokingSession session)
    {
        // Removes the entry only when it still holds this same session, so a late Untrack from an
        // older session cannot drop a newer one tracked under the same player id.
        if (Sessions.TryGetValue(playerId, out SmokingSession tracked) && tracked == session) Sessions.Remove(playerId);
    }

    /// <summary>
    /// Handlers are tied to one messaging manager, as in PackProtocol.Register: the host takes
    /// requests, clients take cough events, and the expedition effects share the same messaging.
    /// </summary>
    internal static void Register(NetworkManager manager)
    {
        // A manager that is not listening or is shutting down counts as none, which leads to
        // Unregister below.
        CustomMessagingManager messages = manager && manager.IsListening && !manager.ShutdownInProgress ?
            manager.CustomMessagingManager : null;
        // Send calls this on every request, so an unchanged messaging manager returns here at
        // once; two nulls also match, so nothing happens while no session is running.
        if (registeredMessages == messages) return;
        // Drops the handlers on the old messaging manager before any are bound to the new one.
        Unregister();
        if (messages == null) return;

        registeredManager = manager;
        registeredMessages = messages;
        // The host binds only the request handler and a pure client only the cough handler; the
        // host never takes cough messages, because SendCough skips the server id and plays the
        // host's cough directly.
        if (manager.IsServer) messages.RegisterNamedMessageHandler(RequestName, OnRequest);
        else messages.RegisterNamedMessageHandler(CoughName, OnCough);
        // The expedition effects are bound and unbound with the same manager, so their handlers
        // share this lifetime.
        ExpeditionEffects.Bind(manager, messages);
    }

    internal static void Unregister()
    {
        // Both names are unregistered whichever one was bound.
        registeredMessages?.UnregisterNamedMessageHandler(RequestName);
        registeredMessages?.UnregisterNamedMessageHandler(CoughName);
        // Unbind runs only when Register had bound something, pairing it with the Bind there.
        if (registeredMessages != null) ExpeditionEffects.Unbind();
        registeredMessages = null;
        registeredManager = null;
    }

    /// <summary>
    /// Unavailable when there is no usable messaging, Accepted or Refused when the host decides at
    /// once, and Sent when a client's request leaves with no reply expected.
    /// </summary>
    internal static Dispatch Send(PlayerControllerB player, ulong objectId, Action action, uint sequence)
    {
        NetworkManager manager = player ? player.NetworkManager : null;
        // Registering here picks up a new network manager, such as after a reconnect, before
        // anything is sent.
        Register(manager);
        if (registeredMessages == null) return Dispatch.Unavailable;
        // The host does not message itself; it runs Handle with its own client id as the sender.
        if (manager.IsServer)
            return Handle(manager.LocalClientId, objectId, action, sequence) ? Dispatch.Accepted : Dispatch.Refused;

        using FastBufferWriter writer = new(RequestSize, Allocator.Temp);
        byte operation = (byte)action;
        writer.WriteValueSafe(objectId);
        writer.WriteValueSafe(operation);
        writer.WriteValueSafe(sequence);
        // Goes only to the server, which decodes it in OnRequest.
        registeredMessages.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer);
        return Dispatch.Sent;
    }

    private static void OnRequest(ulong sender, FastBufferReader reader)
    {
        // A message shorter than 13 bytes is dropped; the reads follow the order Send writes them:
        // object id, action byte, sequence.
        if (!reader.TryBeginRead(RequestSize)) return;
        reader.ReadValueSafe(out ulong objectId);
        reader.ReadValueSafe(out byte operation);
        reader.ReadValueSafe(out uint sequence);
        // The byte is cast without a range check; a value other than 0 or 1 is refused in Handle,
        // since it is neither Start on the start path nor Start or Stop on the inhale path.
        Handle(sender, objectId, (Action)operation, sequence);
    }

    /// <summary>
    /// Host only. A Start with sequence 0 asks for a session on the cigarette the sender holds; any
    /// other sequence changes the inhale state of the sender's own session.
    /// </summary>
    private static bool Handle(ulong sender, ulong objectId, Action action, uint sequence)
    {
        // A sender that maps to no player gives null, and CanUse then refuses.
        PlayerControllerB player = SenderPlayer(sender);
        if (!CanUse(player)) return false;
        if (sequence != 0)
        {
            SmokingSession running = For(player);
            // Here objectId must be the running session's own id, not the cigarette's. For
            // example, Stop with sequence 5 on the matching session calls SetInhale(false, 5) and
            // returns its result.
            return running && running.NetworkObjectId == objectId && action is Action.Start or Action.Stop
                && running.SetInhale(action == Action.Start, sequence);
        }
        // A start needs a Start action, no running session, a spawned object carrying a
        // CigaretteProp, and that cigarette held in the sender's hand.
        if (action != Action.Start || For(player) ||
            !registeredManager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject network) ||
            !network.TryGetComponent(out CigaretteProp cigarette) || !IsHeldCigarette(player, cigarette))
            return false;
        SmokingSession session = Object.Instantiate(sessionPrefab, player.transform.position, Quaternion.identity)
            .GetComponent<SmokingSession>();
        // The burn times are read from the settings once, at session start, and handed over as
        // values with the server time as the start.
        session.Prepare(player, cigarette, settings.PassiveBurnSeconds.Value, settings.InhaleBurnSeconds.Value,
            registeredManager.ServerTime.Time);
        // Prepare runs before Spawn, and the cigarette is consumed before Despawn(true), which
        // also destroys its GameObject.
        session.NetworkObject.Spawn();
        cigarette.ConsumeForSmoking(player);
        cigarette.NetworkObject.Despawn(true);
        return true;
    }

    /// <summary>
    /// Every condition must hold: spawned, not used up, owned by the sender's client, held by this
    /// player in the hand and not pocketed, and sitting in the current slot, which PackProp.IsSlot
    /// must accept before ItemSlots is indexed.
    /// </summary>
    private static bool IsHeldCigarette(PlayerControllerB player, CigaretteProp cigarette) =>
        cigarette.IsSpawned && !cigarette.itemUsedUp && cigarette.OwnerClientId == player.actualClientId &&
        cigarette.playerHeldBy == player && cigarette.isHeld && !cigarette.isPocketed &&
        player.currentlyHeldObjectServer == cigarette && PackProp.IsSlot(player, player.currentItemSlot) &&
        player.ItemSlots[player.currentItemSlot] == cigarette;

    private static PlayerControllerB SenderPlayer(ulong sender)
    {
        StartOfRound round = StartOfRound.Instance;
        if (!round || round.allPlayerScripts == null) return null;
        foreach (PlayerControllerB player in round.allPlayerScripts)
            if (player && player.IsSpawned && player.actualClientId == sender && player.OwnerClientId == sender) return player;
        return null;
    }

    /// <summary>Host only: every peer, the host included, schedules the cough; variant 0 plays nothing.</summary>
    internal static void SendCough(PlayerControllerB player, ulong sessionId, byte variant)
    {
        // Does nothing for variant 0, without bound messaging, or on a peer that is not the host.
        if (!player || variant == 0 || registeredMessages == null || !registeredManager.IsServer) return;
        // A host that is also a client plays its own cough here, since the messages below skip the
        // server id; a server that is not a client plays none.
        if (registeredManager.IsClient) Schedule(player, sessionId, variant);
        using FastBufferWriter writer = new(CoughSize, Allocator.Temp);
        ulong playerId = player.NetworkObjectId;
        writer.WriteValueSafe(playerId);
        writer.WriteValueSafe(sessionId);
        writer.WriteValueSafe(variant);
        foreach (ulong client in registeredManager.ConnectedClientsIds)
            if (client != NetworkManager.ServerClientId) registeredMessages.SendNamedMessage(CoughName, client, writer);
    }

    private static void OnCough(ulong sender, FastBufferReader reader)
    {
        // Only the server's cough messages are read, and a short message is dropped.
        if (sender != NetworkManager.ServerClientId || !reader.TryBeginRead(CoughSize)) return;
        reader.ReadValueSafe(out ulong playerId);
        reader.ReadValueSafe(out ulong sessionId);
        reader.ReadValueSafe(out byte variant);
        // The player is found by NetworkObjectId among spawned objects; an unknown id plays
        // nothing.
        if (registeredManager.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject network) &&
            network.TryGetComponent(out PlayerControllerB player)) Schedule(player, sessionId, variant);
    }

    private static void Schedule(PlayerControllerB player, ulong sessionId, byte variant)
    {
        AudioClip clip = SmokingAudio.Cough(variant);
        // A variant with no clip, or audio turned off, plays nothing; otherwise the cough waits
        // CoughDelay seconds.
        if (clip && SmokingAudio.Enabled) CoughAudioTail.ScheduleEvent(player, clip, CoughDelay, sessionId);
    }

    /// <summary>Travels as one byte.</summary>
    internal enum Action : byte { Start, Stop }
    /// <summary>
    /// The outcome of Send, as listed on that method.
    /// </summary>
    internal enum Dispatch { Unavailable, Sent, Accepted, Refused }
}
