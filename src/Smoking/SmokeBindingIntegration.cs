/*
 * Binds a smoke key through InputUtils and turns its presses into inhale requests for the local
 * player. It can also restore stock game actions that InputUtils disables, and can log how
 * InputUtils handles them. SmokeInput.Initialize creates the private SmokingActions asset,
 * subscribes to press, release and binding-change events, then installs both Harmony integrations
 * in SmokeBindingIntegration. While the quick menu is open, patches on RuntimeHelper.DisableKeys
 * record which stock actions each call turned off, and a CloseQuickMenu postfix re-enables them
 * once the menu has shut. A press starts an inhale on an existing session or asks to start one on
 * the held cigarette; release, lost focus or lost eligibility sends Stop, and LateUpdate keeps a
 * control tip in the HUD.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using LethalCompanyInputUtils.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalSmoking.Smoking
{
    /// <summary>
    /// SuspendedKeys, suspendedMenu and suspendedAsset form one record tied to a single menu and
    /// asset; log and smokeAction are set only by InstallDiagnostics.
    /// </summary>
    internal static class SmokeBindingIntegration
    {
        /// <summary>
        /// Stock actions that a DisableKeys call turned off while the quick menu was open; cleared
        /// when the recorded menu or asset changes and after each restore.
        /// </summary>
        private static readonly HashSet<InputAction> SuspendedKeys = new HashSet<InputAction>();
        private static ManualLogSource log;
        private static InputAction smokeAction;
        private static QuickMenuManager suspendedMenu;
        private static InputActionAsset suspendedAsset;
        private static bool compatibilityInstalled;

        internal static void InstallCompatibility(ManualLogSource logger)
        {
            // The patches go in only when InputUtils is exactly 0.7.14; any other version, or a
            // call after a successful install, returns without patching.
            if (!Chainloader.PluginInfos[Plugin.InputUtilsGuid].Metadata.Version.Equals(new Version(0, 7, 14)) ||
                compatibilityInstalled) return;

            try
            {
                // Passing true to GetType makes a missing RuntimeHelper throw into the catch, so
                // the failure is logged rather than propagating into Initialize.
                MethodInfo suspend = AccessTools.DeclaredMethod(
                    typeof(LcInputActions).Assembly.GetType(
                        "LethalCompanyInputUtils.Utils.RuntimeHelper", true),
                    "DisableKeys");
                MethodInfo close = AccessTools.DeclaredMethod(
                    typeof(QuickMenuManager),
                    nameof(QuickMenuManager.CloseQuickMenu));
                // A method that cannot be found comes back as null, so both lookups are turned
                // into one exception and take the same logged failure path.
                if (suspend == null || close == null) throw new MissingMethodException(
                    "InputUtils 0.7.14 keybind lifecycle");

                Harmony harmony = new Harmony(
                    "modauthor.lethalsmoking.input-panel");
                // The prefix passes the actions that were still enabled to the postfix through
                // Harmony's __state, so only actions this call actually disabled are recorded.
                harmony.Patch(suspend,
                    prefix: new HarmonyMethod(typeof(SmokeBindingIntegration),
                        nameof(BeforeSuspend)),
                    postfix: new HarmonyMethod(typeof(SmokeBindingIntegration),
                        nameof(AfterSuspend)));
                // Priority.Last places this postfix after other postfixes on CloseQuickMenu, so
                // the isMenuOpen check sees the state they leave.
                harmony.Patch(close, postfix: new HarmonyMethod(
                    typeof(SmokeBindingIntegration),
                    nameof(AfterClose)) { priority = Priority.Last });
                compatibilityInstalled = true;
            }
            catch (Exception error)
            {
                logger.LogError($"Could not install InputUtils keybind panel recovery: {error}");
            }
        }

        /// <summary>
        /// __0 is the keys argument of DisableKeys. Nothing is recorded unless the local player's
        /// quick menu is open; otherwise __state stays null and AfterSuspend returns at once.
        /// </summary>
        private static void BeforeSuspend(IEnumerable<RemappableKey> __0,
            out InputAction[] __state)
        {
            __state = null;
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (!player || !player.quickMenuManager || !player.quickMenuManager.isMenuOpen ||
                __0 == null) return;

            QuickMenuManager menu = player.quickMenuManager;
            InputActionAsset stockAsset = InputSystem.actions;
            // A different menu instance or a replaced InputSystem.actions asset starts a fresh
            // record, so keys gathered for an earlier menu or asset are not restored later.
            if (suspendedMenu != menu || suspendedAsset != stockAsset)
            {
                SuspendedKeys.Clear();
                suspendedMenu = menu;
                suspendedAsset = stockAsset;
            }

            // Keeps only keys whose action belongs to the stock asset and is enabled now; of three
            // keys where one is a mod action and one is already disabled, one action is passed on.
            __state = __0.Select(key => BaseActionIn(key, stockAsset))
                         .Where(action => action?.enabled == true).ToArray();
        }

        private static void AfterSuspend(InputAction[] __state)
        {
            if (__state == null) return;
            // An action counts as suspended only if it was enabled before the call and disabled
            // after it; the HashSet keeps repeated calls from listing it twice.
            foreach (InputAction action in __state) if (!action.enabled) SuspendedKeys.Add(action);
        }

        /// <summary>
        /// Returns the key's action only when it lives in the given asset; a null key, input,
        /// action or asset yields null.
        /// </summary>
        private static InputAction BaseActionIn(RemappableKey key, InputActionAsset asset)
        {
            InputAction action = key?.currentInput?.action;
            return asset != null && action?.actionMap?.asset == asset ? action : null;
        }

        private static void AfterClose(QuickMenuManager __instance)
        {
            // Runs only for the menu that recorded suspensions, and only once that menu reports it
            // is closed.
            if (suspendedMenu != __instance || __instance.isMenuOpen) return;
            InputActionAsset stockAsset = InputSystem.actions;
            // If the stock asset was swapped since recording, nothing is restored; otherwise only
            // actions still disabled and still in that asset are enabled, leaving ones already
            // re-enabled untouched.
            InputAction[] restore = suspendedAsset == stockAsset ? SuspendedKeys
                .Where(action => !action.enabled && action.actionMap?.asset == stockAsset)
                .ToArray() : Array.Empty<InputAction>();
            // The record is cleared before any Enable call, so it is already empty if enabling an
            // action throws.
            SuspendedKeys.Clear();
            suspendedMenu = null;
            suspendedAsset = null;
            foreach (InputAction action in restore) action.Enable();
            // log is set only by InstallDiagnostics, so this message appears only when diagnostics
            // are on.
            if (restore.Length != 0) log?.LogInfo(
                $"[InputLifecycle] restored {restore.Length} game actions suspended by InputUtils");
        }

        /// <summary>
        /// Opt-in tracing: does nothing unless the process was started with -ls-input-diagnostics,
        /// and only the first such call installs it because log is non-null afterwards.
        /// </summary>
        internal static void InstallDiagnostics(
            ManualLogSource logger,
            InputAction action)
        {
            if (log != null || !Environment.GetCommandLineArgs()
                .Contains("-ls-input-diagnostics")) return;

            log = logger;
            smokeAction = action;
            Harmony harmony = new Harmony(
                "modauthor.lethalsmoking.input-diagnostics");
            Assembly inputAssembly = typeof(LcInputActions).Assembly;
            // These lookups return null for a missing type; Watch turns that into a per-method
            // warning so the remaining watches still install.
            Type button = inputAssembly.GetType(
                "LethalCompanyInputUtils.Components.RebindButton");
            Type helper = inputAssembly.GetType(
                "LethalCompanyInputUtils.Utils.RuntimeHelper");

            Watch(harmony, button, "StartRebinding");
            Watch(harmony, button, "OnRebindComplete");
            Watch(harmony, helper, "DisableKeys");
            Watch(harmony, helper, "EnableKeys");
            Watch(harmony, typeof(KepRemapPanel), "OnEnable");
            Watch(harmony, typeof(KepRemapPanel), "OnDisable");
            Watch(harmony, typeof(KepRemapPanel), "LoadKeybindsUI");
            Watch(harmony, typeof(KepRemapPanel), "UnloadKeybindsUI");
            Watch(harmony, typeof(IngamePlayerSettings), "SaveChangedSettings");
            Watch(harmony, typeof(IngamePlayerSettings), "DiscardChangedSettings");
            Watch(harmony, typeof(QuickMenuManager), "OpenQuickMenu");
            Watch(harmony, typeof(QuickMenuManager), "CloseQuickMenu");
            log.LogInfo("[InputLifecycle] enabled");
        }

        /// <summary>
        /// Patches one method with the shared Before/After pair; a missing type or method, or a
        /// failed patch, only logs a warning.
        /// </summary>
        private static void Watch(Harmony harmony, Type type, string name)
        {
            try
            {
                MethodInfo method = type == null ? null : AccessTools.DeclaredMethod(
                    type,
                    name);
                if (method == null) throw new MissingMethodException(type?.Name, name);
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(SmokeBindingIntegration), nameof(Before)),
                    postfix: new HarmonyMethod(typeof(SmokeBindingIntegration), nameof(After)));
            }
            catch (Exception error)
            {
                log.LogWarning($"[InputLifecycle] cannot observe {name}: {error.Message}");
            }
        }

        /// <summary>
        /// Harmony supplies __originalMethod, which lets one prefix and postfix pair serve every
        /// watched method.
        /// </summary>
        private static void Before(MethodBase __originalMethod)
        {
            Snapshot(__originalMethod, "before");
        }

        private static void After(MethodBase __originalMethod)
        {
            Snapshot(__originalMethod, "after");
        }

        /// <summary>
        /// Logs one line per call: enabled/total counts per stock map (a map named X with 3 of 12
        /// actions enabled prints X=3/12), selected actions as name:enabled/controlCount, plus
        /// menu, cursor, keyboard and smoke state.
        /// </summary>
        private static void Snapshot(MethodBase method, string phase)
        {
            try
            {
                InputActionAsset stock = InputSystem.actions;
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                QuickMenuManager menu = player ? player.quickMenuManager : null;
                string maps = stock == null
                    ? "-"
                    : string.Join(", ", stock.actionMaps.Select(
                        map =>
                            $"{map.name}={map.actions.Count(action => action.enabled)}/{map.actions.Count}"));
                // Names missing from the stock asset are skipped rather than printed.
                string actions = stock == null
                    ? "-"
                    : string.Join(", ", new[]
                        {
                            "Move", "Sprint", "Jump", "Crouch", "Interact", "ScrollMouse",
                            "ActivateItem", "UseUtilitySlot"
                        }.Select(name => stock.FindAction(name)).Where(action => action != null).Select(
                            action =>
                                $"{action.name}:{action.enabled}/{action.controls.Count}"));
                // Only the length and hash of the overrides JSON are logged, enough to tell
                // whether overrides changed between before and after.
                string overrides = stock?.SaveBindingOverridesAsJson();
                log.LogInfo(
                    $"[InputLifecycle] {method.Name} {phase} stock={stock?.GetInstanceID()} " +
                    $"overrides={overrides?.Length}/{overrides?.GetHashCode()} maps=[{maps}] actions=[{actions}] " +
                    $"menuOpen={(menu ? menu.isMenuOpen.ToString() : "-")} cursor={Cursor.lockState} " +
                    $"keyboard={Keyboard.current?.enabled} " +
                    $"smoke={smokeAction.enabled}/{smokeAction.GetBindingDisplayString()}");
            }
            catch (Exception error)
            {
                // Any error while gathering the snapshot becomes a warning, so the observed method
                // still runs normally.
                log.LogWarning($"[InputLifecycle] {method.Name} {phase}: {error.Message}");
            }
        }
    }

    /// <summary>
    /// InputUtils builds a separate action asset from this class; the attribute sets a button
    /// action whose default keyboard binding is J.
    /// </summary>
    internal sealed class SmokingActions : LcInputActions
    {
        [InputAction("<Keyboard>/j", Name = "Smoke cigarette",
            ActionType = InputActionType.Button)]
        public InputAction SmokeAction { get; set; }
    }

    /// <summary>
    /// Only the instance stored in runtime is live. Per-instance state covers the current inhale,
    /// the request sequence counter, window focus and the cached HUD tip.
    /// </summary>
    internal sealed class SmokeInput : MonoBehaviour
    {
        /// <summary>
        /// Static, so the action set is created once and reused if another SmokeInput initializes
        /// later.
        /// </summary>
        private static SmokingActions Actions;
        private static SmokeInput runtime;
        private ManualLogSource log;
        private InputAction action;
        private SmokingSession inhaling;
        private PlayerControllerB inhalingPlayer;
        /// <summary>
        /// Pre-incremented in Send, so the first Start or Stop carries 1; the cigarette start
        /// request in Pressed sends 0 instead.
        /// </summary>
        private uint sequence;
        private bool focused = true;
        private TMP_Text tipLine;
        private string tip;
        private bool tipDirty = true;
        private bool usedController;

        /// <summary>
        /// A second instance destroys its own GameObject, and repeat calls on an initialized
        /// instance return early. Any failure leaves action null, which makes Update's inhale check
        /// and all of LateUpdate do nothing.
        /// </summary>
        internal void Initialize(ManualLogSource logger)
        {
            if (runtime && runtime != this)
            {
                Destroy(gameObject);
                return;
            }
            if (runtime == this && action != null) return;

            runtime = this;
            log = logger;
            try
            {
                RequireInitializedInputUtils();
                if (Actions == null) Actions = new SmokingActions();
                action = Actions.SmokeAction;
                // Rejects an action that sits in the game's stock asset, so the smoke key is an
                // InputUtils-owned action.
                if (action == null || action.actionMap?.asset == InputSystem.actions)
                    throw new InvalidOperationException(
                        "InputUtils did not create a private SmokeAction.");
                action.performed += Pressed;
                action.canceled += Released;
                InputSystem.onActionChange += BindingChanged;
                SmokeBindingIntegration.InstallCompatibility(logger);
                SmokeBindingIntegration.InstallDiagnostics(logger, action);
                if (Configuration.Settings.DiagnosticLogging)
                    log.LogInfo(
                        $"SmokeAction registered via InputUtils ({action.GetBindingDisplayString()})");
            }
            catch (Exception error)
            {
                action = null;
                log.LogError($"InputUtils could not initialize or load SmokeAction: {error}");
            }
        }

        /// <summary>
        /// Reads a static InputUtils config field by reflection; a null value stops Initialize with
        /// a pointed message, while a missing type or field skips the check.
        /// </summary>
        private static void RequireInitializedInputUtils()
        {
            FieldInfo field = typeof(LcInputActions).Assembly
                .GetType("LethalCompanyInputUtils.Config.InputUtilsConfig")
                ?.GetField("bindingOverridePriority", BindingFlags.NonPublic |
                    BindingFlags.Public | BindingFlags.Static);
            if (field != null && field.GetValue(null) == null)
                throw new InvalidOperationException(
                    "InputUtils did not finish initializing its binding configuration. Check its preceding error in BepInEx.");
        }

        /// <summary>
        /// Passes the current NetworkManager singleton to both protocols every frame, even when the
        /// smoke action failed to load.
        /// </summary>
        private void Update()
        {
            SmokingProtocol.Register(Unity.Netcode.NetworkManager.Singleton);
            Items.PackProtocol.Register(Unity.Netcode.NetworkManager.Singleton);
            if (action == null) return;
            // Ends an inhale when the window loses focus, the player can no longer smoke, or the
            // local player is no longer the one that started it.
            if (inhaling &&
                (!focused || !SmokingProtocol.CanUse(inhalingPlayer) ||
                    inhalingPlayer != LocalPlayer())) StopInhale();
        }

        private void LateUpdate()
        {
            if (action == null) return;
            PlayerControllerB player = LocalPlayer();
            HUDManager hud = HUDManager.Instance;
            TMP_Text[] lines = hud ? hud.controlTipLines : null;
            // Uses the HUD's second control tip line; with no HUD or fewer than two lines the tip
            // is cleared.
            TMP_Text line = lines != null && lines.Length > 1 ? lines[1] : null;
            if (!line || !focused || !CanOfferSmoke(player)) { ClearTip(); return; }

            bool controller = StartOfRound.Instance?.localPlayerUsingController == true;
            // The tip text is rebuilt when a binding changes or the player switches between
            // controller and keyboard.
            if (tipDirty || usedController != controller)
            {
                ClearTip();
                tip = SmokeTip(action, controller);
                tipDirty = false;
                usedController = controller;
            }
            if (tipLine != line) ClearTip();
            // Leaves text that something else wrote in the line: it writes only into an empty
            // line, or into the tracked line when it already shows this tip.
            if (!string.IsNullOrEmpty(line.text) && (tipLine != line || line.text != tip)) return;
            tipLine = line;
            if (line.text != tip) line.text = tip;
        }

        /// <summary>
        /// True only for the owning, usable player with no session, whose selected slot passes
        /// PackProp.IsSlot and holds a spawned, owned, held, unpocketed, unused CigaretteProp that
        /// also occupies that ItemSlots entry.
        /// </summary>
        private static bool CanOfferSmoke(PlayerControllerB player)
        {
            if (!SmokingProtocol.CanUse(player) || !player.IsOwner || SmokingProtocol.For(player) ||
                !Items.PackProp.IsSlot(player, player.currentItemSlot)) return false;
            Items.CigaretteProp cigarette = player.currentlyHeldObjectServer as Items.CigaretteProp;
            return cigarette && player.ItemSlots[player.currentItemSlot] == cigarette &&
                cigarette.IsSpawned && cigarette.IsOwner && cigarette.playerHeldBy == player &&
                cigarette.isHeld && !cigarette.isPocketed && !cigarette.itemUsedUp;
        }

        private static string SmokeTip(InputAction input, bool controller)
        {
            return "Smoke Cibarka : [" +
                Items.CigaretteProp.BindingLabel(input, controller) + "]";
        }

        /// <summary>
        /// onActionChange fires for every action; only BoundControlsChanged on this action, its map
        /// or its asset marks the tip for rebuild.
        /// </summary>
        private void BindingChanged(object changed, InputActionChange change)
        {
            if (change == InputActionChange.BoundControlsChanged &&
                (changed == action || changed == action.actionMap || changed == action.actionMap?.asset))
            {
                tipDirty = true;
                if (Configuration.Settings.DiagnosticLogging)
                    log.LogInfo(
                        $"InputUtils resolved SmokeAction binding ({action.GetBindingDisplayString()})");
            }
        }
        /// <summary>
        /// Blanks the line only if it still shows this tip, so text the game put there survives.
        /// </summary>
        private void ClearTip()
        {
            if (tipLine && tipLine.text == tip) tipLine.text = string.Empty;
            tipLine = null;
        }

        /// <summary>
        /// Losing focus also ends any inhale at once, not just on the next Update.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            focused = hasFocus;
            if (!focused) StopInhale();
        }

        /// <summary>
        /// A press is ignored when GetInputBlock returns a reason or the window is unfocused. With
        /// a session, it starts inhaling once and remembers session and player for the later Stop;
        /// without one, a spawned held cigarette gets a Start with sequence 0 and inhaling stays
        /// unset.
        /// </summary>
        private void Pressed(InputAction.CallbackContext context)
        {
            PlayerControllerB player = LocalPlayer();
            GrabbableObject held = player ? player.currentlyHeldObjectServer : null;
            if (Configuration.Settings.DiagnosticLogging)
                log.LogInfo(
                    $"SmokeAction pressed: {context.control.path}; binding={action.GetBindingDisplayString()}; active item={(held ? held.itemProperties?.itemName : "none")}");
            string block = focused ? SmokingProtocol.GetInputBlock(player) : "window not focused";
            if (block != null)
            {
                if (Configuration.Settings.DiagnosticLogging)
                    log.LogInfo($"SmokeAction ignored: {block}");
                return;
            }
            // Registers with the player's own NetworkManager before any request is sent.
            SmokingProtocol.Register(player.NetworkManager);
            SmokingSession session = SmokingProtocol.For(player);
            if (session)
            {
                if (inhaling) return;
                inhaling = session;
                inhalingPlayer = player;
                Send(player, session.NetworkObjectId, SmokingProtocol.Action.Start);
            }
            else if (held is Items.CigaretteProp cigarette && cigarette.IsSpawned)
            {
                SmokingProtocol.Dispatch result = SmokingProtocol.Send(player,
                    cigarette.NetworkObjectId, SmokingProtocol.Action.Start, 0);
                if (Configuration.Settings.DiagnosticLogging)
                    log.LogInfo(
                        $"SmokeAction start request for cigarette {cigarette.NetworkObjectId}: {result}");
            }
            else if (Configuration.Settings.DiagnosticLogging)
                log.LogInfo("SmokeAction ignored: no active, spawned cigarette");
        }

        private static PlayerControllerB LocalPlayer()
        {
            return GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        }

        private void Released(InputAction.CallbackContext context)
        {
            if (Configuration.Settings.DiagnosticLogging) log.LogInfo("SmokeAction released");
            StopInhale();
        }

        /// <summary>
        /// Stop is sent only while the session object is still spawned; the fields are cleared
        /// either way, so a despawned session is dropped without a message.
        /// </summary>
        private void StopInhale()
        {
            if (inhaling && inhaling.IsSpawned)
                Send(inhalingPlayer, inhaling.NetworkObjectId, SmokingProtocol.Action.Stop);
            inhaling = null;
            inhalingPlayer = null;
        }

        private SmokingProtocol.Dispatch Send(PlayerControllerB player, ulong networkObjectId,
            SmokingProtocol.Action action)
            => SmokingProtocol.Send(player, networkObjectId, action, ++sequence);

        /// <summary>
        /// Only the live instance tears down; a duplicate destroyed by Initialize returns here and
        /// leaves the live instance's subscriptions and protocol registrations intact.
        /// </summary>
        private void OnDestroy()
        {
            if (runtime != this) return;
            runtime = null;
            if (action != null)
            {
                InputSystem.onActionChange -= BindingChanged;
                action.performed -= Pressed;
                action.canceled -= Released;
            }
            ClearTip();
            StopInhale();
            SmokingProtocol.Unregister();
            Items.PackProtocol.Unregister();
        }
    }
}
