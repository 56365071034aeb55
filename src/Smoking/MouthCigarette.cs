/*
 * Places a cigarette model at a player's mouth, shortens its paper as the smoking state runs down,
 * and drives its smoke effects. Create attaches the model to the owner's gameplay camera for
 * first-person view, or to the head for other players. Draw runs each frame with the shared
 * SmokingState. It first slides the model in from an optional hand pose, and once finishing,
 * flings it away under gravity.
 */
using GameNetcodeStuff;
using LethalSmoking.Configuration;
using UnityEngine;

namespace LethalSmoking.Smoking;

internal sealed class MouthCigarette : MonoBehaviour
{
    internal const float Scale = 2.25f;
    private const float StartDuration = .18f;
    private const float SpitDuration = .34f;
    private static readonly Vector3 FirstPersonMouth = new(0, -.145f, .266f);
    private static readonly Vector3 ThirdPersonMouth = new(0, .085f, .14f);
    private static readonly Vector3 FirstPersonAxis = new(0, -.06f, .94f);
    private static readonly Vector3 ThirdPersonAxis = new(0, -.07f, .97f);
    internal static GameObject Model { get; set; }
    internal static Settings EffectSettings { get; set; }
    private Transform anchor, sessionRoot, paper;
    private Vector3 paperScale;
    private int paperAxis;
    private bool firstPerson;
    private Pose? hand, spitOrigin;
    private Vector3 spitForward;
    private SmokingEffects effects;

    internal Transform EmberSocket { get; private set; }

    internal static MouthCigarette Create(Transform parent, PlayerControllerB player, Pose? hand)
    {
        bool owner = player.IsOwner;
        // The owner sees it on the camera; everyone else sees it on the head costume container or,
        // failing that, the global head.
        Transform mount = owner && player.gameplayCamera ? player.gameplayCamera.transform
            : player.headCostumeContainer ? player.headCostumeContainer : player.playerGlobalHead;
        if (!mount || !Model) return null;
        Vector3 scale = mount.lossyScale;
        if (scale.x == 0 || scale.y == 0 || scale.z == 0) return null;
        GameObject instance = Instantiate(Model, mount, false);
        MouthCigarette result = instance.AddComponent<MouthCigarette>();
        result.anchor = mount; result.sessionRoot = parent; result.firstPerson = owner; result.hand = hand;
        // Dividing by the mount's world scale gives the model a world size of Scale whatever the
        // mount's scale, which is why a zero component is rejected above.
        instance.transform.localScale = new(Scale / scale.x, Scale / scale.y, Scale / scale.z);
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Destroy(collider); }
        int props = LayerMask.NameToLayer("Props");
        foreach (Transform transform in instance.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = props;
            if (transform.name == "Paper") result.paper = transform;
            if (transform.name == "EmberSocket") result.EmberSocket = transform;
        }
        result.paperScale = result.paper.localScale;
        // The paper axis pointing toward the ember is the one with the largest offset. Draw scales
        // only that axis, so the paper shortens lengthwise.
        Vector3 local = result.paper.InverseTransformPoint(result.EmberSocket.position);
        Vector3 magnitude = new(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
        result.paperAxis = magnitude.x > magnitude.y && magnitude.x > magnitude.z ? 0 :
            magnitude.y > magnitude.z ? 1 : 2;
        return result;
    }

    internal void Draw(SmokingState state, double now)
    {
        if (!anchor) { gameObject.SetActive(false); return; }
        Vector3 axis = firstPerson ? FirstPersonAxis : ThirdPersonAxis;
        Quaternion axisRotation = Quaternion.FromToRotation(Vector3.up, axis.normalized);
        Pose mouth = new(anchor.TransformPoint(firstPerson ? FirstPersonMouth : ThirdPersonMouth), anchor.rotation * axisRotation);
        float remaining = state.RemainingAt(now);
        if (paper.gameObject.activeSelf != remaining > 0) paper.gameObject.SetActive(remaining > 0);
        Vector3 visibleScale = paperScale;
        visibleScale[paperAxis] *= remaining;
        paper.localScale = visibleScale;
        if (state.Phase == SmokingPhase.Finishing)
        {
            effects?.Draw(transform, EmberSocket.position, new Pose(mouth.position, anchor.rotation), anchor.forward, state, remaining, now);
            // On the first finishing frame, the mouth pose and a throw direction are captured. The
            // model is then reparented to the session root, keeping its world pose, so the arc no
            // longer follows the head.
            if (!spitOrigin.HasValue)
            {
                spitOrigin = mouth;
                spitForward = anchor.TransformDirection(new Vector3(.15f, .12f, 1));
                transform.SetParent(sessionRoot, true);
            }
            float t = Mathf.Max(0, (float)(now - state.ChangedAt));
            if (gameObject.activeSelf != t < SpitDuration) gameObject.SetActive(t < SpitDuration);
            Pose origin = spitOrigin.Value;
            // Moves 0.9 t along the unnormalized throw vector and 2.5 t² down, so at t = 0.2 s
            // that is 0.18 and 0.1. It spins 680 degrees per second about its local right axis and
            // hides once t reaches 0.34 s.
            transform.SetPositionAndRotation(
                origin.position + spitForward * (.9f * t) + Vector3.down * (2.5f * t * t),
                origin.rotation * Quaternion.AngleAxis(680 * t, Vector3.right));
            return;
        }
        // For the first 0.18 s the model eases from the hand pose to the mouth with smoothstep;
        // without a hand pose it appears at the mouth at once.
        float travel = Mathf.Clamp01((float)(now - state.StartedAt) / StartDuration);
        if (hand.HasValue && travel < 1)
        {
            float eased = Mathf.SmoothStep(0, 1, travel);
            mouth.position = Vector3.Lerp(hand.Value.position, mouth.position, eased);
            mouth.rotation = Quaternion.Slerp(hand.Value.rotation, mouth.rotation, eased);
        }
        transform.SetPositionAndRotation(mouth.position, mouth.rotation);
        // Effects are created lazily, on the first frame where the settings and resources are both
        // available.
        if (effects == null && EffectSettings != null && SmokingResources.Ready())
            effects = new SmokingEffects(transform, EffectSettings, firstPerson);
        effects?.Draw(transform, EmberSocket.position, new Pose(anchor.TransformPoint(firstPerson ? FirstPersonMouth : ThirdPersonMouth), anchor.rotation),
            anchor.forward, state, remaining, now);
    }

    private void OnDestroy() => effects?.Dispose();
}
