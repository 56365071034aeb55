/*
 * Uses Harmony to route the player's carry weight and sprint meter through the smoking effects.
 * Every read of carryWeight in PlayerControllerB.Update, LateUpdate and
 * HUDManager.UpdateWeightCounter becomes a call to EffectiveWeight. Every write to sprintMeter in
 * LateUpdate passes through LimitStamina. A LateUpdate postfix keeps the local weight counter and
 * a dimmed overlay on the stamina bar in step with those values. Reaching SetShipReadyToLand
 * clears the expedition records. Install must run once before any of this takes effect.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LethalSmoking.Smoking;

internal static class ExpeditionPatches
{
    private static readonly FieldInfo CarryWeight = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.carryWeight));
    private static readonly FieldInfo SprintMeter = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sprintMeter));
    private static int lastPounds = -1;
    private static Image meter;
    private static Image blocked;
    private static bool refreshWeight;

    internal static void Install()
    {
        Harmony harmony = new("ralreria.lethalsmoking.expedition");
        HarmonyMethod weight = new(typeof(ExpeditionPatches), nameof(UseEffectiveWeight));
        HarmonyMethod stamina = new(typeof(ExpeditionPatches), nameof(UseEffectiveWeightAndCap));
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "Update"), transpiler: weight);
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "LateUpdate"), postfix: new(typeof(ExpeditionPatches), nameof(RefreshHud)), transpiler: stamina);
        harmony.Patch(AccessTools.Method(typeof(HUDManager), nameof(HUDManager.UpdateWeightCounter)), transpiler: weight);
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand)), postfix: new(typeof(ExpeditionEffects), nameof(ExpeditionEffects.ReturnedToOrbit)));
    }

    internal static float EffectiveWeight(PlayerControllerB player)
    {
        float real = player.carryWeight;
        SmokingSession session = SmokingProtocol.For(player);
        // Only the part above 1 is scaled: 1.4 with a 0.3 reduction gives 1 + 0.4 × 0.7 = 1.28.
        return session && real > 1 ? 1 + (real - 1) * (1 - session.WeightReduction()) : real;
    }

    private static float LimitStamina(float value, PlayerControllerB player)
    {
        float cap = ExpeditionEffects.StaminaCap(player);
        return cap < 1 ? Mathf.Min(value, cap) : value;
    }

    private static IEnumerable<CodeInstruction> UseEffectiveWeight(IEnumerable<CodeInstruction> instructions) =>
        Rewrite(instructions, false);

    private static IEnumerable<CodeInstruction> UseEffectiveWeightAndCap(IEnumerable<CodeInstruction> instructions) =>
        Rewrite(instructions, true);

    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, bool cap)
    {
        MethodInfo weight = AccessTools.Method(typeof(ExpeditionPatches), nameof(EffectiveWeight));
        MethodInfo stamina = AccessTools.Method(typeof(ExpeditionPatches), nameof(LimitStamina));
        foreach (CodeInstruction instruction in instructions)
        {
            // ldfld pops the player reference and pushes the field, and a static call taking that
            // player and returning a float leaves the stack the same, so the opcode and operand
            // can be swapped in place.
            if (instruction.LoadsField(CarryWeight)) { instruction.opcode = OpCodes.Call; instruction.operand = weight; }
            if (cap && instruction.StoresField(SprintMeter))
            {
                // Before stfld the stack holds the player and the new value. Pushing this and
                // calling LimitStamina(value, player) replaces the value with its capped form.
                // Labels and exception blocks move to the inserted load, so jumps that targeted
                // the store still pass through the cap.
                CodeInstruction load = new(OpCodes.Ldarg_0);
                load.MoveLabelsFrom(instruction); load.MoveBlocksFrom(instruction);
                yield return load;
                yield return new(OpCodes.Call, stamina);
            }
            yield return instruction;
        }
    }

    private static void RefreshHud(PlayerControllerB __instance)
    {
        GameNetworkManager manager = GameNetworkManager.Instance;
        if (!manager || manager.localPlayerController != __instance) return;
        HUDManager hud = HUDManager.Instance;
        if (hud && SmokingProtocol.IsAlive(__instance))
        {
            SmokingSession session = SmokingProtocol.For(__instance);
            if (session || refreshWeight)
            {
                // An effective weight of 1.28 gives round(0.28 × 105) = 29.
                int pounds = Mathf.RoundToInt(Mathf.Clamp(EffectiveWeight(__instance) - 1, 0, 100) * 105);
                // The counter redraws when the rounded value changes. It also redraws once on the
                // first frame after the session ends, while refreshWeight is still true from the
                // last frame, so it returns to the unreduced weight.
                if (pounds != lastPounds || !session) hud.UpdateWeightCounter();
                lastPounds = pounds;
            }
            refreshWeight = session;
        }
        else
        {
            lastPounds = -1;
            refreshWeight = false;
        }

        float cap = ExpeditionEffects.StaminaCap(__instance);
        Image source = __instance.sprintMeterUI;
        if (!source || !SmokingProtocol.IsAlive(__instance) || cap >= 1)
        {
            if (blocked) blocked.enabled = false;
            return;
        }
        // Reapplied after the game's own LateUpdate so the bar never shows stamina above the cap.
        __instance.sprintMeter = LimitStamina(__instance.sprintMeter, __instance);
        source.fillAmount = __instance.sprintMeter;
        ShowBlocked(source, cap);
    }

    private static void ShowBlocked(Image original, float cap)
    {
        if (meter != original)
        {
            if (blocked) Object.Destroy(blocked.gameObject);
            meter = original; blocked = null;
        }
        // The overlay depends on fillAmount, so meters that are not filled images get none.
        if (original.type != Image.Type.Filled) return;
        if (!blocked)
        {
            GameObject copy = new("LethalSmoking blocked stamina", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            blocked = copy.GetComponent<Image>();
            blocked.rectTransform.SetParent(original.rectTransform, false);
            blocked.rectTransform.anchorMin = Vector2.zero; blocked.rectTransform.anchorMax = Vector2.one;
            blocked.rectTransform.offsetMin = blocked.rectTransform.offsetMax = Vector2.zero;
            blocked.raycastTarget = false; blocked.type = Image.Type.Filled;
        }
        blocked.sprite = original.overrideSprite; blocked.material = original.material;
        blocked.preserveAspect = original.preserveAspect; blocked.fillMethod = original.fillMethod;
        // The overlay fills from the opposite end of the bar: linear fills flip their origin and
        // the fill direction is reversed. fillAmount 1 - cap covers the blocked part, for example
        // 0.2 of the bar for a cap of 0.8.
        bool opposite = original.fillMethod is Image.FillMethod.Horizontal or Image.FillMethod.Vertical;
        blocked.fillOrigin = opposite ? 1 - original.fillOrigin : original.fillOrigin;
        blocked.fillClockwise = !original.fillClockwise; blocked.fillAmount = 1 - cap;
        Color color = original.color; blocked.color = new(color.r * .58f, color.g * .6f, color.b * .65f, color.a * .55f);
        blocked.enabled = original.enabled;
    }
}
