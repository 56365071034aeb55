/*
 * Shows a small tilted panel over the HUD holding the pack's cigarette slots, and lets the player
 * click or drag cigarettes between those slots and the hotbar item slots. Open checks the HUD,
 * player and input, and creates the panel. Build lays it out, and EnterInteraction takes over the
 * cursor and the player's special-menu flag. Each frame, Update refits the panel, tracks hover and
 * drives press, move and release, which hand moves to pack.Transfer. Close or OnDisable runs
 * ReleaseInteraction, which unhooks input, restores the inventory fade and returns the cursor.
 * PackPanelPerspective tilts meshes, and PackSlotBorder turns an image into an outline.
 */
using GameNetcodeStuff;
using LethalSmoking.Items;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LethalSmoking.UI;

internal sealed class PackMenu : MonoBehaviour
{
    /// <summary>
    /// Both codes are negative, so they never clash with the pack slot indices 0..Capacity-1 or the
    /// hotbar codes Capacity+i that FindSlot returns.
    /// </summary>
    private const int NoHit = -1;
    private const int CloseHit = -2;
    private const float ShowDuration = 0.2f;
    private const float MenuScale = 0.8f;
    /// <summary>
    /// Normal colour of the slot frames, close frame and close strokes; UpdateHover swaps in
    /// HoverBorder for the hovered one.
    /// </summary>
    private static readonly Color Border = new Color32(94, 39, 52, 220);
    private static readonly Color HoverBorder = new Color32(174, 103, 119, 245);

    /// <summary>
    /// Indexed by pack slot. The frames also act as the hit areas that FindSlot tests.
    /// </summary>
    private readonly Image[] frames = new Image[PackProp.Capacity], icons = new Image[PackProp.Capacity];
    /// <summary>
    /// Scratch buffer that each warped Contains call refills with GetLocalCorners.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    private readonly Image[] closeStrokes = new Image[2];
    private PackProp pack;
    private PlayerControllerB player;
    private HUDManager hud;
    private Canvas panelCanvas;
    private RectTransform panel, closeHitArea;
    private Image closeFrame;
    private CanvasGroup panelOpacity;
    private Coroutine showAnimation;
    private HUDElement inventory;
    private float originalInventoryTarget;
    private Image dragIcon;
    private InputAction activateItem;
    /// <summary>
    /// The panel's scale is always fittedScale (from FitPanel) times showScale (from the opening
    /// animation).
    /// </summary>
    private float fittedScale = 1f, showScale = 1f;
    /// <summary>
    /// NaN never compares equal, so resetting to NaN makes the next Update recompute hover even if
    /// the mouse did not move.
    /// </summary>
    private Vector2 pressPosition, fittedCanvasSize, lastHoverPosition = new(float.NaN, float.NaN);
    /// <summary>
    /// Network id of the hotbar cigarette being pressed; 0 when the press began on a pack slot.
    /// </summary>
    private ulong pressedItemId;
    private int pressedSlot = NoHit, hoverSlot = NoHit;
    /// <summary>
    /// Set when the left button is already held at opening, so that held press is ignored until it
    /// is released.
    /// </summary>
    private bool dragging, ownsMenu, suppressOpeningClick;
    private int openedFrame;

    /// <summary>
    /// True only while this menu set inSpecialMenu and no HUD special menu, terminal or open quick
    /// menu has taken over; otherwise Update and the activate handler do nothing.
    /// </summary>
    internal bool IsInteractionActive => ownsMenu && player
        && player.inSpecialMenu && hud && hud.currentSpecialMenu == SpecialHUDMenu.None
        && !player.inTerminalMenu && (!player.quickMenuManager || !player.quickMenuManager.isMenuOpen);

