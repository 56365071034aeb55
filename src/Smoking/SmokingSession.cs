/*
 * Runs one player's smoking of a cigarette as its own networked object. The server prepares a
 * SmokingState, publishes it at spawn, and then changes phase on inhale requests, burnout, or loss
 * of the ability to use it. Clients rebuild the remaining amount at any moment from the replicated
 * rates and the last change time, rather than receiving per-frame updates. On its first valid
 * state every peer tracks the session and captures the hand pose, and clients also take the source
 * cigarette out of the player's hands. While the session is active, clients draw a mouth cigarette
 * each frame. After burnout the server rolls a cough, waits briefly, despawns and completes the
 * effects.
 */
using System;
using GameNetcodeStuff;
using LethalSmoking.Configuration;
using LethalSmoking.Items;
using Unity.Netcode;
using UnityEngine;

namespace LethalSmoking.Smoking
{
    internal sealed class SmokingSession : NetworkBehaviour
    {
        /// <summary>
        /// Seconds the Finishing phase lasts before the server despawns the session.
        /// </summary>
        private const double SessionEndDelay = .55;

        private readonly NetworkVariable<SmokingState> state = new NetworkVariable<SmokingState>(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Built by Prepare before spawning. The server copies it into state in OnNetworkSpawn.
        /// </summary>
        private SmokingState prepared;
        private PlayerControllerB player;
        private MouthCigarette visual;
        private Pose? handPose;
        private CigaretteProp pendingSource;
        private ulong smokerClient;
        /// <summary>
        /// Highest inhale request sequence accepted so far. Older or repeated requests are dropped.
        /// </summary>
        private uint lastSequence;
        /// <summary>
        /// Remaining fraction at the last ambient sample. Starts full, to match a fresh cigarette.
        /// </summary>
        private float ambientRemaining = 1f;
        private double nextAmbientSample;

        internal static event Action<PlayerControllerB, float> InhaleEnded;
        internal static event Action<PlayerControllerB> SmokingCompleted;

        protected override void __initializeVariables()
        {
            state.Initialize(this);
            __nameNetworkVariable(state, "state");
            NetworkVariableFields.Add(state);
            base.__initializeVariables();
        }

        internal void Prepare(
            PlayerControllerB smoker,
            CigaretteProp source,
            float passiveSeconds,
            float inhaleSeconds,
            double now)
        {
            player = smoker;
            smokerClient = smoker.actualClientId;
            // Rates are fractions per second. For example, a passiveSeconds of 120 burns 1/120 of
            // the cigarette each second, so it runs from 1 to 0 in 120 s without inhaling.
            prepared = new SmokingState
            {
                PlayerId = smoker.NetworkObjectId,
                SourceId = source.NetworkObjectId,
                StartedAt = now,
                ChangedAt = now,
                Remaining = 1f,
                PassiveRate = 1f / passiveSeconds,
                InhaleRate = 1f / inhaleSeconds,
                AshDropThreshold = SmokingProtocol.AshDropThreshold,
                MaxWeightReduction = ExpeditionEffects.WeightReduction(smoker),
                AshDropAmount = SmokingProtocol.AshDropAmount,
                Phase = SmokingPhase.PassiveBurning
            };
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // The server must call Prepare before spawning, or it publishes the default state,
            // whose zero rate keeps the session inert.
            if (IsServer) state.Value = prepared;
            state.OnValueChanged += OnStateChanged;
            // The handler also runs once for the value already present at spawn, passing default
            // as the previous value.
            OnStateChanged(default, state.Value);
        }

        private void OnStateChanged(SmokingState previous, SmokingState current)
        {
            // A positive PassiveRate marks a prepared state, so this body runs only on the first
            // change from unprepared to prepared.
            if (current.PassiveRate <= 0f || previous.PassiveRate > 0f) return;

            SmokingProtocol.Track(current.PlayerId, this);
            if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(current.SourceId, out NetworkObject sourceObject) &&
                sourceObject.TryGetComponent(out CigaretteProp source))
            {
                if (source.isHeld && !source.isPocketed)
                {
                    // The hand pose is captured only when the source cigarette is held in hand,
                    // offset back along its up axis.
                    handPose = new Pose(
                        sourceObject.transform.position - sourceObject.transform.up * .091125f,
                        sourceObject.transform.rotation);
                }
                if (!IsServer)
                {
                    ResolvePlayer(current.PlayerId);
                    // If the smoker has not resolved yet, consumption is deferred to LateUpdate.
                    if (player) source.ConsumeForSmoking(player);
                    else pendingSource = source;
                }
            }
        }

        public override void OnNetworkDespawn()
        {
            state.OnValueChanged -= OnStateChanged;
            SmokingProtocol.Untrack(state.Value.PlayerId, this);
            ClearVisual();
            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            SmokingProtocol.Untrack(state.Value.PlayerId, this);
            ClearVisual();
            base.OnDestroy();
        }

