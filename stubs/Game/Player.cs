// Stand-in for the host game's player controller: item slots, grab, slot switch, discard, item
// activation, carry weight, stamina, damage and death. Actions are asked of the host and carried
// back to every peer through the game's own messages (GameRpc), as the game's RPCs do.
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom = true, isInElevator = true;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject, currentlyHeldObjectServer, ItemOnlySlot;
        public Transform localItemHolder, serverItemHolder, headCostumeContainer, playerGlobalHead;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public AudioSource itemAudio;
        public bool isHoldingObject, twoHanded, activatingItem, inSpecialMenu, inTerminalMenu, disableMoveInput, disableLookInput,
            inSpecialInteractAnimation, isGrabbingObjectAnimation, criticallyInjured, isSprinting;
        public QuickMenuManager quickMenuManager;
        public Image cursorIcon, sprintMeterUI;
        public TextMeshProUGUI cursorTip;
        public float carryWeight = 1, sprintMeter = 1, sprintTime = 11;
        public int health = 100;
        private GrabbableObject currentlyGrabbingObject;
        private bool throwingObject;
        private InputActionAsset inputAsset;

        public override void OnNetworkSpawn()
        {
            actualClientId = OwnerClientId;
            isPlayerControlled = true;
            name = "Player " + actualClientId;
            StartOfRound.Instance.AddPlayer(this);
            if (!IsOwner) { gameplayCamera.enabled = false; return; }
            gameplayCamera.tag = "MainCamera";
            GameNetworkManager.Instance.localPlayerController = this;
            quickMenuManager = Object.FindObjectOfType<QuickMenuManager>();
            HUDManager hud = HUDManager.Instance;
            cursorIcon = hud.cursorIcon; cursorTip = hud.cursorTip; sprintMeterUI = hud.sprintMeterUI;
            inputAsset = InputSystem.actions;
            inputAsset.FindAction("ActivateItem").performed += ActivateItemPerformed;
            inputAsset.FindAction("ActivateItem").canceled += ActivateItemCanceled;
            inputAsset.FindAction("Discard").performed += DiscardPerformed;
        }

        public override void OnNetworkDespawn()
        {
            if (inputAsset != null)
            {
                inputAsset.FindAction("ActivateItem").performed -= ActivateItemPerformed;
                inputAsset.FindAction("ActivateItem").canceled -= ActivateItemCanceled;
                inputAsset.FindAction("Discard").performed -= DiscardPerformed;
            }
            if (StartOfRound.Instance) StartOfRound.Instance.RemovePlayer(this);
            // A player who leaves lets go of what it carried.
            if (!NetworkManager.ShutdownInProgress) Died();
        }

        /// <summary>Slot switches and drops work in a special menu; item use does not.</summary>
        private bool CanAct => IsOwner && isPlayerControlled && !isPlayerDead && !inTerminalMenu
            && !(quickMenuManager && quickMenuManager.isMenuOpen);

        private void ActivateItemPerformed(InputAction.CallbackContext context)
        {
            if (CanAct && !inSpecialMenu && currentlyHeldObjectServer && !isGrabbingObjectAnimation)
            {
                activatingItem = true;
                currentlyHeldObjectServer.ItemActivate(true, true);
            }
        }

        private void ActivateItemCanceled(InputAction.CallbackContext context)
        {
            if (!IsOwner || !activatingItem) return;
            activatingItem = false;
            if (currentlyHeldObjectServer) currentlyHeldObjectServer.ItemActivate(false, false);
        }

        private void DiscardPerformed(InputAction.CallbackContext context)
        {
            if (CanAct && currentlyHeldObjectServer && !throwingObject) DiscardHeldObject();
        }

        /// <summary>The owner reaches for an item; the host validates and every peer places it.</summary>
        public void BeginGrabObject()
        {
            if (!CanAct || currentlyGrabbingObject == null) return;
            GrabbableObject target = currentlyGrabbingObject;
            if (!target.grabbable || target.isHeld || FirstEmptyItemSlot() < 0) { currentlyGrabbingObject = null; return; }
            isGrabbingObjectAnimation = true;
            GameRpc.ToServer(this, GameRpc.Grab, target.NetworkObjectId);
        }

        /// <summary>The owner's aim: the nearest spawned item of that name that can be grabbed.</summary>
        internal bool AimAt(string itemName)
        {
            currentlyGrabbingObject = Object.FindObjectsOfType<GrabbableObject>()
                .Where(item => item.IsSpawned && item.grabbable && !item.isHeld && string.Equals(item.itemProperties?.itemName, itemName, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => (item.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
            return currentlyGrabbingObject;
        }

        internal void GrabServer(GrabbableObject item)
        {
            bool valid = item && item.grabbable && !item.isHeld && FirstEmptyItemSlot() >= 0 && isPlayerControlled && !isPlayerDead;
            if (valid) item.NetworkObject.ChangeOwnership(actualClientId);
            GameRpc.ToClients(this, GameRpc.Grabbed, valid ? 1UL : 0UL, item ? item.NetworkObjectId : 0);
        }

        /// <summary>
        /// Unlike the game's ClientRpc of this name, this is an ordinary method with no RPC
        /// attribute, so calling it changes only the peer it runs on.
        /// </summary>
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            isGrabbingObjectAnimation = false;
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject network) || !network.TryGetComponent(out GrabbableObject item))
            {
                currentlyGrabbingObject = null;
                return;
            }
            currentlyGrabbingObject = item;
            item.isHeld = true; item.hasBeenHeld = true; item.heldByPlayerOnServer = true;
            item.playerHeldBy = this;
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.EnablePhysics(false);
            carryWeight += Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
            SwitchToItemSlot(FirstEmptyItemSlot(), item);
            if (item.itemProperties.grabSFX && itemAudio) itemAudio.PlayOneShot(item.itemProperties.grabSFX);
            currentlyGrabbingObject = null;
        }

        /// <summary>A joining client learns what each player already carries, slot by slot.</summary>
        internal void SyncHeldItem(GrabbableObject item, int slot, int selected)
        {
            item.isHeld = true; item.hasBeenHeld = true; item.heldByPlayerOnServer = true;
            item.playerHeldBy = this;
            item.parentObject = serverItemHolder;
            item.EnablePhysics(false);
            ItemSlots[slot] = item;
            carryWeight += Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
            currentItemSlot = selected;
            if (slot == selected) { currentlyHeldObjectServer = item; isHoldingObject = true; item.EquipItem(); }
            else item.PocketItem();
        }

        internal int FirstEmptyItemSlot()
        {
            if (!ItemSlots[currentItemSlot]) return currentItemSlot;
            for (int slot = 0; slot < ItemSlots.Length; slot++) if (!ItemSlots[slot]) return slot;
            return -1;
        }

        /// <summary>The owner asks for another slot; every peer pockets the held item and equips the slot's.</summary>
        internal void SwitchItemSlot(int slot)
        {
            if (CanAct && (uint)slot < ItemSlots.Length && slot != currentItemSlot) GameRpc.ToServer(this, GameRpc.Switch, (ulong)slot);
        }

        internal void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (currentlyHeldObjectServer && ItemSlots[currentItemSlot] == currentlyHeldObjectServer && slot != currentItemSlot)
            {
                currentlyHeldObjectServer.PocketItem();
                if (currentlyHeldObjectServer.itemProperties.pocketSFX && itemAudio) itemAudio.PlayOneShot(currentlyHeldObjectServer.itemProperties.pocketSFX);
            }
            currentItemSlot = slot;
            if (fillSlotWithItem) ItemSlots[slot] = fillSlotWithItem;
            GrabbableObject item = ItemSlots[slot];
            currentlyHeldObjectServer = item;
            if (IsOwner) currentlyHeldObject = item;
            isHoldingObject = item;
            if (IsOwner && HUDManager.Instance)
            {
                HUDManager.Instance.ClearControlTips();
                HUDManager.Instance.ShowSlot(this, slot);
                HUDManager.Instance.UpdateWeightCounter();
            }
            if (!item) return;
            item.playerHeldBy = this;
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.EquipItem();
            if (IsOwner) item.SetControlTipsForItem();
        }

        /// <summary>
        /// placeObject, parentObjectTo, placePosition and matchRotationOfParent are ignored in this
        /// stub, and every discard goes to the host as a plain throw; the game's method uses them
        /// to place the item on a surface or parent object.
        /// </summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (!currentlyHeldObjectServer) return;
            throwingObject = true;
            GameRpc.ToServer(this, GameRpc.Throw, currentlyHeldObjectServer.NetworkObjectId);
        }

        /// <summary>
        /// floorYRot is ignored in this stub, so the dropped item's floorYRot field is never set
        /// from it, unlike the game, which records it on the item.
        /// </summary>
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            throwingObject = false;
            int slot = System.Array.IndexOf(ItemSlots, dropObject);
            if (slot >= 0) ItemSlots[slot] = null;
            if (currentlyHeldObjectServer == dropObject)
            {
                currentlyHeldObjectServer = null; isHoldingObject = false;
                if (IsOwner) currentlyHeldObject = null;
            }
            carryWeight = Mathf.Clamp(carryWeight - Mathf.Clamp(dropObject.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            dropObject.DiscardItem();
            dropObject.Drop(targetFloorPosition);
            dropObject.isInElevator = droppedInElevator; dropObject.isInShipRoom = droppedInShipRoom;
            if (IsOwner && HUDManager.Instance)
            {
                HUDManager.Instance.ClearControlTips();
                HUDManager.Instance.ShowSlot(this, currentItemSlot);
                HUDManager.Instance.UpdateWeightCounter();
            }
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }

        public void SetInSpecialMenu(bool setInMenu, SpecialHUDMenu menuType = SpecialHUDMenu.None)
        {
            inSpecialMenu = setInMenu;
            HUDManager.Instance.currentSpecialMenu = setInMenu ? menuType : SpecialHUDMenu.None;
            Cursor.lockState = setInMenu ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = setInMenu;
            if (!setInMenu) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        /// <summary>A blow that would kill is survived once with 5 health, unless already critically injured.</summary>
        public void DamagePlayer(int damageNumber)
        {
            // This stub's DamagePlayer takes only the amount, while the game's also takes
            // arguments for the damage sound, whether to send the RPC, cause of death, death
            // animation, fall damage and force.
            if (!IsOwner || isPlayerDead) return;
            if (health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50) { health = 5; criticallyInjured = true; }
            else health = Mathf.Clamp(health - damageNumber, 0, 100);
            GameRpc.ToServer(this, GameRpc.Health, (ulong)health);
            if (health <= 0) KillPlayer();
        }

        /// <summary>Where a player stands decides whether it is in the ship or the facility.</summary>
        internal void MoveTo(Vector3 position)
        {
            transform.position = position;
            isInHangarShipRoom = isInElevator = Mathf.Abs(position.x) < 6 && Mathf.Abs(position.z) < 8 && position.y < 5;
            isInsideFactory = position.z > 100;
            foreach (GrabbableObject item in ItemSlots) if (item) { item.isInShipRoom = isInHangarShipRoom; item.isInFactory = isInsideFactory; }
        }

        /// <summary>
        /// This stub's KillPlayer takes no arguments, while the game's takes the body's velocity,
        /// whether to spawn a body, cause of death, death animation and a position offset.
        /// </summary>
        internal void KillPlayer() { if (IsOwner && !isPlayerDead) GameRpc.ToServer(this, GameRpc.Kill); }

        internal void Died()
        {
            for (int slot = 0; slot < ItemSlots.Length; slot++)
                if (ItemSlots[slot]) SetObjectAsNoLongerHeld(true, true, transform.position, ItemSlots[slot]);
            isPlayerDead = true; isPlayerControlled = false; health = 0;
        }

        /// <summary>Sprinting (the Sprint key held) drains the meter faster the heavier the load.</summary>
        private void Update()
        {
            if (!IsOwner || isPlayerDead) return;
            isSprinting = inputAsset?.FindAction("Sprint").pressed == true && sprintMeter > 0;
            if (isSprinting) sprintMeter = Mathf.Clamp(sprintMeter - Time.deltaTime / sprintTime * carryWeight, 0f, 1f);
        }

        /// <summary>Standing still, the meter refills, slower the heavier the load.</summary>
        private void LateUpdate()
        {
            if (!IsOwner || isPlayerDead) return;
            if (!isSprinting) sprintMeter = Mathf.Clamp(sprintMeter + Time.deltaTime / (sprintTime + 4f) / carryWeight, 0f, 1f);
            if (sprintMeterUI) sprintMeterUI.fillAmount = sprintMeter;
        }
    }
}
