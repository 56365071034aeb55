/*
 * Loads and hands out the mod's sound clips, and creates the AudioSources that play them. Load
 * fills one name-to-clip table, first from an AssetBundle next to the plugin, then from embedded
 * WAV resources for names the bundle did not provide. The lookup helpers choose clip names by
 * intensity or variant and fall back to other names. Source, Vary and Variant give the callers a
 * shared source setup and random choices.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace LethalSmoking.Smoking;

internal static class SmokingAudio
{
    internal const string BundleName = "landenia.lethalsmoking.audio";
    private static readonly Dictionary<string, AudioClip> Clips = new(System.StringComparer.Ordinal);
    private static readonly System.Random Variations = new();
    internal static bool Enabled => MouthCigarette.EffectSettings?.EnableSmokingSounds.Value ?? false;

    internal static void Load(string directory, ManualLogSource log)
    {
        string bundlePath = System.IO.Path.Combine(directory, BundleName);
        AssetBundle? bundle = System.IO.File.Exists(bundlePath) ? AssetBundle.LoadFromFile(bundlePath) : null;
        bool bundled = bundle != null;
        if (bundle != null)
        {
            try
            {
                foreach (AudioClip clip in bundle.LoadAllAssets<AudioClip>())
                    Clips.Add(clip.name, clip);
            }
            finally { bundle.Unload(false); }
        }

        System.Reflection.Assembly assembly = typeof(SmokingAudio).Assembly;
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith("LethalSmoking.Audio.", System.StringComparison.Ordinal)) continue;
            // The name is the resource name without the prefix and its last four characters, the
            // file extension.
            string name = resource["LethalSmoking.Audio.".Length..^4];
            if (Clips.ContainsKey(name)) continue;
            using var reader = new System.IO.BinaryReader(assembly.GetManifestResourceStream(resource)!);
            Clips.Add(name, ReadWave(name, reader));
        }
        if (Cough(1) == null)
            log.LogWarning("[LethalSmoking] No recorded cough audio in the AssetBundle or embedded WAV bank.");
        if (LethalSmoking.Configuration.Settings.DiagnosticLogging)
            log.LogInfo($"[LethalSmoking] PHASE6_AUDIO {Clips.Count} clips ({(bundled ? "AssetBundle" : "embedded PCM")})");
    }

    private static AudioClip ReadWave(string name, System.IO.BinaryReader reader)
    {
        // The header must match fixed chunk tags, a 16-byte format chunk, format code 1, one
        // channel and 16 bits per sample, with the data chunk right after the format chunk.
        if (reader.ReadUInt32() != 0x46464952)
            throw new System.IO.InvalidDataException(name);
        reader.ReadUInt32();
        if (reader.ReadUInt32() != 0x45564157 || reader.ReadUInt32() != 0x20746D66 || reader.ReadUInt32() != 16
            || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 1)
            throw new System.IO.InvalidDataException(name);
        int rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadUInt16();
        if (reader.ReadUInt16() != 16 || reader.ReadUInt32() != 0x61746164)
            throw new System.IO.InvalidDataException(name);
        int bytes = reader.ReadInt32();
        // The data length must be positive, even and within the stream.
        if (bytes <= 0 || (bytes & 1) != 0 || bytes > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new System.IO.InvalidDataException(name);
        var samples = new float[bytes / 2];
        // Signed 16-bit samples are scaled into the range -1 to just under 1.
        for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
        var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    internal static AudioClip? Get(string name) => Clips.TryGetValue(name, out AudioClip? clip) ? clip : null;
    /// <summary>
    /// For example, amount 0.05 picks exhale0, 0.2 picks exhale1 and 0.5 picks exhale2.
    /// </summary>
    internal static AudioClip? Exhale(float amount) => Get(amount < .09f ? "exhale0" : amount < .38f ? "exhale1" : "exhale2");
    internal static AudioClip? Spit(int variant) => Get("spit_recorded" + variant) ?? Get("spit" + variant);
    /// <summary>
    /// Variant 0 means no cough. Variant n asks for cough_recorded(n-1) first, then tries the
    /// recorded names 0 to 2 in order.
    /// </summary>
    internal static AudioClip? Cough(byte variant) => variant == 0 ? null
        : Get("cough_recorded" + (variant - 1)) ?? Get("cough_recorded0") ?? Get("cough_recorded1") ?? Get("cough_recorded2");

    internal static AudioSource Source(GameObject root, bool local)
    {
        var source = root.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // A local source plays as 2D sound, and a remote one as fully 3D sound with linear
        // rolloff.
        source.spatialBlend = local ? 0 : 1;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = .35f;
        source.maxDistance = 7;
        source.dopplerLevel = 0;
        return source;
    }

    internal static float Vary(float from, float to) => Mathf.Lerp(from, to, (float)Variations.NextDouble());
    /// <summary>
    /// Returns 0, 1 or 2.
    /// </summary>
    internal static int Variant() => Variations.Next(3);
}