    /// <summary>
    /// Returns null without building anything if a prerequisite is missing or the player is already
    /// in a special menu. The panel goes under the canvas of the first hotbar frame. If Build or
    /// EnterInteraction throws, the half-built menu is torn down through Close and null is
    /// returned.
    /// </summary>
    internal static PackMenu Open(PackProp pack, PlayerControllerB player, Sprite cigarette)
    {
        var hud = HUDManager.Instance;
        if (!hud || !player || player.inSpecialMenu || !cigarette || player.ItemSlots == null
            || hud.itemSlotIconFrames == null || hud.itemSlotIconFrames.Length == 0 || !hud.itemSlotIconFrames[0])
            return null;
        // Passing false makes a missing action yield null instead of throwing, so the null check
        // below handles it.
        var activate = InputSystem.actions?.FindAction("ActivateItem", false);
        var parentCanvas = hud.itemSlotIconFrames[0].GetComponentInParent<Canvas>();
        if (activate == null || !parentCanvas || !parentCanvas.isActiveAndEnabled) return null;
        var element = MakeRect(parentCanvas.transform, "Cibarettes container");
        var menu = element.gameObject.AddComponent<PackMenu>();
        menu.pack = pack; menu.player = player; menu.hud = hud;
        menu.panel = element; menu.panelCanvas = parentCanvas;
        try
        {
            menu.Build(cigarette);
            menu.EnterInteraction(activate);
            return menu;
        }
        catch (System.Exception error)
        {
            Debug.LogError($"[LethalSmoking] Unable to open Cibarettes interface: {error}");
            menu.Close();
            return null;
        }
    }

    private void Build(Sprite cigarette)
    {
        // The slot width copies the first belt-bag inventory slot, clamped to 56–82, or falls back
        // to 68 when there is none.
        var inventory = hud.GetComponentInChildren<BeltBagInventoryUI>(true);
        var hudSlot = inventory && inventory.inventorySlots != null && inventory.inventorySlots.Length > 0
            ? inventory.inventorySlots[0].transform as RectTransform : null;
        var slotWidth = hudSlot
            ? Mathf.Clamp(hudSlot.rect.width, 56f, 82f) : 68f;
        // With the fallback width 68, a slot is 59.2 × 39.4 and the step is 103.5. The close mark
        // is 40.2 × 27.2, the base is 81.4 high and the panel is 98.9 high.
        var slotSize = new Vector2(slotWidth * 0.87f, slotWidth * 0.58f);
        var spacing = slotSize.x * 0.75f;
        var step = slotSize.x + spacing;
        var closeSize = new Vector2(slotSize.x * 0.68f, slotSize.x * 0.46f);
        var frontPadding = closeSize.y * 0.23f;
        var baseHeight = slotSize.y + 42f;
        // The panel only grows above the base band when the close mark, its padding and 5 more
        // exceed 21.
        var panelHeight = baseHeight + Mathf.Max(0f, closeSize.y + frontPadding + 5f - 21f);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.465f);
        // Puts the pivot at the middle of the base band, so slots anchored at the pivot sit
        // centred in it. FitPanel recovers baseHeight from rect.yMin because of this.
        panel.pivot = new Vector2(0.5f, baseHeight * 0.5f / panelHeight);
        // Width is Capacity slots plus Capacity-1 gaps plus 34 of padding.
        panel.sizeDelta = new Vector2(step * PackProp.Capacity - spacing + 34f, panelHeight);
        // Draws the panel above the canvas's other children.
        panel.SetAsLastSibling();
        FitPanel();
        panelOpacity = panel.gameObject.AddComponent<CanvasGroup>();
        AddImage(panel, new Color32(84, 40, 51, 55), null, true);
        var panelOutline = MakeRect(panel, "Panel outline");
        Stretch(panelOutline, 0f);
        AddImage(panelOutline, new Color32(83, 33, 48, 208))
            .gameObject.AddComponent<PackSlotBorder>().Thickness = 2.25f;
        panelOutline.gameObject.AddComponent<PackPanelPerspective>().Panel = panel;
        for (var index = 0; index < PackProp.Capacity; index++)
        {
            var slot = MakeRect(panel, $"Pack slot {index + 1}");
            slot.anchorMin = slot.anchorMax = panel.pivot;
            // (index - 2) * step puts slot 2 on the pivot and spaces the others one step apart.
            slot.anchoredPosition = new Vector2((index - 2) * step, 0f);
            slot.sizeDelta = slotSize;
            frames[index] = AddImage(slot, Border);
            var slotFill = MakeRect(slot, "Slot fill");
            Stretch(slotFill, 1f);
            // Same component order as the outline: border strips first, then the tilt.
            frames[index].gameObject.AddComponent<PackSlotBorder>().Thickness = 1.95f;
            slot.gameObject.AddComponent<PackPanelPerspective>().Panel = panel;
            AddImage(slotFill, new Color(0.22f, 0.13f, 0.15f, 0.025f), null, true);
            var art = MakeRect(slot, "Cigarette icon");
            Stretch(art, 2f);
            icons[index] = AddImage(art, Color.white, cigarette, true);
        }