        internal float WeightReduction()
        {
            SmokingState current = state.Value;
            // Scales the burnt fraction by the maximum reduction. With 0.25 left and a maximum of
            // 0.2, this gives 0.75 × 0.2 = 0.15. Returns zero while finishing or when the smoker
            // is not alive.
            return current.Phase == SmokingPhase.Finishing || !SmokingProtocol.IsAlive(player) ? 0f :
                Mathf.Clamp01(1f - current.RemainingAt(NetworkManager.ServerTime.Time)) * current.MaxWeightReduction;
        }

        internal bool SetInhale(bool inhale, uint sequence)
        {
            // The sequence is recorded before the phase checks, so a rejected request still uses
            // up its number.
            if (!IsServer || sequence <= lastSequence) return false;
            lastSequence = sequence;
            SmokingState current = state.Value;
            // Requests during Finishing, or for the phase already active, change nothing.
            if (current.Phase == SmokingPhase.Finishing || inhale == (current.Phase == SmokingPhase.Inhaling)) return false;

            double now = NetworkManager.ServerTime.Time;
            // A cigarette already burnt out finishes instead of switching phase.
            if (current.RemainingAt(now) <= 0f)
            {
                Finish(current, now);
                return false;
            }
            Transition(current, inhale ? SmokingPhase.Inhaling : SmokingPhase.PassiveBurning, now);
            // current is still the pre-transition copy, because Transition received it by value,
            // so this reports the amount inhaled during the puff that just ended.
            if (!inhale) InhaleEnded?.Invoke(player, current.InhaledAt(now));
            return true;
        }

        private void Transition(SmokingState current, SmokingPhase phase, double now)
        {
            if (current.Phase != SmokingPhase.Finishing) RecordAmbientBurn(current, now);
            // Leaving Inhaling records the exhale: its amount, 35% of it as ambient smoke, its
            // time and a new ExhaleSequence that clients can react to.
            if (current.Phase == SmokingPhase.Inhaling && phase != SmokingPhase.Inhaling)
            {
                current.ExhaleAmount = current.InhaledAt(now);
                AmbientSmokeManager.Record(player, current.ExhaleAmount * .35f, now);
                current.ExhaledAt = now;
                current.ExhaleSequence++;
            }

            // Moves the anchor to now, so later RemainingAt calls extrapolate from the new phase's
            // rate.
            current.Remaining = current.RemainingAt(now);
            current.ChangedAt = now;
            current.Phase = phase;
            state.Value = current;
        }

        /// <summary>
        /// Reports the fraction burnt since the last sample as ambient smoke, at 65% while
        /// inhaling. For example, 0.8 at the last sample and 0.7 now records 0.1 passively or 0.065
        /// while inhaling. The next periodic sample is scheduled 0.5 s later.
        /// </summary>
        private void RecordAmbientBurn(SmokingState current, double now)
        {
            float remaining = current.RemainingAt(now);
            float burnt = Mathf.Max(0f, ambientRemaining - remaining);
            ambientRemaining = remaining;
            nextAmbientSample = now + .5;
            AmbientSmokeManager.Record(player, burnt * (current.Phase == SmokingPhase.Inhaling ? .65f : 1f), now);
        }

        private void Finish(SmokingState current, double now)
        {
            // Finishing happens once. Later calls do nothing.
            if (current.Phase == SmokingPhase.Finishing) return;
            current.CoughVariant = ExpeditionEffects.RollCough();
            if (Settings.DiagnosticLogging)
            {
                SmokingProtocol.Log?.LogInfo(
                    $"SmokingCompleted {NetworkObjectId}: cough chance={ExpeditionEffects.CoughChance:P0}, " +
                    $"variant={current.CoughVariant}");
            }
            Transition(current, SmokingPhase.Finishing, now);
            SmokingProtocol.SendCough(player, NetworkObjectId, current.CoughVariant);
            // current keeps its pre-Finishing phase, so a cigarette that burnt out mid-inhale
            // still reports the inhale ending, with all that remained at the last change.
            if (current.Phase == SmokingPhase.Inhaling) InhaleEnded?.Invoke(player, current.InhaledAt(now));
            SmokingCompleted?.Invoke(player);
        }

