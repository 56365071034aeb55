/*
 * Implements a networked cigarette pack whose contents and lid live in one server-written ulong:
 * the low five bits mark which slots hold a cigarette, the next bit marks the lid open, and the
 * higher bits count revisions bumped on every server change. The local holder asks to open, take,
 * return or close through PackProtocol, sending the state it last saw, and HandleRequest on the
 * server checks ownership, holder and revision before changing that state. Each replicated change
 * reaches StateChanged on every peer, which plays sounds, ends the local wait, shows slot meshes
 * and opens or closes the PackMenu. A take spawns a cigarette into an inventory slot and, for a
 * remote player, stays staged until confirmed or timed out. LateUpdate drives timeouts, retries,
 * the lid tween and a hand-grip offset.
 */
using System;
using GameNetcodeStuff;
using LethalSmoking.Smoking;
using LethalSmoking.UI;
using Unity.Netcode;
using UnityEngine;

namespace LethalSmoking.Items {
    internal sealed class PackProp : PhysicsProp {
        internal const int Capacity = 5;
        /// <summary>
        /// Low five bits, 0b11111 = 31, one bit per slot (slot n at bit n), so a new pack starts
        /// full.
        /// </summary>
        private const int FullMask = (1 << Capacity) - 1;
        /// <summary>
        /// Bit 5 (value 32) marks the lid open; bits from 6 upward hold the revision counter that
        /// ChangeState increments.
        /// </summary>
        private const int OpenBit = 1 << Capacity;
        /// <summary>
        /// Marker ORed above the mask bits in saved data; LoadItemSaveData accepts only values
        /// whose non-mask bits equal it exactly.
        /// </summary>
        private const int SaveTag = 0x4C530200;
        /// <summary>
        /// Fully open lid angle in degrees, also the full travel that AnimateLid scales its
        /// durations by.
        /// </summary>
        internal const float OpenAngle = 155f;
        /// <summary>
        /// Seconds for a full 0-to-155 sweep; shorter moves take proportionally less.
        /// </summary>
        private const float OpenDuration = 0.15f;
        private const float CloseDuration = 0.18f;