        closeHitArea = MakeRect(panel, "Close pack");
        closeHitArea.anchorMin = closeHitArea.anchorMax = Vector2.one;
        closeHitArea.sizeDelta = closeSize;
        // Anchored to the panel's top-right corner and inset by frontPadding on both axes.
        closeHitArea.anchoredPosition = -(closeSize * 0.5f + Vector2.one * frontPadding);
        closeFrame = AddImage(closeHitArea, Border);
        closeHitArea.gameObject.AddComponent<PackSlotBorder>().Thickness = 1.75f;
        closeHitArea.gameObject.AddComponent<PackPanelPerspective>().Panel = panel;
        // The strokes follow the close rect's diagonals, so the two of them form an X at 64% of
        // the diagonal length.
        var strokeAngle = Mathf.Atan2(closeSize.y, closeSize.x) * Mathf.Rad2Deg;
        for (var stroke = 0; stroke < closeStrokes.Length; stroke++)
        {
            var mark = MakeRect(closeHitArea, "Close stroke");
            mark.sizeDelta = new Vector2(closeSize.magnitude * 0.64f, 1.95f);
            mark.localRotation = Quaternion.Euler(0f, 0f, stroke == 0 ? strokeAngle : -strokeAngle);
            closeStrokes[stroke] = AddImage(mark, Border, null, true);
        }
        // The drag icon sits on the canvas rather than the panel, so it is neither tilted nor
        // faded. It is scaled by fittedScale alone.
        var dragRect = MakeRect(panelCanvas.transform, "Dragged cigarette");
        dragRect.sizeDelta = slotSize;
        dragRect.localScale = Vector3.one * fittedScale;
        dragIcon = AddImage(dragRect, Color.white, cigarette);
        dragIcon.enabled = false;
        RefreshSlots();
    }

    /// <summary>
    /// Cancels build mode, sets inSpecialMenu and frees the cursor. The performed handler hooked
    /// here stays until ReleaseInteraction unhooks it. The inventory's target alpha is saved so it
    /// can be restored on close.
    /// </summary>
    private void EnterInteraction(InputAction activate)
    {
        if (ShipBuildModeManager.Instance) ShipBuildModeManager.Instance.CancelBuildMode(true);
        ownsMenu = true;
        player.inSpecialMenu = true;
        player.cursorIcon.enabled = false;
        player.cursorTip.text = string.Empty;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        SetCursor(hud.handOpenCursorTex);
        openedFrame = Time.frameCount;
        var mouse = Mouse.current;
        suppressOpeningClick = mouse != null && mouse.leftButton.isPressed;
        activateItem = activate;
        activateItem.performed += ActivateWhileOpen;
        inventory = hud.Inventory;
        if (inventory != null && inventory.canvasGroup)
        {
            originalInventoryTarget = inventory.targetAlpha;
            ShowInventory();
        }
        showAnimation = StartCoroutine(AnimateOpening());
        ControlDiagnostics.Menu("open", player, pack);
    }

    /// <summary>
    /// Uses unscaled time and ends with an exact progress of 1, whatever the frame timing.
    /// </summary>
    private IEnumerator AnimateOpening()
    {
        for (var elapsed = 0f; elapsed < ShowDuration; elapsed += Time.unscaledDeltaTime)
        {
            ApplyOpeningProgress(elapsed / ShowDuration);
            yield return null;
        }
        ApplyOpeningProgress(1f);
        showAnimation = null;
    }

    /// <summary>
    /// Scale eases from 0.93 to 1.04 over the first 60% and then settles to 1; alpha reaches 1 at
    /// 60%. At progress 0.3 the scale is 0.985 and alpha 0.5. Hover is reset because the hit areas
    /// moved.
    /// </summary>
    private void ApplyOpeningProgress(float progress)
    {
        showScale = progress < 0.6f
            ? Mathf.SmoothStep(0.93f, 1.04f, progress / 0.6f)
            : Mathf.SmoothStep(1.04f, 1f, (progress - 0.6f) / (1f - 0.6f));
        panel.localScale = Vector3.one * (fittedScale * showScale);
        panelOpacity.alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.6f));
        lastHoverPosition = new Vector2(float.NaN, float.NaN);
    }

    /// <summary>
    /// Keeps the inventory bar visible while the menu is active and the player is alive, re-pinging
    /// it whenever something has lowered its target.
    /// </summary>
    private void LateUpdate()
    {
        if (inventory != null && inventory.targetAlpha < 1f && IsInteractionActive && !player.isPlayerDead)
            ShowInventory();
    }

    private void ShowInventory()
    {
        // Stops the HUD's running fade first so it cannot keep lowering the alpha after the ping.
        if (inventory.fadeCoroutine != null)
        {
            hud.StopCoroutine(inventory.fadeCoroutine);
            inventory.fadeCoroutine = null;
        }
        hud.PingHUDElement(inventory, 0f, 1f, 1f);
    }

    /// <summary>
    /// Ignores the frame the menu opened on. A left click that is mid-press or over a pack slot,
    /// hotbar slot, close mark or the panel is left for Update; any other activate input ends the
    /// interaction.
    /// </summary>
    private void ActivateWhileOpen(InputAction.CallbackContext context)
    {
        if (!IsInteractionActive || Time.frameCount == openedFrame) return;
        if (context.control.device is Mouse mouse && context.control == mouse.leftButton
            && (pressedSlot != NoHit || FindSlot(mouse.position.ReadValue()) != NoHit
                || Contains(panel, mouse.position.ReadValue(), true)))
            return;
        pack.EndInteraction();
    }

    /// <summary>
    /// Order each frame: refit, hover (only when the mouse moved), then press, drag and release
    /// handling.
    /// </summary>
    private void Update()
    {
        if (!IsInteractionActive || Mouse.current == null) return;
        FitPanel();
        var mouse = Mouse.current;
        var position = mouse.position.ReadValue();
        if (position != lastHoverPosition)
        {
            lastHoverPosition = position;
            UpdateHover(FindSlot(position));
        }
        // While the opening click is suppressed, hover still updates but no press is handled.
        if (suppressOpeningClick)
        {
            if (!mouse.leftButton.isPressed) suppressOpeningClick = false;
            return;
        }
        if (mouse.leftButton.wasPressedThisFrame) PressPointer(position);
        if (pressedSlot != NoHit)
        {
            MovePointer(position);
            if (mouse.leftButton.wasReleasedThisFrame) ReleasePointer(position);
            else if (!mouse.leftButton.isPressed) ResetPointer();
        }
    }

    /// <summary>
    /// Runs only when the canvas size changes and is positive. The panel is capped at 88% of canvas
    /// width and its base at 17% of canvas height, never above 1, then multiplied by 0.8. On a
    /// 1920×1080 canvas, a base of 81.4 gives 2.26 for height, capped to 1, so fittedScale is 0.8
    /// if the width fits.
    /// </summary>
    private void FitPanel()
    {
        var canvasRect = (RectTransform)panel.parent;
        var canvasSize = canvasRect.rect.size;
        if (canvasSize == fittedCanvasSize || canvasSize.x <= 0f || canvasSize.y <= 0f) return;
        fittedCanvasSize = canvasSize;

        // With the pivot at the base's middle, yMin is minus half the base height.
        var baseHeight = -2f * panel.rect.yMin;
        var widthScale = Mathf.Min(1f, canvasSize.x * 0.88f / panel.sizeDelta.x);
        var heightScale = Mathf.Min(widthScale, canvasSize.y * 0.17f / baseHeight);
        fittedScale = heightScale * MenuScale;
        panel.localScale = Vector3.one * (fittedScale * showScale);
        if (dragIcon) dragIcon.rectTransform.localScale = Vector3.one * fittedScale;

        const float gap = 8f;
        // Canvas-local y of the panel's anchor line.
        var bottom = canvasRect.rect.yMin + canvasSize.y * panel.anchorMin.y;
        var topmostSlot = float.NegativeInfinity;
        foreach (var icon in hud.itemSlotIconFrames)
        {
            if (!icon || !icon.gameObject.activeInHierarchy) continue;
            var iconRect = icon.rectTransform;
            topmostSlot = Mathf.Max(topmostSlot, canvasRect.InverseTransformPoint(
                    iconRect.TransformPoint(new Vector3(iconRect.rect.center.x, iconRect.rect.yMax))).y);
        }
        // Half the scaled base (plus a little) and an 8-unit gap above the highest active hotbar
        // frame. With no active frames this is negative infinity, and the panel stays on its
        // anchor.
        var clearance = topmostSlot + baseHeight * fittedScale * 0.53f + gap;
        // The panel is only ever raised above its anchor, never lowered.
        panel.anchoredPosition = Vector2.up * Mathf.Max(0f, clearance - bottom);
        lastHoverPosition = new Vector2(float.NaN, float.NaN);
    }

    /// <summary>
    /// Ignores a new press while one is in progress, and any non-close press while the pack is
    /// busy. A pack slot must be occupied (slot 2 needs bit 4 of Mask), and a hotbar slot must hold
    /// a spawned CigaretteProp.
    /// </summary>
    private void PressPointer(Vector2 position)
    {
        if (pressedSlot != NoHit) return;
        var slot = FindSlot(position);
        if (slot == NoHit || slot != CloseHit && pack.Busy) return;
        if (IsPackSlot(slot))
        {
            if ((pack.Mask & 1 << slot) == 0) return;
            pressedItemId = 0;
        }
        else if (slot != CloseHit)
        {
            // Hotbar codes are offset by Capacity, so this turns one back into an ItemSlots index.
            var inventorySlot = slot - PackProp.Capacity;
            if (player.ItemSlots[inventorySlot] is not CigaretteProp cigarette || !cigarette || !cigarette.IsSpawned)
                return;
            pressedItemId = cigarette.NetworkObjectId;
        }
        pressedSlot = slot;
        pressPosition = position;
    }

    /// <summary>
    /// The close mark never drags. Dragging starts once the pointer moves the EventSystem's drag
    /// threshold (or 6) away, compared as squares. RefreshSlots then hides the source icon.
    /// </summary>
    private void MovePointer(Vector2 position)
    {
        if (pressedSlot == CloseHit) return;
        var threshold = EventSystem.current ? EventSystem.current.pixelDragThreshold : 6;
        if (!dragging && (position - pressPosition).sqrMagnitude >= threshold * threshold)
        {
            dragging = true;
            dragIcon.enabled = true;
            SetCursor(hud.handClosedCursorTex);
            RefreshSlots();
        }
        if (dragging && RectTransformUtility.ScreenPointToWorldPointInRectangle(
                (RectTransform)dragIcon.transform.parent, position, CanvasCamera(panelCanvas), out var world))
            dragIcon.rectTransform.position = world;
    }

    /// <summary>
    /// State is copied before ResetPointer clears it.
    /// </summary>
    private void ReleasePointer(Vector2 position)
    {
        var slot = pressedSlot;
        var released = FindSlot(position);
        var wasDragging = dragging;
        var itemId = pressedItemId;
        ResetPointer();
        if (slot == CloseHit)
        {
            // Closing needs both press and release on the close mark.
            if (released == CloseHit) pack.EndInteraction();
            return;
        }
        if (slot == NoHit || pack.Busy) return;
        if (wasDragging)
        {
            // Only drags between the pack and the hotbar transfer. Dragging pack slot 1 onto
            // hotbar code Capacity+3 calls Transfer(true, 1, 3, 0).
            if (released >= 0 && IsPackSlot(slot) != IsPackSlot(released))
            {
                var fromPack = IsPackSlot(slot);
                pack.Transfer(fromPack, fromPack ? slot : released, (fromPack ? released : slot) - PackProp.Capacity, itemId);
            }
            return;
        }
        // A click needs press and release on the same slot.
        if (slot != released) return;
        if (IsPackSlot(slot))
        {
            // Clicking a full pack slot moves it to the hotbar with index -1, and only when the
            // hotbar has a free slot.
            if (PackProp.FirstFreeSlot(player) >= 0) pack.Transfer(true, slot, -1, 0);
            return;
        }
        // Clicking a hotbar cigarette fills the lowest empty pack slot; nothing happens when the
        // pack is full.
        for (var index = 0; index < PackProp.Capacity; index++)
            if ((pack.Mask & 1 << index) == 0) { pack.Transfer(false, index, slot - PackProp.Capacity, itemId); return; }
    }

    private void ResetPointer()
    {
        pressedSlot = NoHit;
        dragging = false;
        if (dragIcon) dragIcon.enabled = false;
        if (hud) SetCursor(hud.handOpenCursorTex);
        RefreshSlots();
    }

    /// <summary>
    /// Tests in priority order: close mark, pack frames (warped), then hotbar frames up to the
    /// shorter of ItemSlots and the frame array.
    /// </summary>
    private int FindSlot(Vector2 position)
    {
        if (Contains(closeHitArea, position, true)) return CloseHit;
        for (var index = 0; index < PackProp.Capacity; index++)
            if (Contains(frames[index].rectTransform, position, true)) return index;
        var count = Mathf.Min(player.ItemSlots.Length, hud.itemSlotIconFrames.Length);
        for (var index = 0; index < count; index++)
        {
            var icon = hud.itemSlotIconFrames[index];
            if (icon && icon.gameObject.activeInHierarchy && Contains(icon.rectTransform, position, false))
                return PackProp.Capacity + index;
        }
        return NoHit;
    }

    /// <summary>
    /// Warped rects are tested against their projected screen quad: the point must lie on the same
    /// side of all four edges, judged by the sign of each cross product, starting with the edge
    /// from corner 3 to corner 0. A point on an edge has a zero cross product and still counts as
    /// inside. A fully degenerate quad returns false.
    /// </summary>
    private bool Contains(RectTransform rect, Vector2 point, bool warped)
    {
        var camera = CanvasCamera(warped ? panelCanvas : rect.GetComponentInParent<Canvas>());
        if (!warped) return RectTransformUtility.RectangleContainsScreenPoint(rect, point, camera);
        rect.GetLocalCorners(corners);
        var first = RectTransformUtility.WorldToScreenPoint(camera,
            PackPanelPerspective.ProjectWorld(panel, rect.TransformPoint(corners[3])));
        var side = 0f;
        for (var index = 0; index < corners.Length; index++)
        {
            var second = RectTransformUtility.WorldToScreenPoint(camera,
                PackPanelPerspective.ProjectWorld(panel, rect.TransformPoint(corners[index])));
            var edge = second - first;
            var relative = point - first;
            var cross = edge.x * relative.y - edge.y * relative.x;
            if (cross * side < 0f) return false;
            if (cross != 0f) side = Mathf.Sign(cross);
            first = second;
        }
        return side != 0f;
    }

    /// <summary>
    /// Overlay canvases need a null camera for the RectTransformUtility calls.
    /// </summary>
    private Camera CanvasCamera(Canvas canvas)
        => canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? (canvas.worldCamera ? canvas.worldCamera : hud.UICamera) : null;

    /// <summary>
    /// Restores the previous highlight and applies the new one; only pack slots and the close mark
    /// change colour.
    /// </summary>
    private void UpdateHover(int slot)
    {
        if (hoverSlot == slot) return;
        if (IsPackSlot(hoverSlot)) frames[hoverSlot].color = Border;
        if (hoverSlot == CloseHit)
        {
            closeFrame.color = Border;
            foreach (var stroke in closeStrokes) stroke.color = Border;
        }
        hoverSlot = slot;
        if (IsPackSlot(hoverSlot)) frames[hoverSlot].color = HoverBorder;
        if (hoverSlot == CloseHit)
        {
            closeFrame.color = HoverBorder;
            foreach (var stroke in closeStrokes) stroke.color = HoverBorder;
        }
    }

    internal void RefreshSlots()
    {
        for (var index = 0; index < PackProp.Capacity; index++)
            if (icons[index]) icons[index].enabled = (pack.Mask & 1 << index) != 0 && (!dragging || pressedSlot != index);
    }

    internal void Close()
    {
        // The finally makes sure the object is disabled and destroyed even if the release throws.
        // Disabling runs OnDisable again, but ownsMenu and activateItem are already cleared by
        // then.
        try { ReleaseInteraction(); }
        finally { gameObject.SetActive(false); Destroy(gameObject); }
    }

    private void OnDisable() => ReleaseInteraction();

    private void ReleaseInteraction()
    {
        // ownsMenu is cleared first, so a repeat call skips the player release and the close log.
        var wasOwner = ownsMenu;
        ownsMenu = false;
        if (activateItem != null)
        {
            activateItem.performed -= ActivateWhileOpen;
            activateItem = null;
        }
        try
        {
            if (showAnimation != null)
            {
                StopCoroutine(showAnimation);
                showAnimation = null;
            }
            if (dragIcon)
            {
                dragIcon.enabled = false;
                Destroy(dragIcon.gameObject);
                dragIcon = null;
            }
            // Only touches the inventory if it is still fully visible. It fades out normally when
            // the player is in an ordinary state; otherwise it snaps back to the saved target.
            if (inventory != null && hud && inventory.targetAlpha == 1f)
            {
                if (hud.isActiveAndEnabled && player && !player.isPlayerDead && !player.inTerminalMenu && wasOwner)
                    hud.PingHUDElement(inventory, 1.5f, 1f, 0.13f);
                else
                    hud.PingHUDElement(inventory, 0f, originalInventoryTarget, originalInventoryTarget);
            }
        }
        finally
        {
            inventory = null;
            // The close diagnostic is logged even if releasing input throws.
            if (wasOwner) try { ReleasePlayerInput(); } finally { ControlDiagnostics.Menu("close", player, pack); }
        }
    }

    /// <summary>
    /// Does nothing if the player has left the special menu or a HUD special menu is open. If the
    /// terminal or quick menu took over, only the flag is cleared and the cursor is left free.
    /// Without the game singletons, the cursor is relocked and hidden by hand.
    /// </summary>
    private void ReleasePlayerInput()
    {
        if ((player && !player.inSpecialMenu) || hud && hud.currentSpecialMenu != SpecialHUDMenu.None) return;
        if (player && (player.inTerminalMenu || (player.quickMenuManager && player.quickMenuManager.isMenuOpen)))
        {
            player.inSpecialMenu = false;
            return;
        }
        if (player && hud && StartOfRound.Instance && EventSystem.current)
            player.SetInSpecialMenu(false, SpecialHUDMenu.None);
        else
        {
            if (player) player.inSpecialMenu = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }

    /// <summary>
    /// The uint cast turns negative codes into huge values, so one compare rejects NoHit, CloseHit
    /// and hotbar codes.
    /// </summary>
    private static bool IsPackSlot(int slot) => (uint)slot < PackProp.Capacity;

    private void SetCursor(Texture2D texture)
        => hud.SetMouseCursorSprite(texture, new Vector2(16f, 16f));

    /// <summary>
    /// Images never take raycasts, since hits are tested by FindSlot. preserveAspect is on only
    /// when a sprite is given, and warped images get the tilt.
    /// </summary>
    private Image AddImage(RectTransform rect, Color color, Sprite icon = null, bool warped = false)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color; image.sprite = icon;
        image.preserveAspect = icon; image.raycastTarget = false;
        if (warped) rect.gameObject.AddComponent<PackPanelPerspective>().Panel = panel;
        return image;
    }

    private static RectTransform MakeRect(Transform parent, string name)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    private static void Stretch(RectTransform rect, float margin)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Insets the stretched rect by margin on every side.
        rect.offsetMin = Vector2.one * margin;
        rect.offsetMax = -Vector2.one * margin;
    }
}