        private void LateUpdate()
        {
            // Nothing runs until a prepared state with a positive rate has arrived, or while the
            // network shuts down.
            if (!IsSpawned || NetworkManager.ShutdownInProgress || state.Value.PassiveRate <= 0f) return;
            SmokingState current = state.Value;
            if (!player && !IsServer) ResolvePlayer(current.PlayerId);

            // The session ends when the smoker is no longer alive. On the server it also ends if
            // the player's client ids no longer match the one captured in Prepare, or that client
            // has disconnected.
            if (!SmokingProtocol.IsAlive(player) ||
                (IsServer && (player.actualClientId != smokerClient ||
                    player.OwnerClientId != smokerClient ||
                    !NetworkManager.ConnectedClients.ContainsKey(smokerClient))))
            {
                ClearVisual();
                if (IsServer) NetworkObject.Despawn();
                return;
            }

            double now = NetworkManager.ServerTime.Time;
            if (IsServer)
            {
                // Ambient smoke is sampled every 0.5 s, as well as at each phase change.
                if (current.Phase != SmokingPhase.Finishing && now >= nextAmbientSample) RecordAmbientBurn(current, now);
                if (current.Phase == SmokingPhase.Finishing)
                {
                    // The server despawns before completing the effects, and returns so nothing
                    // else runs on the despawned session this frame.
                    if (now - current.ChangedAt >= SessionEndDelay)
                    {
                        NetworkObject.Despawn();
                        ExpeditionEffects.Complete(player);
                        return;
                    }
                }
                else if (current.RemainingAt(now) <= 0f)
                {
                    Finish(current, now);
                    current = state.Value; // keep the already-negotiated cough
                }
                else if (current.Phase == SmokingPhase.Inhaling && !SmokingProtocol.CanUse(player))
                {
                    Transition(current, SmokingPhase.PassiveBurning, now);
                    InhaleEnded?.Invoke(player, current.InhaledAt(now));
                    current = state.Value;
                }
            }

            if (!IsClient) return;
            // Completes a source consumption deferred by OnStateChanged, now that the player is
            // known.
            if (pendingSource)
            {
                pendingSource.ConsumeForSmoking(player);
                pendingSource = null;
            }
            if (!visual)
            {
                // The visual is created on first use and recreated on a later frame if creation
                // returned nothing.
                visual = MouthCigarette.Create(transform, player, handPose);
                if (Settings.DiagnosticLogging && visual && player.IsOwner)
                    SmokingProtocol.Log.LogInfo("Smoking visual attached to the local player's mouth");
            }
            if (visual) visual.Draw(current, now);
        }

        private void ResolvePlayer(ulong playerId)
        {
            if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject playerObject))
                playerObject.TryGetComponent(out player);
        }

        private void ClearVisual()
        {
            if (!visual) return;
            visual.gameObject.SetActive(false);
            Destroy(visual.gameObject);
            visual = null;
        }
    }

    /// <summary>
    /// Replicated as raw bytes. Remaining holds the fraction left at ChangedAt, and the rate of the
    /// current Phase extrapolates it forward.
    /// </summary>
    internal struct SmokingState : INetworkSerializeByMemcpy, IEquatable<SmokingState>
    {
        internal ulong PlayerId;
        internal ulong SourceId;
        internal double StartedAt;
        internal double ChangedAt;
        internal float Remaining;
        internal float PassiveRate;
        internal float InhaleRate;
        internal float AshDropThreshold;
        internal float MaxWeightReduction;
        internal uint ExhaleSequence;
        internal float AshDropAmount;
        internal double ExhaledAt;
        internal float ExhaleAmount;
        internal SmokingPhase Phase;
        internal byte CoughVariant;

        /// <summary>
        /// For example, 0.8 remaining, a passive rate of 0.01 and 10 s since the change give 0.7.
        /// The result is clamped at zero, time before ChangedAt counts as zero, and Finishing
        /// always reports zero.
        /// </summary>
        internal float RemainingAt(double now) =>
            Phase == SmokingPhase.Finishing ? 0f :
            Mathf.Max(0f, Remaining - (float)Math.Max(0, now - ChangedAt) *
                (Phase == SmokingPhase.Inhaling ? InhaleRate : PassiveRate));

        /// <summary>
        /// Amount consumed since the inhale began, or zero outside Inhaling.
        /// </summary>
        internal float InhaledAt(double now) =>
            Phase == SmokingPhase.Inhaling ? Remaining - RemainingAt(now) : 0f;

        /// <summary>
        /// Converts the burnt fraction to ash length and works out how many pieces have fallen. For
        /// example, remaining 0.2 gives 0.0488. With a threshold setting of 0.5, the threshold is
        /// 0.0405, and with an amount setting of 0.25 each drop is 0.02025. That gives 1 +
        /// floor(0.41) = 1 drop and 0.02855 of ash left. The tiny epsilon keeps exact boundary
        /// values from rounding down. A zero drop amount means nothing ever drops.
        /// </summary>
        internal void AshAt(float remaining, out int dropped, out float length)
        {
            float actual = (1f - Mathf.Clamp01(remaining)) * .061f;
            float threshold = .081f * AshDropThreshold;
            float amount = .081f * AshDropAmount;
            dropped = amount > 0f && actual + .00000001f >= threshold
                ? 1 + Mathf.FloorToInt((actual - threshold + .00000001f) / amount)
                : 0;
            length = Mathf.Max(0f, actual - dropped * amount);
        }

        /// <summary>
        /// Compares every field, so a change to any single field makes a different value.
        /// </summary>
        public bool Equals(SmokingState other) =>
            PlayerId == other.PlayerId && SourceId == other.SourceId &&
            StartedAt == other.StartedAt && ChangedAt == other.ChangedAt &&
            Remaining == other.Remaining && PassiveRate == other.PassiveRate &&
            InhaleRate == other.InhaleRate && AshDropThreshold == other.AshDropThreshold &&
            AshDropAmount == other.AshDropAmount &&
            ExhaleSequence == other.ExhaleSequence && ExhaledAt == other.ExhaledAt &&
            ExhaleAmount == other.ExhaleAmount && MaxWeightReduction == other.MaxWeightReduction &&
            Phase == other.Phase && CoughVariant == other.CoughVariant;
    }
}
