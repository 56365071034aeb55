/*
 * Carries pack actions from clients to the host over Netcode named messages, and carries rejection
 * codes and cigarette receipts back. Register attaches handlers to the current
 * CustomMessagingManager: request and receipt handlers on the server, the rejection handler on
 * clients. It registers again whenever that manager changes. Send runs a request directly on the
 * server or writes it into a fixed-size message. The host passes each request to
 * PackProp.HandleRequest and sends a rejection unless the result is Changed or Pending.
 * InitializeSerialization also stores the logger that Trace uses.
 */
using System;
using BepInEx.Logging;
using LethalSmoking.Configuration;
using Unity.Collections;
using Unity.Netcode;

namespace LethalSmoking.Items;

internal static class PackProtocol
{
    /// <summary>
    /// Handlers match on these exact strings, so every peer must use the same names.
    /// </summary>
    private const string RequestName = "ralreria.lethalsmoking.pack.request.v2";
    private const string RejectionName = "ralreria.lethalsmoking.pack.rejection.v2";
    private const string ReceiptName = "ralreria.lethalsmoking.cigarette.receipt.v1";
    /// <summary>
    /// 8+4+8+1+4+4+8 = 37 bytes, matching the seven writes in Send and the seven reads in
    /// OnRequest; adding a field means changing all three.
    /// </summary>
    private const int RequestSize = sizeof(ulong) + sizeof(uint) + sizeof(ulong) + sizeof(byte) +
        sizeof(int) + sizeof(int) + sizeof(ulong);
    private static NetworkManager registeredManager;
    private static CustomMessagingManager registeredMessages;
    private static ManualLogSource log;

    /// <summary>
    /// The message delegate runs only when diagnostics are on, so the string is not built
    /// otherwise.
    /// </summary>
    internal static void Trace(Func<string> message)
    {
        if (Settings.DiagnosticLogging) log?.LogInfo(message());
    }

    internal static void InitializeSerialization(ManualLogSource logger)
    {
        log = logger;
        // Registers memcpy serialization and value equality for ulong network variables.
        NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<ulong>();
        NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedValueEquals<ulong>();
    }

    internal static void Register(NetworkManager manager)
    {
        // Null when there is no manager, it is not listening, or it is shutting down.
        CustomMessagingManager messages = manager && manager.IsListening && !manager.ShutdownInProgress ?
            manager.CustomMessagingManager : null;
        // Returns early when this manager is already registered, including when both are null.
        if (registeredMessages == messages) return;
        // Old handlers are removed first so a new session does not leave handlers on a stale
        // manager.
        Unregister();
        if (messages == null) return;

        registeredManager = manager;
        registeredMessages = messages;
        // A host counts as server, so it never registers the rejection handler; its own requests
        // are rejected directly in Send.
        if (manager.IsServer)
        {
            messages.RegisterNamedMessageHandler(RequestName, OnRequest);
            messages.RegisterNamedMessageHandler(ReceiptName, OnReceipt);
        }
        else messages.RegisterNamedMessageHandler(RejectionName, OnRejection);
    }

    internal static void Unregister()
    {
        registeredMessages?.UnregisterNamedMessageHandler(RequestName);
        registeredMessages?.UnregisterNamedMessageHandler(RejectionName);
        registeredMessages?.UnregisterNamedMessageHandler(ReceiptName);
        registeredMessages = null;
        registeredManager = null;
    }

    internal static void Send(
        PackProp pack,
        uint request,
        ulong state,
        Action action,
        int packSlot,
        int playerSlot,
        ulong itemId)
    {
        NetworkManager manager = pack.NetworkManager;
        Register(manager);
        Trace(() =>
            $"Pack client={manager.LocalClientId}, object={pack.NetworkObjectId}, owner={pack.OwnerClientId}, "
            + $"{action}, state={state}, packSlot={packSlot}, playerSlot={playerSlot}, "
            + pack.HolderDescription());
        // On the server the request is handled in place and any rejection goes straight to the
        // pack without a message.
        if (manager.IsServer)
        {
            Result localResult = Handle(
                pack,
                manager.LocalClientId,
                request,
                state,
                action,
                packSlot,
                playerSlot,
                itemId);
            if (localResult != Result.Changed && localResult != Result.Pending) pack.OnRejected(request, localResult);
            return;
        }
        // A client without a live messaging manager gets an immediate Unavailable instead of a
        // silent drop.
        if (registeredMessages == null)
        {
            pack.OnRejected(request, Result.Unavailable);
            return;
        }

        using FastBufferWriter writer = new(RequestSize, Allocator.Temp);
        ulong packId = pack.NetworkObjectId;
        // Action is byte-backed, so the cast keeps its value.
        byte operation = (byte)action;
        writer.WriteValueSafe(packId);
        writer.WriteValueSafe(request);
        writer.WriteValueSafe(state);
        writer.WriteValueSafe(operation);
        writer.WriteValueSafe(packSlot);
        writer.WriteValueSafe(playerSlot);
        writer.WriteValueSafe(itemId);
        manager.CustomMessagingManager.SendNamedMessage(
            RequestName,
            NetworkManager.ServerClientId,
            writer);
    }