/// <summary>
/// Tilts a graphic's mesh 13° about the panel's x axis around its pivot and applies a perspective
/// divide at distance 680, so the top recedes. A point at panel y=100 gets z≈22.5 and a scale of
/// 680/702.5, and is drawn at y≈94.3; one at y=-100 is drawn at about -100.8.
/// </summary>
internal sealed class PackPanelPerspective : BaseMeshEffect
{
    private const float Distance = 680f;
    private static readonly Quaternion Tilt = Quaternion.AngleAxis(13f, Vector3.right);
    internal RectTransform Panel;

    internal static Vector3 ProjectWorld(RectTransform panel, Vector3 world)
    {
        var local = panel.InverseTransformPoint(world);
        var center = Tilt * new Vector3(local.x, local.y, 0f);
        var scale = Distance / (Distance + center.z);
        return panel.TransformPoint(new Vector3(center.x * scale, center.y * scale, local.z));
    }

    /// <summary>
    /// Each vertex is taken to world space, projected against Panel and brought back into this
    /// object's space. Nothing happens until Panel is set.
    /// </summary>
    public override void ModifyMesh(VertexHelper vertices)
    {
        if (!Panel) return;
        var vertex = default(UIVertex);
        for (var index = 0; index < vertices.currentVertCount; index++)
        {
            vertices.PopulateUIVertex(ref vertex, index);
            vertex.position = transform.InverseTransformPoint(
                ProjectWorld(Panel, transform.TransformPoint(vertex.position)));
            vertices.SetUIVertex(vertex, index);
        }
    }
}

