// Stand-in for the engine's Input System: devices (keyboard, mouse, a gamepad), controls, actions,
// maps and assets with bindings and overrides, and the per-frame update that fires action callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionChange { ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled, ActionStarted, ActionPerformed, ActionCanceled, BoundControlsAboutToChange, BoundControlsChanged }

    public readonly struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly IReadOnlyList<T> items;
        internal ReadOnlyArray(IReadOnlyList<T> items) { this.items = items; }
        public int Count => items?.Count ?? 0;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => (items ?? Array.Empty<T>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == this ? "/" + name : device.path + "/" + name;
        public override string ToString() => path;
    }

    namespace Controls
    {
        public class ButtonControl : InputControl
        {
            internal bool down, pending, pressedFrame, releasedFrame;
            public bool isPressed => down;
            public bool wasPressedThisFrame => pressedFrame;
            public bool wasReleasedThisFrame => releasedFrame;

            internal void Apply()
            {
                pressedFrame = pending && !down;
                releasedFrame = !pending && down;
                down = pending;
            }
        }

        public class Vector2Control : InputControl
        {
            internal Vector2 value;
            public Vector2 ReadValue() => value;
        }
    }

    public abstract class InputDevice : InputControl
    {
        internal readonly Dictionary<string, Controls.ButtonControl> Buttons = new(StringComparer.OrdinalIgnoreCase);
        public bool enabled { get; internal set; } = true;
        internal abstract string Layout { get; }

        internal Controls.ButtonControl Button(string control)
        {
            if (!Buttons.TryGetValue(control, out Controls.ButtonControl button))
                Buttons[control] = button = new Controls.ButtonControl { name = control, device = this };
            return button;
        }

        /// <summary>The state a launcher command gives a button; it takes effect on the next frame.</summary>
        public void SetButton(string control, bool pressed) => Button(control).pending = pressed;
        internal virtual InputControl Control(string control) => Button(control);
    }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Unlike Unity, where current can be null when no such device is connected, these three
        /// devices always exist.
        /// </summary>
        public static Keyboard current { get; } = new() { name = "Keyboard" };
        internal override string Layout => "Keyboard";
        public Keyboard() { device = this; }
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new() { name = "Mouse" };
        public Mouse()
        {
            device = this;
            position = new Controls.Vector2Control { name = "position", device = this, value = new Vector2(960, 540) };
        }
        internal override string Layout => "Mouse";
        public Controls.ButtonControl leftButton => Button("leftButton");
        public Controls.Vector2Control position { get; }
        public void MoveTo(Vector2 point) => position.value = point;
        internal override InputControl Control(string control) => control == "position" ? position : Button(control);
    }

    public sealed class Gamepad : InputDevice
    {
        /// <summary>
        /// A gamepad of this layout always exists here, even with no controller.
        /// </summary>
        public static Gamepad current { get; } = new() { name = "XInputControllerWindows" };
        public Gamepad() { device = this; }
        internal override string Layout => "XInputControllerWindows";
    }

    public struct InputBinding
    {
        public string name, path, overridePath, groups;
        public bool isComposite;
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> bindingList = new();
        internal bool pressed;
        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed, canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name; this.type = type;
            if (binding != null) bindingList.Add(new InputBinding { path = binding });
        }

        public ReadOnlyArray<InputBinding> bindings => new(bindingList.ToArray());
        public ReadOnlyArray<InputControl> controls => new(bindingList.Select(b => InputSystem.Resolve(b.effectivePath)).Where(c => c != null).ToArray());

        public void Enable() { if (!enabled) { enabled = true; InputSystem.Changed(this, InputActionChange.ActionEnabled); } }
        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            if (pressed) { pressed = false; canceled?.Invoke(new CallbackContext { action = this, control = controls.FirstOrDefault() }); }
            InputSystem.Changed(this, InputActionChange.ActionDisabled);
        }

        public void AddBinding(string path) => bindingList.Add(new InputBinding { path = path });

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            InputBinding binding = bindingList[bindingIndex];
            binding.overridePath = path;
            bindingList[bindingIndex] = binding;
            InputSystem.Changed(this, InputActionChange.BoundControlsChanged);
        }

        public string GetBindingDisplayString(int bindingIndex) => InputSystem.DisplayName(bindingList[bindingIndex].effectivePath);
        public string GetBindingDisplayString() => string.Join(" | ", bindingList.Select(b => InputSystem.DisplayName(b.effectivePath)));

        /// <summary>
        /// Only button controls take part: performed fires on the first press and canceled once no
        /// bound button is held, with no started callback and no ActionStarted, ActionPerformed or
        /// ActionCanceled change reports, unlike Unity.
        /// </summary>
        internal void Poll()
        {
            InputControl[] bound = controls.ToArray();
            var down = bound.OfType<Controls.ButtonControl>().FirstOrDefault(c => c.wasPressedThisFrame);
            if (!pressed && down != null)
            {
                pressed = true;
                var context = new CallbackContext { action = this, control = down };
                performed?.Invoke(context);
            }
            else if (pressed && !bound.OfType<Controls.ButtonControl>().Any(c => c.isPressed))
            {
                pressed = false;
                canceled?.Invoke(new CallbackContext { action = this, control = bound.OfType<Controls.ButtonControl>().FirstOrDefault(c => c.wasReleasedThisFrame) ?? bound.FirstOrDefault() });
            }
        }

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public InputControl control { get; internal set; }
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actionList = new();
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public InputActionMap(string name) { this.name = name; }
        public ReadOnlyArray<InputAction> actions => new(actionList.ToArray());

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = this };
            actionList.Add(action);
            return action;
        }

        /// <summary>
        /// Only each action's ActionEnabled change is reported, not ActionMapEnabled as in Unity.
        /// </summary>
        public void Enable() { foreach (InputAction action in actionList) action.Enable(); }
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        internal static readonly List<InputActionAsset> All = new();
        private readonly List<InputActionMap> maps = new();
        public InputActionAsset() { All.Add(this); }
        public ReadOnlyArray<InputActionMap> actionMaps => new(maps.ToArray());

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name) { asset = this };
            maps.Add(map);
            return map;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only names are matched, never action ids; the map name is compared case-sensitively,
            // unlike the action name.
            string[] parts = actionNameOrId.Split('/');
            InputAction found = maps.Where(map => parts.Length == 1 || map.name == parts[0])
                .SelectMany(map => map.actionList).FirstOrDefault(action => string.Equals(action.name, parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action " + actionNameOrId);
            return found;
        }

        public void Enable() { foreach (InputActionMap map in maps) map.Enable(); }

        /// <summary>The overrides as JSON, in the shape the real asset writes.</summary>
        public string SaveBindingOverridesAsJson()
        {
            var entries = maps.SelectMany(map => map.actionList.SelectMany(action => action.bindingList
                .Where(binding => !string.IsNullOrEmpty(binding.overridePath))
                .Select(binding => $"{{\"action\":\"{map.name}/{action.name}\",\"path\":\"{binding.overridePath}\"}}")));
            return "{\"bindings\":[" + string.Join(",", entries) + "]}";
        }
    }

    public static class InputControlPath
    {
        /// <summary>"&lt;Keyboard&gt;/j" gives "Keyboard"; a path without a layout gives null.</summary>
        public static string TryGetDeviceLayout(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int end = path.IndexOf('>');
            return end > 1 ? path.Substring(1, end - 1) : null;
        }
    }

    public static class InputSystem
    {
        private static readonly Dictionary<string, string> BaseLayouts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["XInputController"] = "Gamepad", ["XInputControllerWindows"] = "XInputController", ["DualShockGamepad"] = "Gamepad",
            ["Keyboard"] = null, ["Mouse"] = "Pointer", ["Gamepad"] = null, ["Pointer"] = null,
        };
        private static readonly Dictionary<string, string> GamepadNames = new()
        {
            ["buttonSouth"] = "A", ["buttonEast"] = "B", ["buttonWest"] = "X", ["buttonNorth"] = "Y",
            ["leftShoulder"] = "LB", ["rightShoulder"] = "RB", ["leftTrigger"] = "LT", ["rightTrigger"] = "RT",
        };

        public static InputActionAsset actions { get; set; }
        public static event Action<object, InputActionChange> onActionChange;

        public static bool IsFirstLayoutBasedOnSecond(string firstLayout, string secondLayout)
        {
            for (string layout = firstLayout; layout != null; layout = BaseLayouts.TryGetValue(layout, out string next) ? next : null)
                if (string.Equals(layout, secondLayout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void Changed(object changed, InputActionChange change) => onActionChange?.Invoke(changed, change);

        private static IEnumerable<InputDevice> Devices => new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current };

        internal static InputControl Resolve(string path)
        {
            string layout = InputControlPath.TryGetDeviceLayout(path);
            if (layout == null) return null;
            InputDevice device = Devices.FirstOrDefault(d => IsFirstLayoutBasedOnSecond(d.Layout, layout));
            // A control name the device has never seen is made as a new button, so a misspelt path
            // still resolves, unlike Unity.
            return device?.Control(path.Substring(path.IndexOf('>') + 2));
        }

        internal static string DisplayName(string path)
        {
            string layout = InputControlPath.TryGetDeviceLayout(path);
            if (layout == null) return string.Empty;
            string control = path.Substring(path.IndexOf('>') + 2);
            // Labels come from this fixed table and these rules, not from the devices' layouts as
            // in Unity.
            if (IsFirstLayoutBasedOnSecond(layout, "Gamepad")) return GamepadNames.TryGetValue(control, out string label) ? label : control;
            if (layout == "Mouse") return control == "leftButton" ? "LMB" : control == "rightButton" ? "RMB" : control;
            return control.Length == 1 ? control.ToUpperInvariant() : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(control);
        }

        /// <summary>Applies the buttons set since the last frame, then fires the enabled actions' callbacks.</summary>
        internal static void Update()
        {
            foreach (InputDevice device in Devices)
                foreach (Controls.ButtonControl button in device.Buttons.Values) button.Apply();
            foreach (InputActionAsset asset in InputActionAsset.All.ToArray())
                foreach (InputActionMap map in asset.actionMaps)
                    foreach (InputAction action in map.actionList.ToArray())
                        if (action.enabled) action.Poll();
        }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) => new() { action = action, name = action?.name };
    }
}
