/*
 * Plays one cough clip on a player after a delay, on a short-lived object attached near the
 * player's head. ScheduleEvent builds the object, configures its AudioSource and sets a start time
 * on the audio DSP clock. LateUpdate then waits for that time, starts playback and destroys the
 * object once the clip ends, stops early, or the player, network or sound setting goes away.
 * Finish marks the end as expected, so OnDestroy only logs when the object is destroyed by
 * something else.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalSmoking.Smoking;

internal sealed class CoughAudioTail : MonoBehaviour
{
    private PlayerControllerB? player;
    private AudioSource? source;
    /// <summary>
    /// Times on the AudioSettings.dspTime clock, in seconds; end is the latest time the object may
    /// live.
    /// </summary>
    private double playAt, end;
    private ulong sessionId;
    /// <summary>
    /// finished lets OnDestroy tell its own Finish apart from outside destruction, such as the
    /// player object being destroyed.
    /// </summary>
    private bool started, finished;

    internal static void Schedule(PlayerControllerB smoker, AudioClip clip, double delay)
        => ScheduleEvent(smoker, clip, delay, 0);

    internal static void ScheduleEvent(PlayerControllerB smoker, AudioClip clip, double delay, ulong sessionId)
    {
        // The owner hears the cough from the gameplay camera; for others it follows the head
        // costume container, then the global head, then the player root.
        Transform parent = smoker.IsOwner && smoker.gameplayCamera != null ? smoker.gameplayCamera.transform
            : smoker.headCostumeContainer != null ? smoker.headCostumeContainer : smoker.playerGlobalHead;
        var root = new GameObject("LethalSmoking cough");
        root.transform.SetParent(parent != null ? parent : smoker.transform, false);
        var tail = root.AddComponent<CoughAudioTail>(); tail.player = smoker; tail.sessionId = sessionId;
        tail.source = SmokingAudio.Source(root, smoker.IsOwner);
        // These override the volume and range defaults set by SmokingAudio.Source.
        tail.source.clip = clip; tail.source.volume = .78f;
        tail.source.minDistance = .8f; tail.source.maxDistance = 14;
        tail.playAt = AudioSettings.dspTime + delay;
        tail.end = tail.playAt + clip.length + .25;
        if (Configuration.Settings.DiagnosticLogging)
            SmokingProtocol.Log?.LogInfo($"Cough {sessionId}: scheduled on player={smoker.NetworkObjectId}, spatialBlend={tail.source.spatialBlend}, volume={tail.source.volume}, range={tail.source.maxDistance}m");
    }

    private void LateUpdate()
    {
        double currentTime = AudioSettings.dspTime;
        if (player == null || player.NetworkManager == null || player.NetworkManager.ShutdownInProgress || !SmokingAudio.Enabled)
        { Finish("player, network or audio no longer available"); return; }
        if (started)
        {
            if (currentTime >= end) { Finish("playback window ended"); return; }
            // After a 0.1 s grace period a non-playing source means playback is over; it counts as
            // completed if it stopped within 0.1 s of the clip's length.
            if (!source!.isPlaying && currentTime >= playAt + .1)
                Finish(currentTime >= playAt + source.clip.length - .1 ? "completed" : "audio source stopped");
            return;
        }
        if (currentTime < playAt) return;
        if (!SmokingProtocol.IsAlive(player)) { Finish("player no longer alive before playback"); return; }
        started = true;
        // The window is re-based on the actual start, since LateUpdate may run a frame after
        // playAt.
        playAt = currentTime;
        end = currentTime + source!.clip.length + .25;
        source.Play();
        if (Configuration.Settings.DiagnosticLogging)
            SmokingProtocol.Log?.LogInfo($"Cough {sessionId}: source Play(), isPlaying={source.isPlaying}");
    }

    private void Finish(string reason)
    {
        finished = true;
        if (Configuration.Settings.DiagnosticLogging)
            SmokingProtocol.Log?.LogInfo($"Cough {sessionId}: {reason}");
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (!finished && Configuration.Settings.DiagnosticLogging)
            SmokingProtocol.Log?.LogInfo($"Cough {sessionId}: player audio object destroyed");
    }
}