/// <summary>
/// Replaces the image's mesh with four strips Thickness wide inside the rect, all in the colour of
/// the first vertex. An empty mesh is left alone.
/// </summary>
internal sealed class PackSlotBorder : BaseMeshEffect
{
    internal float Thickness = 1.25f;

    public override void ModifyMesh(VertexHelper vertices)
    {
        if (vertices.currentVertCount == 0) return;
        var vertex = default(UIVertex);
        vertices.PopulateUIVertex(ref vertex, 0);
        vertices.Clear();
        var rect = ((RectTransform)transform).rect;
        var border = Thickness;
        AddStrip(vertices, vertex.color, rect.xMin, rect.yMin, rect.xMin + border, rect.yMax);
        AddStrip(vertices, vertex.color, rect.xMax - border, rect.yMin, rect.xMax, rect.yMax);
        // The bottom and top strips are shortened by the border so they do not overlap the side
        // strips at the corners.
        AddStrip(vertices, vertex.color, rect.xMin + border, rect.yMin, rect.xMax - border, rect.yMin + border);
        AddStrip(vertices, vertex.color, rect.xMin + border, rect.yMax - border, rect.xMax - border, rect.yMax);
    }

    /// <summary>
    /// Emits one quad as two triangles over four new vertices.
    /// </summary>
    private static void AddStrip(VertexHelper mesh, Color32 color,
        float left, float bottom, float right, float top)
    {
        var start = mesh.currentVertCount;
        mesh.AddVert(new Vector3(left, bottom), color, Vector2.zero);
        mesh.AddVert(new Vector3(left, top), color, Vector2.zero);
        mesh.AddVert(new Vector3(right, top), color, Vector2.zero);
        mesh.AddVert(new Vector3(right, bottom), color, Vector2.zero);
        mesh.AddTriangle(start, start + 1, start + 2);
        mesh.AddTriangle(start + 2, start + 3, start);
    }
}