        /// <summary>
        /// Starts at 31: full, closed, revision 0. Only the server writes it; every peer reacts
        /// through StateChanged.
        /// </summary>
        private readonly NetworkVariable<ulong> state = new NetworkVariable<ulong>(FullMask,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server side: a cigarette spawned into a remote player's slot and awaiting that client's
        /// confirmation. extractedBit is the pack bit it came from, which stays set until
        /// ResolveExtraction commits.
        /// </summary>
        private CigaretteProp extraction;
        private int extractedBit;
        /// <summary>
        /// Client request id kept so a rolled-back extraction can be rejected back to
        /// extractionOwner.
        /// </summary>
        private uint extractionRequest;
        private ulong extractionOwner;
        private float extractionDeadline;
        private bool extractionPending;
        private bool meshesVisible = true;
        /// <summary>
        /// Mask the server writes into the state at spawn; set from save data, full by default.
        /// </summary>
        private int initialMask = FullMask;
        /// <summary>
        /// Server side: the player who opened the lid. Only they may take, return or close, and
        /// UpdateReader closes the pack once they are lost.
        /// </summary>
        private PlayerControllerB reader;
        private Transform lid;
        private GameObject[] visualSlots;
        private MeshRenderer[][] visualMeshes;
        private Quaternion closedRotation;
        private Vector3 hingeAxis;
        private float rearSign;
        private float lidAngle, lidStart, lidTarget, lidElapsed;
        /// <summary>
        /// Unscaled time the reader was first seen invalid, or -1 while valid; gives a 0.35 s grace
        /// before closing.
        /// </summary>
        private float readerLostAt = -1f;
        /// <summary>
        /// Local wish to have the menu open; it survives retries and is cleared when the
        /// interaction ends or gives up.
        /// </summary>
        private bool wantsOpen;
        /// <summary>
        /// Id of the single local request awaiting an answer. Any state change, a matching
        /// rejection or the response deadline clears it.
        /// </summary>
        private uint? pendingRequest;
        private uint nextRequest;
        private float responseDeadline;
        private PackMenu menu;
        private AudioSource packSounds;
        private Transform remoteGripHolder, thumbJoint, thumbTip;
        private Transform packVisual;
        private Vector3 packVisualHome;
        /// <summary>
        /// How far packVisual is pushed back along its local -z for remote holders, eased toward a
        /// target each frame.
        /// </summary>
        private float remoteGripOffset;
        /// <summary>
        /// Unscaled time of the next open attempt, 0 for none; openRetries is the number of
        /// attempts left.
        /// </summary>
        private float openRetryAt;
        private int openRetries;
        internal static Item CigaretteItem { get; set; }
        internal static Sprite CigarettePackIcon { get; set; }

        /// <summary>
        /// Slot bits only; the open bit and revision are masked off.
        /// </summary>
        internal int Mask => (int)(state.Value & FullMask);
        private bool IsOpen => (state.Value & OpenBit) != 0;
        internal bool Busy => pendingRequest != null;

        /// <summary>
        /// Hooks state into this behaviour's replicated variables so its value syncs to clients.
        /// </summary>
        protected override void __initializeVariables() {
            state.Initialize(this);
            __nameNetworkVariable(state, "state");
            NetworkVariableFields.Add(state);
            base.__initializeVariables();
        }

        /// <summary>
        /// Finds the lid and Slot01 through Slot05 once (a cached lid ends the call early) and
        /// caches each slot's renderers. Throws if any part is missing.
        /// </summary>
        internal void CheckVisuals() {
            if (lid) return;
            visualSlots = new GameObject[Capacity];
            visualMeshes = new MeshRenderer[Capacity][];
            foreach (Transform child in GetComponentsInChildren<Transform>(true)) {
                if (child.name == "PackLid") {
                    lid = child;
                    closedRotation = child.localRotation;
                    // Pack's right axis expressed in the lid parent's space, so SetLid can rotate
                    // in that space.
                    hingeAxis = child.parent.InverseTransformDirection(transform.right);
                    // A lid behind the pack centre (negative local z) gives -1, which reverses the
                    // rotation direction.
                    rearSign = Mathf.Sign(transform.InverseTransformPoint(child.position).z);
                }
                // Only six-character names starting Slot0 count; the last digit minus '1' is the
                // index, so Slot01 maps to 0 and Slot05 to 4, while Slot00 gives -1 and Slot06
                // gives 5 and the unsigned compare drops both.
                if (child.name.Length == 6 && child.name.StartsWith("Slot0", StringComparison.Ordinal)) {
                    int index = child.name[5] - '1';
                    if ((uint)index < Capacity) visualSlots[index] = child.gameObject;
                }
            }
            if (lid) {
                // Climbs from the lid to the pack's direct child, the part UpdateRemoteGrip moves,
                // and records its rest position.
                packVisual = lid;
                while (packVisual.parent != transform) packVisual = packVisual.parent;
                packVisualHome = packVisual.localPosition;
            }
            if (!lid || Array.Exists(visualSlots, part => !part)) {
                throw new InvalidOperationException("Cibarettes requires PackLid and Slot01 through Slot05.");
            }
            for (int slot = 0; slot < Capacity; slot++) visualMeshes[slot] = visualSlots[slot].GetComponentsInChildren<MeshRenderer>(true);
        }

        public override void OnNetworkSpawn() {
            base.OnNetworkSpawn();
            CheckVisuals();
            PackProtocol.Register(NetworkManager);
            // Only the server seeds the state: the mask, possibly loaded from save, closed and at
            // revision 0.
            if (IsServer) state.Value = (uint)initialMask;
            state.OnValueChanged += StateChanged;
            // Lid snaps to the current state without tweening, so a pack that spawns open appears
            // open without a swing.
            lidTarget = IsOpen ? OpenAngle : 0f;
            SetLid(lidTarget);
        }

        public override void OnNetworkDespawn() {
            state.OnValueChanged -= StateChanged;
            // Breaks the staged cigarette's link so it no longer points at this despawned pack.
            if (extraction) extraction.PendingPack = null;
            extraction = null;
            extractionPending = false;
            reader = null;
            readerLostAt = -1f;
            openRetryAt = 0f;
            openRetries = 0;
            wantsOpen = false;
            pendingRequest = null;
            CloseMenu();
            base.OnNetworkDespawn();
        }

        internal bool HasLocalMenu => menu && menu.IsInteractionActive;

        public override void OnLostOwnership() {
            EndInteraction();
            base.OnLostOwnership();
        }

        /// <summary>
        /// Saves the live mask once spawned, otherwise the mask loaded or defaulted earlier.
        /// </summary>
        public override int GetItemDataToSave() => SaveTag | (IsSpawned ? Mask : initialMask);

        public override void LoadItemSaveData(int saveData) {
            // Example: SaveTag | 22 restores bits 1, 2 and 4 (0b10110); any value whose upper bits
            // differ from SaveTag, such as 0, gives a full pack.
            initialMask = (saveData & ~FullMask) == SaveTag ? saveData & FullMask : FullMask;
            // A pack that already spawned gets the mask at once; ChangeState also closes the lid.
            if (IsSpawned && IsServer) ChangeState(initialMask, false);
        }

        /// <summary>
        /// Only a button press from a local player holding the pack in hand starts an open, and
        /// only with no open or request under way and no terminal or special menu up.
        /// </summary>
        public override void ItemActivate(bool used, bool buttonDown = true) {
            PlayerControllerB local = LocalPlayer();
            if (!buttonDown || !IsSpawned || !CanRead(local) || wantsOpen || Busy ||
                local.inSpecialMenu || local.inTerminalMenu || !HUDManager.Instance) return;
            wantsOpen = true;
            // Four attempts in total, counted down by TryOpenWhenReady.
            openRetries = 4;
            TryOpenWhenReady();
        }

        public override void PocketItem() { EndInteraction(); base.PocketItem(); }
        public override void DiscardItem() { EndInteraction(); base.DiscardItem(); }

        public override void EnableItemMeshes(bool enable) {
            meshesVisible = enable;
            base.EnableItemMeshes(enable);
            if (lid) RefreshVisualSlots();
        }

        public override void LateUpdate() {
            base.LateUpdate();
            if (!IsSpawned) return;
            if (IsServer) {
                // A staged extraction is resolved as unconfirmed when the cigarette is gone, its 7
                // s deadline passes or its owner disconnects.
                if (extractionPending && (!extraction || Time.unscaledTime >= extractionDeadline ||
                    !NetworkManager.ConnectedClients.ContainsKey(extractionOwner))) ResolveExtraction(false);
                UpdateReader();
            }
            if (openRetryAt > 0f && Time.unscaledTime >= openRetryAt) TryOpenWhenReady();
            if (menu && (!CanRead(LocalPlayer()) || !menu.IsInteractionActive)) EndInteraction();
            // A request unanswered by its deadline is handled as an Unavailable rejection, which
            // may schedule another open attempt.
            if (pendingRequest != null && Time.unscaledTime >= responseDeadline)
                OnRejected(pendingRequest.Value, PackProtocol.Result.Unavailable); // Closing is also confirmed by state.
            // Every peer tweens toward the replicated state each frame.
            AnimateLid(IsOpen ? OpenAngle : 0f, Time.deltaTime);
            UpdateRemoteGrip();
        }

        /// <summary>
        /// Server only, while open. A reader who is missing, dead or disconnected closes the pack
        /// at once; one who still exists but no longer reads or owns it gets 0.35 s first.
        /// </summary>
        private void UpdateReader() {
            if (!IsOpen) return;
            if (reader && CanRead(reader) && OwnerClientId == reader.actualClientId &&
                NetworkManager.ConnectedClients.ContainsKey(OwnerClientId)) { readerLostAt = -1f; return; }
            float unscaled = Time.unscaledTime;
            if (readerLostAt < 0f) readerLostAt = unscaled;
            if (!reader || reader.isPlayerDead ||
                !NetworkManager.ConnectedClients.ContainsKey(reader.actualClientId) ||
                unscaled - readerLostAt >= 0.35f) {
                reader = null;
                readerLostAt = -1f;
                // Closes but keeps the slot mask.
                ChangeState(Mask, false);
            }
        }

        /// <summary>
        /// Example: with openRetries at 4 the post-decrement lets four calls through (4, 3, 2, 1);
        /// the fifth sees 0 and drops the wish.
        /// </summary>
        private void TryOpenWhenReady() {
            openRetryAt = 0f;
            PlayerControllerB local = LocalPlayer();
            if (!wantsOpen || !CanRead(local) || local.inSpecialMenu || local.inTerminalMenu || openRetries-- <= 0) {
                wantsOpen = false;
                return;
            }
            // Requests are sent only once this client owns the pack; until then it waits 0.35 s
            // and tries again, still spending an attempt.
            if (!IsOwner) {
                openRetryAt = Time.unscaledTime + 0.35f;
                return;
            }
            Request(PackProtocol.Action.Open);
        }

        /// <summary>
        /// For a pack in a remote player's hand, slides the visible mesh back along its local -z so
        /// the holder's thumb stays in front of the box collider's front face.
        /// </summary>
        private void UpdateRemoteGrip() {
            PlayerControllerB holder = playerHeldBy;
            Transform source = holder && !holder.IsOwner && isHeld && !isPocketed &&
                parentObject == holder.serverItemHolder ? parentObject : null;
            if (!source) {
                if (remoteGripOffset > 0f) packVisual.localPosition = packVisualHome;
                remoteGripOffset = 0f;
                return;
            }
            // Bone lookups run only when the holder transform changes.
            if (remoteGripHolder != source) {
                remoteGripHolder = source;
                thumbJoint = source.parent ? source.parent.Find("finger1.R/finger1.R.001") : null;
                thumbTip = thumbJoint ? thumbJoint.Find("finger1.R.001_end") : null;
            }
            float desired = 0.024f;
            if (thumbJoint && thumbTip && propColliders[0] is BoxCollider box) {
                float localThumb = Mathf.Min(transform.InverseTransformPoint(thumbJoint.position).z,
                    transform.InverseTransformPoint(thumbTip.position).z);
                // Example: box centre z 0 and size z 0.04 put the front face at 0.02; a thumb at z
                // 0.01 gives 0.02 + 0.012 - 0.01 = 0.022, inside the 0 to 0.048 clamp.
                desired = Mathf.Clamp(box.center.z + box.size.z * 0.5f + 0.012f - localThumb, 0f, 0.048f);
            }
            // Eases at 0.35 units per second rather than jumping.
            remoteGripOffset = Mathf.MoveTowards(remoteGripOffset, desired, 0.35f * Time.deltaTime);
            packVisual.localPosition = packVisualHome - Vector3.forward * remoteGripOffset;
        }

        /// <summary>
        /// A new target restarts the tween from the current angle, so reversing midway stays
        /// smooth.
        /// </summary>
        private void AnimateLid(float target, float elapsed) {
            if (lidTarget != target) { lidStart = lidAngle; lidTarget = target; lidElapsed = 0f; }
            if (lidAngle == target) return;
            bool opening = target > lidStart;
            // Example: closing from 77.5 degrees takes 0.18 × 77.5 / 155 = 0.09 s.
            float duration = (opening ? OpenDuration : CloseDuration) * Mathf.Abs(target - lidStart) / OpenAngle;
            lidElapsed += elapsed;
            float time = Mathf.Clamp01(lidElapsed / duration);
            float remaining = 1f - time;
            // Opening starts slowly and speeds up at the end; closing starts fast and settles
            // (ease-out cubic).
            float curved = opening ? 0.08f * time + 0.92f * time * time * time
                : 1f - remaining * remaining * remaining;
            // The last step lands exactly on the target so the equality check above stops further
            // work.
            SetLid(time >= 1f ? target : Mathf.Lerp(lidStart, target, curved));
        }

        /// <summary>
        /// Drops the wish, closes the menu and, if this owner sees the lid open, asks the server to
        /// close; does nothing when there is neither wish nor menu.
        /// </summary>
        internal void EndInteraction() {
            if (!wantsOpen && !menu) return;
            wantsOpen = false;
            openRetryAt = 0f;
            CloseMenu();
            if (IsSpawned && IsOpen && IsOwner) Request(PackProtocol.Action.Close);
        }

        /// <summary>
        /// Asks the server to move one cigarette between a pack slot and a player slot; ignored
        /// unless the menu is up on an open pack with no request in flight.
        /// </summary>
        internal void Transfer(bool take, int packSlot, int playerSlot, ulong itemId) {
            if (!menu || !wantsOpen || !IsOpen || Busy) return;
            Request(take ? PackProtocol.Action.Take : PackProtocol.Action.Return, packSlot, playerSlot, itemId);
        }

        private void Request(PackProtocol.Action action, int packSlot = -1, int playerSlot = -1,
            ulong itemId = 0) {
            // Ids only grow, so a late answer to an older request fails the match in OnRejected.
            uint request = ++nextRequest;
            pendingRequest = request;
            // Take waits 9 s, longer than the server's 7 s staging window for a remote extraction;
            // other actions wait 2.5 s.
            responseDeadline = Time.unscaledTime + (action == PackProtocol.Action.Take ? 9f : 2.5f);
            // Sends the whole state as the revision the server must still hold.
            PackProtocol.Send(this, request, state.Value, action, packSlot, playerSlot, itemId);
        }

        internal void OnRejected(uint request, PackProtocol.Result result) {
            if (pendingRequest != request) return;
            pendingRequest = null;
            PackProtocol.Trace(() => $"Pack {NetworkObjectId} local request ended: {result}, localState={state.Value}, {HolderDescription()}");
            // While still trying to open without a menu, any result but Full schedules another
            // attempt in 0.35 s if attempts remain; otherwise the wish is dropped unless a menu is
            // up.
            if (wantsOpen && !menu && result != PackProtocol.Result.Full && openRetries > 0)
                openRetryAt = Time.unscaledTime + 0.35f;
            else if (!menu) wantsOpen = false;
            if (menu) menu.RefreshSlots();
        }

        /// <summary>
        /// Clients only. A toggled open bit picks the paper open or close clip; otherwise, only
        /// while open after the change, a mask change picks drop if any bit was newly set and grab
        /// if bits were only cleared.
        /// </summary>
        private void PlayStateSound(ulong previous, ulong next) {
            if (!IsClient || !SmokingAudio.Enabled) return;
            bool opened = ((previous ^ next) & OpenBit) != 0;
            AudioClip clip;
            if (opened) clip = (next & OpenBit) != 0 ? OriginalItemAudio.PaperOpen : OriginalItemAudio.PaperClose;
            else {
                if ((next & OpenBit) == 0) return;
                // Example: 31 to 30 sets no new bit, so the grab clip plays.
                ulong removed = previous & FullMask;
                ulong added = next & FullMask;
                if (removed == added) return;
                clip = (added & ~removed) != 0 ? OriginalItemAudio.CigaretteDrop : OriginalItemAudio.CigaretteGrab;
            }
            if (!clip) return;
            if (!packSounds) packSounds = SmokingAudio.Source(gameObject, false);
            // 2D for the owner holding it locally, 3D for everyone else.
            packSounds.spatialBlend = IsOwner && playerHeldBy && playerHeldBy.IsOwner ? 0f : 1f;
            packSounds.pitch = opened ? 1.1f : 1.17f;
            packSounds.clip = clip;
            packSounds.volume = opened ? 0.22f : 0.14f;
            packSounds.Play();
        }

        /// <summary>
        /// Any replicated change clears the pending request, whatever it was.
        /// </summary>
        private void StateChanged(ulong previous, ulong next) {
            PlayStateSound(previous, next);
            pendingRequest = null;
            RefreshVisualSlots();
            // Closed: a still-wanted open is retried in 0.35 s if attempts remain, and any menu
            // closes.
            if (!IsOpen) {
                if (wantsOpen && !menu && openRetries > 0 && CanRead(LocalPlayer()))
                    openRetryAt = Time.unscaledTime + 0.35f;
                else wantsOpen = false;
                CloseMenu();
            } else if (IsOwner && CanRead(LocalPlayer())) {
                // Open but no longer wanted, for instance after the interaction ended while Open
                // was in flight, so close it.
                if (!wantsOpen) Request(PackProtocol.Action.Close);
                else if (!menu) {
                    menu = PackMenu.Open(this, LocalPlayer(), CigarettePackIcon);
                    // If no menu can be created, ending the interaction sends the pack closed
                    // again.
                    if (!menu) EndInteraction();
                }
                if (menu) menu.RefreshSlots();
            }
        }

        /// <summary>
        /// Clears the field before Close so any call back into this pack during Close sees no menu.
        /// </summary>
        private void CloseMenu() {
            if (!menu) return;
            PackMenu old = menu;
            menu = null;
            old.Close();
        }

        /// <summary>
        /// Server-side check and apply of one client request; the result goes back to the sender,
        /// who must own the pack and be connected.
        /// </summary>
        internal PackProtocol.Result HandleRequest(ulong sender, ulong revision,
            PackProtocol.Action action, int packSlot, int playerSlot, ulong itemId) {
            if (!IsServer || !IsSpawned || OwnerClientId != sender || !NetworkManager.ConnectedClients.ContainsKey(sender))
                return PackProtocol.Result.Unavailable;
            PlayerControllerB holder = playerHeldBy;
            // Close from the current reader skips the revision check, so it works even from stale
            // client state.
            if (action == PackProtocol.Action.Close && IsOpen && reader && reader.actualClientId == sender) {
                reader = null;
                ChangeState(Mask, false);
                return PackProtocol.Result.Changed;
            }
            // Any server change since the client's snapshot gives OutOfDate.
            if (state.Value != revision) return PackProtocol.Result.OutOfDate;
            if (!CanRead(holder) || holder.actualClientId != sender) return PackProtocol.Result.Unavailable;
            if (action == PackProtocol.Action.Open) {
                // Another reader keeps the pack; the same holder reopening just bumps the
                // revision.
                if (IsOpen && reader != holder) return PackProtocol.Result.Unavailable;
                reader = holder;
                readerLostAt = -1f;
                ChangeState(Mask, true);
                return PackProtocol.Result.Changed;
            }
            // Take and Return need an open pack read by this holder, no staged extraction and a
            // pack slot from 0 to 4; the unsigned cast rejects negatives.
            if (extractionPending || !IsOpen || holder != reader || (uint)packSlot >= Capacity)
                return PackProtocol.Result.Unavailable;
            // Take with player slot -1 picks the first free slot other than the held one.
            if (action == PackProtocol.Action.Take && playerSlot == -1) {
                playerSlot = FirstFreeSlot(holder);
                if (playerSlot < 0) return PackProtocol.Result.Full;
            }
            // The held slot holds the pack itself and never gives or receives a cigarette.
            if (!IsSlot(holder, playerSlot) || playerSlot == holder.currentItemSlot)
                return PackProtocol.Result.Unavailable;
            int bit = 1 << packSlot;
            // Take from an empty pack slot falls through to Unavailable at the end.
            if (action == PackProtocol.Action.Take && (Mask & bit) != 0) {
                if (holder.ItemSlots[playerSlot]) return PackProtocol.Result.Full;
                return Extract(holder, playerSlot, bit);
            }
            if (action == PackProtocol.Action.Return) {
                if ((Mask & bit) != 0) return PackProtocol.Result.Full;
                // The item must match the client's claim: a live, unused cigarette with that id,
                // owned by the sender and pocketed by this holder in that slot.
                if (!(holder.ItemSlots[playerSlot] is CigaretteProp pocketed) || !pocketed || pocketed.itemUsedUp ||
                    !pocketed.IsSpawned || pocketed.NetworkObjectId != itemId ||
                    pocketed.OwnerClientId != sender || pocketed.playerHeldBy != holder ||
                    !pocketed.isPocketed)
                    return PackProtocol.Result.InvalidItem;
                // Removes the cigarette and sets the pack bit in the same server step.
                pocketed.NetworkObject.Despawn(true);
                ChangeState(Mask | bit, true);
                return PackProtocol.Result.Changed;
            }
            return PackProtocol.Result.Unavailable;
        }

        /// <summary>
        /// Spawns a cigarette into the player's slot. The host's own player commits at once; a
        /// remote player's take stays staged with the pack bit still set until ConfirmExtraction or
        /// the LateUpdate timeout.
        /// </summary>
        private PackProtocol.Result Extract(PlayerControllerB player, int playerSlot, int bit) {
            // A player owned by this host also needs localItemHolder.
            if (!CigaretteItem || !player.serverItemHolder || (player.IsOwner && !player.localItemHolder))
                return PackProtocol.Result.Unavailable;
            GameObject cigaretteObject = UnityEngine.Object.Instantiate(CigaretteItem.spawnPrefab,
                player.transform.position, Quaternion.identity);
            CigaretteProp cigarette = cigaretteObject.GetComponent<CigaretteProp>();
            bool placed = false;
            try {
                placed = cigarette.SpawnInSlot(player, playerSlot);
            }
            catch (Exception exception) {
                Debug.LogError("[LethalSmoking] Cigarette spawn failed: " + exception);
            }
            if (placed) {
                if (NetworkManager.IsClient && player.actualClientId == NetworkManager.LocalClientId) {
                    ChangeState(Mask & ~bit, true);
                    return PackProtocol.Result.Changed;
                }
                extraction = cigarette;
                cigarette.PendingPack = this;
                extractionPending = true;
                extractedBit = bit;
                extractionOwner = player.actualClientId;
                extractionDeadline = Time.unscaledTime + 7f;
                PackProtocol.Trace(() => $"Cigarette {cigarette.NetworkObjectId}: staged for {extractionOwner} slot {playerSlot} from pack {NetworkObjectId}");
                return PackProtocol.Result.Pending;
            }
            // Failed placement: despawn if it reached the network, otherwise destroy the local
            // instance.
            if (cigarette.IsSpawned) cigarette.NetworkObject.Despawn(true);
            else UnityEngine.Object.Destroy(cigaretteObject);
            return PackProtocol.Result.Unavailable;
        }

        internal void RecordExtractionRequest(uint request) { extractionRequest = request; }
        /// <summary>
        /// Commits only for the cigarette now staged; other or late confirmations are ignored.
        /// </summary>
        internal void ConfirmExtraction(CigaretteProp cigarette) {
            if (extractionPending && cigarette == extraction) ResolveExtraction(true);
        }

        /// <summary>
        /// Unconfirmed with a rollback possible: despawn the cigarette and reject the recorded
        /// request to its owner, leaving the bit set. Otherwise, including when the cigarette is
        /// already gone, the bit is cleared and the open state kept.
        /// </summary>
        private void ResolveExtraction(bool confirmed) {
            CigaretteProp item = extraction;
            extraction = null;
            extractionPending = false;
            if (item) item.PendingPack = null;
            if (!confirmed && item && item.CanRollbackPocket) {
                PackProtocol.Trace(() => $"Cigarette {item.NetworkObjectId}: owner {extractionOwner} did not confirm; reverted staged extraction from pack {NetworkObjectId}");
                item.NetworkObject.Despawn(true);
                PackProtocol.Reject(this, extractionOwner, extractionRequest, PackProtocol.Result.Unavailable);
                return;
            }
            ChangeState(Mask & ~extractedBit, IsOpen);
            PackProtocol.Trace(() => $"Pack {NetworkObjectId}: extraction committed, owner={extractionOwner}, receipt={confirmed}, state={state.Value}");
        }

        /// <summary>
        /// Diagnostic text for trace lines.
        /// </summary>
        internal string HolderDescription() {
            PlayerControllerB player = playerHeldBy;
            if (!player) return $"state={state.Value}, held={isHeld}, pocketed={isPocketed}, no player";
            GrabbableObject active = player.currentlyHeldObjectServer;
            string parent = parentObject ? parentObject.name : "none";
            return $"parent={parent}, state={state.Value}, held={isHeld}, pocketed={isPocketed}, " +
                $"player={player.actualClientId}, slot={player.currentItemSlot}, " +
                $"active={(active ? active.NetworkObjectId.ToString() : "none")}";
        }

        /// <summary>
        /// Keeps bits 6 and up, adds one revision, then writes the mask and open bit. Example: 0x5F
        /// (revision 1, closed, full) with mask 30 and open gives 0x80 | 0x3E = 0xBE.
        /// </summary>
        private void ChangeState(int mask, bool open) {
            ulong changed = (state.Value & ~0x3FUL) + 0x40UL;
            state.Value = changed | (uint)(mask | (open ? OpenBit : 0));
        }

        /// <summary>
        /// True only for a live, controlled player holding the unpocketed pack in hand. The server
        /// also accepts a remote player whose held object is still unset by reading their current
        /// slot; a current slot one past the last normal slot refers to ItemOnlySlot.
        /// </summary>
        private bool CanRead(PlayerControllerB player) {
            if (!player || !player.isPlayerControlled || player.isPlayerDead || isPocketed ||
                !isHeld || playerHeldBy != player)
                return false;
            if (player.currentlyHeldObjectServer == this) return true;
            if (IsServer && !player.IsOwner && !player.currentlyHeldObjectServer) {
                return IsSlot(player, player.currentItemSlot)
                    ? player.ItemSlots[player.currentItemSlot] == this
                    : player.currentItemSlot == player.ItemSlots?.Length && player.ItemOnlySlot == this;
            }
            return false;
        }

        /// <summary>
        /// The unsigned compare rejects negative slots.
        /// </summary>
        internal static bool IsSlot(PlayerControllerB player, int slot) =>
            player && player.ItemSlots != null && (uint)slot < (uint)player.ItemSlots.Length;

        /// <summary>
        /// Skips the current slot; returns -1 when none is empty.
        /// </summary>
        internal static int FirstFreeSlot(PlayerControllerB player) {
            if (player.ItemSlots == null) return -1;
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
                if (slot != player.currentItemSlot && !player.ItemSlots[slot]) return slot;
            return -1;
        }

        private static PlayerControllerB LocalPlayer() =>
            GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Rotates about the hinge in the lid parent's space on top of the closed pose, then
        /// refreshes slots, since they show while the lid is not fully shut.
        /// </summary>
        private void SetLid(float angle) {
            lidAngle = angle;
            lid.localRotation = Quaternion.AngleAxis(rearSign * angle, hingeAxis) * closedRotation;
            RefreshVisualSlots();
        }

        /// <summary>
        /// A slot shows only when item meshes are visible, the pack is open or the lid still partly
        /// open, and its bit is set. Unchanged slots are skipped; renderers are switched on before
        /// a slot activates so it reappears with its meshes on.
        /// </summary>
        private void RefreshVisualSlots() {
            bool raised = meshesVisible && (IsOpen || lidAngle > 0f);
            int mask = Mask;
            for (int slot = 0; slot < Capacity; slot++) {
                bool enabled = raised && (mask & (1 << slot)) != 0;
                if (visualSlots[slot].activeSelf == enabled) continue;
                if (enabled) for (int mesh = 0; mesh < visualMeshes[slot].Length; mesh++) visualMeshes[slot][mesh].enabled = true;
                visualSlots[slot].SetActive(enabled);
            }
        }
    }
}
