/*
 * Optional Harmony logging that traces the mod's pack and cigarette props through grabbing,
 * dropping and reparenting. Install does nothing unless the game was started with
 * -ls-control-diagnostics; without that, log stays null and Menu stays silent. Four
 * PlayerControllerB methods get a prefix that snapshots state before the call and a finalizer that
 * logs after it, and the two share the snapshot through Harmony's __state.
 * NetworkObject.OnTransformParentChanged gets a parent-capturing prefix and a postfix. Every line
 * is tagged [PackControl] and carries a player and an item snapshot.
 */
using System;
using GameNetcodeStuff;
using BepInEx.Logging;
using HarmonyLib;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace LethalSmoking.Items;

internal static class ControlDiagnostics
{
    private static ManualLogSource log;

    internal static void Install(ManualLogSource logger)
    {
        if (!System.Environment.GetCommandLineArgs().Contains("-ls-control-diagnostics")) return;
        log = logger;
        // A missing method or failed patch ends installation with a warning, so methods later in
        // the list go unpatched while patches already applied stay active.
        try
        {
            Harmony harmony = new("ralreria.lethalsmoking.control-diagnostics");
            Type player = typeof(PlayerControllerB);
            string[] methods = ["BeginGrabObject", "GrabObjectClientRpc", "DiscardHeldObject", "SetObjectAsNoLongerHeld"];
            // A finalizer runs even when the original throws, and since it returns nothing the
            // exception still propagates.
            foreach (string name in methods)
                harmony.Patch(AccessTools.DeclaredMethod(player, name),
                    prefix: new(typeof(ControlDiagnostics), nameof(BeforeOperation)),
                    finalizer: new(typeof(ControlDiagnostics), nameof(AfterOperation)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(NetworkObject), "OnTransformParentChanged"),
                prefix: new(typeof(ControlDiagnostics), nameof(BeforeParent)),
                postfix: new(typeof(ControlDiagnostics), nameof(AfterParent)));
            log.LogInfo("[PackControl] diagnostics active");
        }
        catch (Exception exception) { log.LogWarning("[PackControl] could not install diagnostics: " + exception); }
    }

    /// <summary>
    /// Lets the pack's menu code log a stage; a no-op unless Install turned diagnostics on.
    /// </summary>
    internal static void Menu(string stage, PlayerControllerB player, PackProp pack)
    {
        if (log != null) Write("menu " + stage, player, pack);
    }

    /// <summary>
    /// Looked up by reflection, so these are null when the field is absent, which the ?. reads
    /// below tolerate.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Grabbing = AccessTools.Field(typeof(PlayerControllerB), "currentlyGrabbingObject");
    private static readonly System.Reflection.FieldInfo Throwing = AccessTools.Field(typeof(PlayerControllerB), "throwingObject");

    private static bool IsModItem(GrabbableObject item) => item && (item is PackProp or CigaretteProp);
    /// <summary>
    /// Returns the first mod item among the call arguments, given directly or through a
    /// NetworkObjectReference that resolves to one. Failing that, it falls back to the player's
    /// held object, then to the object being grabbed, else null.
    /// </summary>
    private static GrabbableObject FindItem(PlayerControllerB player, object[] args)
    {
        foreach (object value in args)
        {
            if (value is GrabbableObject item && IsModItem(item)) return item;
            if (value is NetworkObjectReference reference && reference.TryGet(out NetworkObject network)
                && network.TryGetComponent(out GrabbableObject grabbed) && IsModItem(grabbed)) return grabbed;
        }
        if (IsModItem(player.currentlyHeldObjectServer)) return player.currentlyHeldObjectServer;
        return Grabbing?.GetValue(player) is GrabbableObject target && IsModItem(target) ? target : null;
    }
    /// <summary>
    /// For BeginGrabObject no target is looked up yet; only the owning player's state is saved, so
    /// the finalizer can pair that earlier snapshot with the object chosen during the call. Other
    /// methods save state and log only when a mod item is involved.
    /// </summary>
    private static void BeforeOperation(PlayerControllerB __instance, System.Reflection.MethodBase __originalMethod,
        object[] __args, out (GrabbableObject Item, string Player) __state)
    {
        __state = default;
        try
        {
            GrabbableObject target = __originalMethod.Name == "BeginGrabObject" ? null : FindItem(__instance, __args);
            if (target || (__originalMethod.Name == "BeginGrabObject" && __instance.IsOwner))
                __state = (target, PlayerState(__instance));
            if (target) Write(__originalMethod.Name + " before", __instance, target);
        }
        catch (Exception exception) { log.LogWarning("[PackControl] snapshot failed: " + exception.Message); }
    }
    /// <summary>
    /// Logs the after state, or the exception type name if the original threw. The item is the one
    /// picked in the prefix, or for BeginGrabObject the one now in currentlyGrabbingObject, with
    /// the saved player snapshot printed first as its before line.
    /// </summary>
    private static void AfterOperation(PlayerControllerB __instance, System.Reflection.MethodBase __originalMethod,
        object[] __args, (GrabbableObject Item, string Player) __state, Exception __exception)
    {
        try
        {
            GrabbableObject target = __state.Item;
            if (__originalMethod.Name == "BeginGrabObject" && __state.Player != null)
            {
                target = Grabbing?.GetValue(__instance) as GrabbableObject;
                if (IsModItem(target)) log.LogInfo("[PackControl] BeginGrabObject before " + __state.Player + " target=" + ItemState(target));
            }
            if (IsModItem(target)) Write(__originalMethod.Name + (__exception == null ? " after" : " exception " + __exception.GetType().Name), __instance, target);
        }
        catch (Exception exception) { log.LogWarning("[PackControl] snapshot failed: " + exception.Message); }
    }
    /// <summary>
    /// Captures the transform's parent as the callback begins, for the postfix to report.
    /// </summary>
    private static void BeforeParent(NetworkObject __instance, out Transform __state) => __state = __instance.transform.parent;
    private static void AfterParent(NetworkObject __instance, Transform __state)
    {
        if (!__instance.TryGetComponent(out GrabbableObject item) || !IsModItem(item)) return;
        Write("parent changed requested=" + (__state ? __state.name : "-"), item.playerHeldBy, item);
    }