    private static void OnRequest(ulong sender, FastBufferReader reader)
    {
        // Messages shorter than 37 bytes are dropped without a reply.
        if (!reader.TryBeginRead(RequestSize)) return;
        reader.ReadValueSafe(out ulong packId);
        reader.ReadValueSafe(out uint request);
        reader.ReadValueSafe(out ulong state);
        reader.ReadValueSafe(out byte operation);
        reader.ReadValueSafe(out int packSlot);
        reader.ReadValueSafe(out int playerSlot);
        reader.ReadValueSafe(out ulong itemId);
        // An unknown pack id is dropped without a rejection, so that client gets no answer.
        if (!TryGetPack(packId, out PackProp pack)) return;

        Result result = Handle(pack, sender, request, state, (Action)operation, packSlot, playerSlot, itemId);
        if (result != Result.Changed && result != Result.Pending) Reject(pack, sender, request, result);
    }

    private static Result Handle(
        PackProp pack,
        ulong sender,
        uint request,
        ulong state,
        Action action,
        int packSlot,
        int playerSlot,
        ulong itemId)
    {
        Result result = pack.HandleRequest(sender, state, action, packSlot, playerSlot, itemId);
        // A Pending request gets its number recorded on the pack, and no rejection is sent for it.
        if (result == Result.Pending) pack.RecordExtractionRequest(request);
        Trace(() =>
            $"Pack host: sender={sender}, object={pack.NetworkObjectId}, owner={pack.OwnerClientId}, "
            + $"{action}={result}, requestState={state}, packSlot={packSlot}, playerSlot={playerSlot}, "
            + pack.HolderDescription());
        return result;
    }

    internal static void Reject(PackProp pack, ulong sender, uint request, Result result)
    {
        // registeredManager is set together with registeredMessages, so it is non-null here; a
        // sender who has disconnected gets nothing.
        if (registeredMessages == null || !registeredManager.ConnectedClients.ContainsKey(sender)) return;
        using FastBufferWriter writer = new(sizeof(ulong) + sizeof(uint) + sizeof(byte), Allocator.Temp);
        ulong packId = pack.NetworkObjectId;
        byte code = (byte)result;
        writer.WriteValueSafe(packId);
        writer.WriteValueSafe(request);
        writer.WriteValueSafe(code);
        registeredMessages.SendNamedMessage(RejectionName, sender, writer);
    }

    private static void OnRejection(ulong sender, FastBufferReader reader)
    {
        // Accepted only from the server id and only at full length.
        if (sender != NetworkManager.ServerClientId || !reader.TryBeginRead(sizeof(ulong) + sizeof(uint) + sizeof(byte)))
            return;
        reader.ReadValueSafe(out ulong packId);
        reader.ReadValueSafe(out uint request);
        reader.ReadValueSafe(out byte code);
        if (TryGetPack(packId, out PackProp pack)) pack.OnRejected(request, (Result)code);
    }

    internal static void ConfirmPocket(CigaretteProp cigarette)
    {
        NetworkManager manager = cigarette.NetworkManager;
        Register(manager);
        // The server sends no receipt to itself; on clients this needs a registered manager.
        if (registeredMessages == null || manager.IsServer) return;

        using FastBufferWriter writer = new(sizeof(ulong), Allocator.Temp);
        ulong cigaretteId = cigarette.NetworkObjectId;
        writer.WriteValueSafe(cigaretteId);
        registeredMessages.SendNamedMessage(ReceiptName, NetworkManager.ServerClientId, writer);
    }

    private static void OnReceipt(ulong sender, FastBufferReader reader)
    {
        if (!reader.TryBeginRead(sizeof(ulong))) return;
        reader.ReadValueSafe(out ulong cigaretteId);
        // Ids that are not spawned, or objects without a CigaretteProp, are ignored.
        if (
            registeredManager.SpawnManager.SpawnedObjects.TryGetValue(
                cigaretteId,
                out NetworkObject networkObject
            )
            && networkObject.TryGetComponent(out CigaretteProp cigarette)
        ) cigarette.ConfirmPocket(sender);
    }

    private static bool TryGetPack(ulong id, out PackProp pack)
    {
        pack = null;
        // False when no manager is registered, the id is not spawned, or the object has no
        // PackProp.
        return registeredManager
            && registeredManager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject)
            && networkObject.TryGetComponent(out pack);
    }

    /// <summary>
    /// Both enums travel as single bytes whose codes follow member order, e.g. Take = 2 and Pending
    /// = 5.
    /// </summary>
    internal enum Action : byte { Open, Close, Take, Return }
    internal enum Result : byte { Changed, Unavailable, Full, InvalidItem, OutOfDate, Pending }
}
