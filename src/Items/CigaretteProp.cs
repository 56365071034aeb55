/*
 * A physics prop that the server can spawn straight into a player's inventory slot, with the
 * owning client rebuilding that placement locally. The server pocket is attempted during spawn,
 * and its result is published through two server-written network variables: the recipient player's
 * object id and the destination slot. Clients hide the cigarette and poll until that player exists
 * and the slot can take it. The owner then reports back through PackProtocol, and the server
 * finishes the pending pack extraction. The prop also aligns itself to the fingers while held in
 * hand, plays paper sounds, builds a drop control tip, and removes itself from every slot when
 * despawned.
 */
using System;
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace LethalSmoking.Items
{
    internal sealed class CigaretteProp : PhysicsProp
    {
        /// <summary>
        /// Sentinel for destinationSlot meaning no placement is pending. Clients that see it stop
        /// waiting and make the cigarette usable again.
        /// </summary>
        private const ulong NoSlot = ulong.MaxValue;

        /// <summary>
        /// Pack waiting on this cigarette's confirmation. ConfirmPocket only finishes the
        /// extraction while this is set.
        /// </summary>
        internal PackProp PendingPack { get; set; }

        /// <summary>
        /// NetworkObjectId of the player whose slot should receive the cigarette. It is only
        /// meaningful while destinationSlot is not NoSlot.
        /// </summary>
        private readonly NetworkVariable<ulong> recipient =
            new NetworkVariable<ulong>(0,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<ulong> destinationSlot =
            new NetworkVariable<ulong>(NoSlot,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        /// <summary>
        /// Found by reflection and may be null. Every use either checks for null or refuses to
        /// pocket into the active slot.
        /// </summary>
        private static readonly MethodInfo SwitchSlot =
            typeof(PlayerControllerB).GetMethod("SwitchToItemSlot",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Set by SpawnInSlot before spawning and cleared in OnNetworkSpawn, so the server attempts
        /// the initial pocket only once.
        /// </summary>
        private PlayerControllerB initialHolder;
        private int initialSlot;
        /// <summary>
        /// Player and slot this peer pocketed the cigarette into. LateUpdate and CanRollbackPocket
        /// compare them with the live slot contents.
        /// </summary>
        private PlayerControllerB pocketOwner;
        private int pocketSlot;
        private bool spawnAttached;
        private Coroutine pocketRetry;
        private bool waitingForPocket;
        /// <summary>
        /// Once set, later destination values other than NoSlot are ignored, so the cigarette
        /// cannot be pulled into a second slot.
        /// </summary>
        private bool resolvedInitialPocket;
        private CigaretteGrip grip;

        /// <summary>
        /// True only while the cigarette still sits, pocketed, in the exact slot and under the
        /// player recorded by TryPocket.
        /// </summary>
        internal bool CanRollbackPocket => IsSpawned && pocketOwner && IsInSlot(pocketOwner, pocketSlot) &&
            isHeld && isPocketed && playerHeldBy == pocketOwner;

        /// <summary>
        /// Registers both network variables with this behaviour before the base registration, so
        /// Netcode tracks and synchronises them.
        /// </summary>
        protected override void __initializeVariables()
        {
            recipient.Initialize(this);
            __nameNetworkVariable(recipient, nameof(recipient));
            NetworkVariableFields.Add(recipient);
            destinationSlot.Initialize(this);
            __nameNetworkVariable(destinationSlot, nameof(destinationSlot));
            NetworkVariableFields.Add(destinationSlot);
            base.__initializeVariables();
        }

        /// <summary>
        /// The slot must be recorded before spawning because the server's OnNetworkSpawn reads it
        /// during the spawn call. The return value reports whether that server-side pocket
        /// succeeded.
        /// </summary>
        internal bool SpawnInSlot(PlayerControllerB player, int slot)
        {
            initialHolder = player; initialSlot = slot;
            NetworkObject.DontDestroyWithOwner = true; NetworkObject.SpawnWithOwnership(player.actualClientId);
            return spawnAttached;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // On the server the pocket happens here. Values are published only when it succeeds,
            // so a failed attempt leaves clients with NoSlot.
            if (IsServer && initialHolder)
            {
                if (TryPocket(initialHolder, initialSlot))
                {
                    recipient.Value = initialHolder.NetworkObjectId; destinationSlot.Value = (ulong)initialSlot; spawnAttached = true;
                }
                initialHolder = null; return;
            }
            // The handler also runs once with the value already received at spawn, because no
            // change event fires for it.
            if (!IsServer) { destinationSlot.OnValueChanged += DestinationChanged; DestinationChanged(NoSlot, destinationSlot.Value); }
        }

        private void DestinationChanged(ulong _, ulong current)
        {
            // A cleared destination ends any wait. The cigarette reappears and regains physics
            // only if nobody is holding it.
            if (current == NoSlot)
            {
                StopPocketRetry();
                if (waitingForPocket)
                {
                    waitingForPocket = false; grabbable = true;
                    if (!isHeld) { EnablePhysics(true); EnableItemMeshes(true); }
                }
                return;
            }
            if (resolvedInitialPocket) return; // A later owner change must not
                                              // steal an already pocketed cigarette.
            if (!waitingForPocket)
            {
                // While waiting, the cigarette is hidden and cannot be grabbed, so it cannot be
                // picked up before it reaches its slot.
                waitingForPocket = true; grabbable = false; EnablePhysics(false); EnableItemMeshes(false);
            }
            // Only one retry coroutine runs at a time. An immediate success needs none.
            if (!TryReceivePocket() && pocketRetry == null) pocketRetry = StartCoroutine(ReceivePocketWhenReady());
        }

        /// <summary>
        /// Polls every 0.1 s of real time for up to 10 s, which is about 100 attempts. It stops
        /// early on success, on despawn, or when the wait is cancelled, and traces if the wait
        /// never resolved.
        /// </summary>
        private IEnumerator ReceivePocketWhenReady()
        {
            var interval = new WaitForSecondsRealtime(.1f);
            float deadline = Time.realtimeSinceStartup + 10f;
            while (IsSpawned && waitingForPocket && Time.realtimeSinceStartup < deadline)
            {
                yield return interval;
                if (IsSpawned && waitingForPocket && TryReceivePocket()) break;
            }
            pocketRetry = null;
            if (IsSpawned && waitingForPocket)
                PackProtocol.Trace(() => $"Cigarette {NetworkObjectId}, owner={OwnerClientId}: " +
                    $"slot {destinationSlot.Value} did not resolve for {recipient.Value}");
        }

        private void StopPocketRetry()
        {
            if (pocketRetry == null) return;
            StopCoroutine(pocketRetry);
            pocketRetry = null;
        }

        private bool TryReceivePocket()
        {
            int slot = (int)destinationSlot.Value;
            // The recipient must be a spawned, controlled, living player whose client owns this
            // cigarette. Otherwise the attempt fails and is retried.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(
                    recipient.Value, out NetworkObject playerObject) ||
                !playerObject.TryGetComponent(out PlayerControllerB player) ||
                !player.isPlayerControlled || player.isPlayerDead ||
                player.actualClientId != OwnerClientId) return false;
            // A slot that already holds this cigarette counts as success. Otherwise a new pocket
            // is tried only while the item is not held.
            if (!IsInSlot(player, slot) && (isHeld || !TryPocket(player, slot))) return false;

            resolvedInitialPocket = true; waitingForPocket = false; grabbable = true;
            PackProtocol.Trace(() => $"Cigarette {NetworkObjectId}, owner={OwnerClientId}: " +
                $"client attached to {player.NetworkObjectId} slot {slot}");
            // Only the owning client reports back, so the server receives at most one confirmation
            // per successful placement from that client.
            if (OwnerClientId == NetworkManager.LocalClientId) PackProtocol.ConfirmPocket(this);
            return true;
        }

        internal void ConfirmPocket(ulong sender)
        {
            // The server accepts a confirmation only from the owning client, only for a cigarette
            // it pocketed for that same client, and only while a pack is pending.
            if (IsServer && sender == OwnerClientId && pocketOwner &&
                pocketOwner.actualClientId == sender && PendingPack) PendingPack.ConfirmExtraction(this);
        }

        private bool TryPocket(PlayerControllerB player, int slot)
        {
            // The target slot must be valid and empty.
            if (!PackProp.IsSlot(player, slot) || player.ItemSlots[slot]) return false;
            bool active = slot == player.currentItemSlot;
            if (active)
            {
                // The selected slot needs the item to be equipped through SwitchToItemSlot. The
                // server never does that, and a client does it only if the player holds nothing
                // else and the reflection lookup succeeded.
                if (IsServer || player.currentlyHeldObjectServer || SwitchSlot == null) return false;
            }
            // The owner's view parents the item to the local hand holder, and every other peer
            // uses the server holder.
            Transform hand = player.IsOwner ? player.localItemHolder : player.serverItemHolder;
            if (!hand) return false;
            pocketOwner = player; pocketSlot = slot; player.ItemSlots[slot] = this; playerHeldBy = player; parentObject = hand;
            isHeld = true; heldByPlayerOnServer = true; isPocketed = true; isInFactory = player.isInsideFactory;
            hasBeenHeld = true; EnablePhysics(false); EnableItemMeshes(false);
            player.SetItemInElevator(player.isInHangarShipRoom, player.isInElevator, this);
            // For the selected slot the item is equipped through the game's slot switch. For any
            // other slot only the hotbar icon changes.
            if (active) SwitchSlot.Invoke(player, new object[] { slot, this });
            else UpdateHotbar(player, slot, this);
            return true;
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // Finger alignment applies only while the cigarette is in the hand. Pocketed items are
            // hidden, so they are skipped.
            if (isHeld && !isPocketed && parentObject) grip.Place(transform, parentObject);
            // Once the pocketed cigarette has left its recorded slot, the server clears the
            // destination so clients stop waiting or retrying.
            if (IsServer && destinationSlot.Value != NoSlot &&
                (!pocketOwner || !IsInSlot(pocketOwner, pocketSlot))) destinationSlot.Value = NoSlot;
        }

        public override void EquipItem()
        {
            // Equipping before this peer has placed the cigarette abandons the pending placement.
            if (waitingForPocket && pocketOwner == null) SupersedeInitialPlacement();
            base.EquipItem();
            // The paper sound plays only when the item defines no grab sound of its own.
            if (!itemProperties.grabSFX) PlayPaperSound(OriginalItemAudio.CigaretteGrab, .18f, 1.11f);
        }

        public override void DiscardItem()
        {
            if (waitingForPocket) SupersedeInitialPlacement();
            base.DiscardItem();
        }

        private void SupersedeInitialPlacement()
        {
            resolvedInitialPocket = true; waitingForPocket = false; grabbable = true; StopPocketRetry();
        }

        public override void PlayDropSFX()
        {
            // The drop sound plays only before the first ground contact and only when the item has
            // no drop sound configured.
            if (!hasHitGround && !itemProperties.dropSFX) PlayPaperSound(OriginalItemAudio.CigaretteDrop, .2f, 1.08f);
            base.PlayDropSFX();
        }

        private void PlayPaperSound(AudioClip clip, float volume, float pitch)
        {
            // Nothing plays on a dedicated server, before spawn, with smoking audio disabled, or
            // without a clip.
            if (!IsSpawned || !IsClient || !Smoking.SmokingAudio.Enabled || !clip) return;
            var source = GetComponent<AudioSource>();
            source.pitch = pitch;
            source.clip = clip;
            source.volume = volume;
            source.Play();
        }

        public override void SetControlTipsForItem()
        {
            HUDManager hud = HUDManager.Instance;
            if (!hud) return;
            // Only the first tip line is replaced. A HUD without that line is left as it is.
            if (hud.controlTipLines == null || hud.controlTipLines.Length == 0 ||
                !hud.controlTipLines[0]) return;
            InputAction discard = InputSystem.actions?.FindAction("Discard");
            hud.controlTipLines[0].text = DropTip(itemProperties.itemName, discard,
                StartOfRound.Instance && StartOfRound.Instance.localPlayerUsingController);
        }

        private static string DropTip(string itemName, InputAction discard, bool controller)
        {
            string label = BindingLabel(discard, controller);
            // With an empty label the tip is just "Drop" and the name. Otherwise the key is
            // appended in brackets, as "Drop X : [label]".
            return string.IsNullOrEmpty(label) ? "Drop " + itemName : "Drop " + itemName + " : [" + label + "]";
        }

        /// <summary>
        /// Returns the display string of the first non-composite binding whose device layout is, or
        /// derives from, Gamepad exactly when controller is true. With controller false, for
        /// example, gamepad bindings are skipped. Returns an empty string if no binding fits.
        /// </summary>
        internal static string BindingLabel(InputAction action, bool controller)
        {
            if (action == null) return string.Empty;
            for (int index = 0; index < action.bindings.Count; index++)
            {
                var binding = action.bindings[index];
                if (binding.isComposite || string.IsNullOrEmpty(binding.effectivePath)) continue;
                string layout = InputControlPath.TryGetDeviceLayout(binding.effectivePath);
                if (string.IsNullOrEmpty(layout) ||
                    (layout == "Gamepad" || InputSystem.IsFirstLayoutBasedOnSecond(layout, "Gamepad")) != controller)
                    continue;
                return action.GetBindingDisplayString(index);
            }
            return string.Empty;
        }

        public override void OnNetworkDespawn()
        {
            // The cigarette is cleared from every player's slots, not just the recorded owner's,
            // so no inventory keeps a reference to the despawned object.
            destinationSlot.OnValueChanged -= DestinationChanged; StopPocketRetry();
            StartOfRound round = StartOfRound.Instance;
            if (round && round.allPlayerScripts != null)
                foreach (PlayerControllerB holder in round.allPlayerScripts)
                    if (holder && holder.ItemSlots != null)
                    {
                        int found = Array.IndexOf(holder.ItemSlots, this);
                        if (found >= 0) RemoveFromSlot(holder, found);
                    }
            if (pocketOwner) RemoveFromSlot(pocketOwner, pocketSlot);
            // The elevator state is reset only for an item marked as in the ship room, and only
            // while the round still exists and the network is not shutting down.
            if (pocketOwner && isInShipRoom && round && !NetworkManager.ShutdownInProgress)
                pocketOwner.SetItemInElevator(false, false, this);
            base.OnNetworkDespawn();
        }

        internal bool IsInSlot(PlayerControllerB player, int slot) =>
            PackProp.IsSlot(player, slot) && player.ItemSlots[slot] == this;

        /// <summary>
        /// Detaches the cigarette from the player's inventory and hands, undoing the holding state
        /// when it was the server-side held object. It then hides it and blocks players and enemies
        /// from grabbing it.
        /// </summary>
        internal void ConsumeForSmoking(PlayerControllerB player)
        {
            if (player.ItemSlots != null)
            {
                int slot = Array.IndexOf(player.ItemSlots, this);
                if (slot >= 0) { player.ItemSlots[slot] = null; UpdateHotbar(player, slot, null); }
            }
            if (player.currentlyHeldObject == this) player.currentlyHeldObject = null;
            if (player.currentlyHeldObjectServer == this)
            {
                player.currentlyHeldObjectServer = null;
                player.isHoldingObject = false;
                player.twoHanded = false;
                player.activatingItem = false;
                if (player.playerBodyAnimator)
                    player.playerBodyAnimator.SetBool("cancelHolding", true);
                if (player.IsOwner && HUDManager.Instance) HUDManager.Instance.ClearControlTips();
            }
            grabbable = false; grabbableToEnemies = false; EnablePhysics(false); EnableItemMeshes(false);
        }

        internal void RemoveFromSlot(PlayerControllerB player, int slot)
        {
            // Does nothing unless the slot still holds this cigarette, so repeated removals are
            // harmless.
            if (!IsInSlot(player, slot)) return;
            player.ItemSlots[slot] = null;
            UpdateHotbar(player, slot, null);
            // When the removed item was the equipped one, switching to the same slot with no item
            // unequips it.
            if (slot == player.currentItemSlot && player.currentlyHeldObjectServer == this)
                SwitchSlot?.Invoke(player, new object[] { slot, null });
        }

        private static void UpdateHotbar(PlayerControllerB player, int slot, CigaretteProp item)
        {
            // Only the owning player's HUD is touched, and slot indexes beyond the icon array are
            // ignored.
            if (!player.IsOwner || !HUDManager.Instance || HUDManager.Instance.itemSlotIcons == null ||
                slot >= HUDManager.Instance.itemSlotIcons.Length || !HUDManager.Instance.itemSlotIcons[slot]) return;
            Image icon = HUDManager.Instance.itemSlotIcons[slot];
            icon.sprite = item ? item.itemProperties.itemIcon : null;
            icon.enabled = item != null;
        }
    }
}