    /// <summary>
    /// Snapshot failures become warnings, so logging never breaks the patched game method.
    /// </summary>
    private static void Write(string stage, PlayerControllerB player, GrabbableObject item)
    {
        try { log.LogInfo($"[PackControl] {stage} {PlayerState(player)} item=" + ItemState(item)); }
        catch (Exception exception) { log.LogWarning("[PackControl] snapshot failed: " + exception.Message); }
    }

    private static string ItemState(GrabbableObject item)
    {
        if (!item) return "-";
        NetworkObject network = item.NetworkObject;
        Transform currentParent = item.transform.parent;
        string menu = item is PackProp pack ? $" packMenu={pack.HasLocalMenu}" : string.Empty;
        return $"{item.itemProperties?.itemName}#{network?.NetworkObjectId} owner={network?.OwnerClientId} autoParent={network?.AutoObjectParentSync} transformParent={(currentParent ? currentParent.name : "-")} " +
            $"holder={(item.parentObject ? item.parentObject.name : "-")} held={item.isHeld} pocketed={item.isPocketed} usable={item.grabbable}{menu}";
    }

    private static string PlayerState(PlayerControllerB player)
    {
        if (!player) return "player=-";
        bool local = player.IsOwner;
        // Input bindings are only read for the local player; remote players log - here.
        InputActionAsset actions = local ? InputSystem.actions : null;
        // Each action is listed as map/action with + when enabled and - when disabled, so an
        // enabled Jump action in a Player map shows as Player/Jump+.
        string bindings = actions == null ? "-" : string.Join(",", actions.actionMaps.SelectMany(map => map.actions)
            .Select(action => action.actionMap.name + "/" + action.name + (action.enabled ? "+" : "-")));
        return $"player={player.actualClientId} local={local} server={NetworkManager.Singleton?.IsServer} " +
            $"slot={player.currentItemSlot} utility={player.ItemOnlySlot?.itemProperties?.itemName} " +
            $"active={player.currentlyHeldObjectServer?.itemProperties?.itemName}/{player.currentlyHeldObject?.itemProperties?.itemName} " +
            $"special={player.inSpecialMenu}/{player.inSpecialInteractAnimation} terminal={player.inTerminalMenu} " +
            $"moveLock={player.disableMoveInput} lookLock={player.disableLookInput} " +
            $"pause={(player.quickMenuManager && player.quickMenuManager.isMenuOpen)} grabbing={player.isGrabbingObjectAnimation} " +
            $"throwing={Throwing?.GetValue(player)} holding={player.isHoldingObject} activating={player.activatingItem} " +
            $"hud={HUDManager.Instance?.currentSpecialMenu} cursor={Cursor.lockState}/{Cursor.visible} eventSystem={EventSystem.current != null} " +
            $"asset={actions?.GetInstanceID()} actions=[{bindings}]";
    }
}
