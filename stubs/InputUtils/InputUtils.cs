// Stand-in for the InputUtils library at version 0.7.14: LcInputActions builds a private action asset
// from [InputAction] properties; its keybind panel disables the stock keys it lists while open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.14")]
    public sealed class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            LethalCompanyInputUtils.Config.InputUtilsConfig.bindingOverridePriority = LethalCompanyInputUtils.Config.InputUtilsConfig.Priority.GlobalThenLocal;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, _) =>
            {
                foreach (KepRemapPanel panel in Resources.FindObjectsOfTypeAll<KepRemapPanel>())
                    if (!panel.GetComponent<Components.RemapPanelKeys>()) panel.gameObject.AddComponent<Components.RemapPanelKeys>();
            };
        }
    }
}

namespace LethalCompanyInputUtils.Config
{
    internal static class InputUtilsConfig
    {
        internal enum Priority { GlobalThenLocal, LocalThenGlobal }
        internal static object bindingOverridePriority;
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
        public string KbmPath { get; }
        public string Name { get; set; }
        public string GamepadPath { get; set; }
        public InputActionType ActionType { get; set; } = InputActionType.Button;
    }

    public abstract class LcInputActions
    {
        public InputActionAsset Asset { get; }

        /// <summary>One map named after the class, one action a property, each bound as its attribute says.</summary>
        protected LcInputActions()
        {
            Asset = ScriptableObject.CreateInstance<InputActionAsset>();
            InputActionMap map = Asset.AddActionMap(GetType().Name);
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                InputActionAttribute attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction)) continue;
                InputAction action = map.AddAction(property.Name, attribute.ActionType, attribute.KbmPath);
                if (attribute.GamepadPath != null) action.AddBinding(attribute.GamepadPath);
                property.SetValue(this, action);
            }
            Asset.Enable();
        }
    }

    public sealed class RemappableKey
    {
        public string ControlName;
        public InputActionReference currentInput;
    }
}

namespace LethalCompanyInputUtils.Utils
{
    internal static class RuntimeHelper
    {
        internal static void DisableKeys(IEnumerable<RemappableKey> keys)
        {
            foreach (RemappableKey key in keys) key.currentInput?.action?.Disable();
        }

        internal static void EnableKeys(IEnumerable<RemappableKey> keys)
        {
            foreach (RemappableKey key in keys) key.currentInput?.action?.Enable();
        }
    }
}

namespace LethalCompanyInputUtils.Components
{
    /// <summary>
    /// While the keybind panel is open its stock keys are off, so a key pressed to rebind does not act.
    /// As in 0.7.14, closing the quick menu does not turn them on again.
    /// </summary>
    internal sealed class RemapPanelKeys : MonoBehaviour
    {
        private RemappableKey[] keys;

        private void OnEnable()
        {
            keys = InputSystem.actions.actionMaps.SelectMany(map => map.actions)
                .Select(action => new RemappableKey { ControlName = action.name, currentInput = InputActionReference.Create(action) }).ToArray();
            Utils.RuntimeHelper.DisableKeys(keys);
        }
    }

    /// <summary>A rebind button of the keybind panel: the next key pressed becomes the binding.</summary>
    internal sealed class RebindButton : MonoBehaviour
    {
        internal InputAction action;
        internal int bindingIndex;
        private bool listening;

        internal void StartRebinding() => listening = true;

        private void Update()
        {
            if (!listening) return;
            string pressed = Keyboard.current.Buttons.Values.FirstOrDefault(b => b.wasPressedThisFrame)?.name;
            if (pressed != null) OnRebindComplete("<Keyboard>/" + pressed);
        }

        internal void OnRebindComplete(string path)
        {
            listening = false;
            action.ApplyBindingOverride(bindingIndex, path);
        }
    }
}
