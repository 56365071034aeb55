/*
 * Binds the BepInEx entries for diagnostics, burn timing, ash shedding, effects, ambient smoke
 * testing and expedition penalties, and migrates retired keys. Retired entries are bound only to
 * read their saved value and are then removed. Autosave is switched off around these steps so the
 * binds and edits are saved in one write, and only when autosave was on. DiagnosticLogging is
 * static, so code without a Settings instance can check it.
 */
using System;
using BepInEx.Configuration;

namespace LethalSmoking.Configuration;

internal enum SmokeQuality { Low, Medium, High }

internal sealed class Settings
{
    internal readonly ConfigEntry<bool> LogShopCheck;
    internal readonly ConfigEntry<float> PassiveBurnSeconds;
    internal readonly ConfigEntry<float> InhaleBurnSeconds;
    internal readonly ConfigEntry<float> AshDropThreshold;
    internal readonly ConfigEntry<float> AshDropAmount;
    internal readonly ConfigEntry<SmokeQuality> Quality;
    internal readonly ConfigEntry<bool> EnableEmberLight;
    internal readonly ConfigEntry<bool> EnableSmokingSounds;
    internal readonly ConfigEntry<bool> EnableAshParticles;
    internal readonly ConfigEntry<bool> SoloSmokeTestMode;
    internal readonly ConfigEntry<int> DamagePerCompletedCigarette;
    internal readonly ConfigEntry<float> MaxStaminaPenaltyPerCigarette;
    internal readonly ConfigEntry<float> CoughChanceOnSmokingCompleted;

    /// <summary>
    /// Static and null until a Settings is constructed; until then DiagnosticLogging depends only
    /// on the launch flags and the environment variable.
    /// </summary>
    private static ConfigEntry<bool> detailedLogging;
    private static readonly string[] LaunchArguments = Environment.GetCommandLineArgs();
    /// <summary>
    /// Evaluated once at type load. Any of the three arguments, or the environment variable being
    /// set to any value, enables diagnostics without the config entry.
    /// </summary>
    private static readonly bool CommandLineDiagnostics = Array.IndexOf(LaunchArguments, "-ls-smoking-diagnostics") >= 0
        || Array.IndexOf(LaunchArguments, "-ls-phase1-test") >= 0
        || Array.IndexOf(LaunchArguments, "-ls-phase1-startup") >= 0
        || Environment.GetEnvironmentVariable("LS_PHASE7_ROLE") != null;
    internal static bool DiagnosticLogging => CommandLineDiagnostics || detailedLogging?.Value == true;

    internal Settings(ConfigFile config)
    {
        detailedLogging = config.Bind(
            "LethalSmoking.Diagnostics",
            "DetailedLogging",
            false,
            "Log input binding events, item transactions and cough playback.");
        LogShopCheck = config.Bind(
            "LethalSmoking.Diagnostics",
            "LogShopCheck",
            false,
            "Log the pack index when a scene contains an initialized shop terminal.");

        // The caller's autosave setting is kept here and restored in the finally block.
        bool saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            // Old key bound with its old default only so its saved value can be read before
            // removal.
            ConfigEntry<float> oldPassiveDuration = config.Bind(
                "Smoking",
                "PassiveBurnSeconds",
                120f,
                string.Empty);
            ConfigEntry<float> oldActiveDuration = config.Bind(
                "Smoking",
                "InhaleBurnSeconds",
                20f,
                string.Empty);
            // Example: an old passive value of 120, the untouched old default, becomes 40; a saved
            // 90 stays 90; NaN or infinity also becomes 40.
            float legacyPassiveDuration = LegacyDuration(oldPassiveDuration.Value, 120f, 40f);
            float legacyActiveDuration = LegacyDuration(oldActiveDuration.Value, 20f, 15f);
            PassiveBurnSeconds = config.Bind(
                "Smoking",
                "PassiveBurnDuration",
                40f,
                new ConfigDescription(
                    "Seconds to burn a cigarette passively. Set by the host.",
                    new AcceptableValueRange<float>(1f, 3600f)));
            InhaleBurnSeconds = config.Bind(
                "Smoking",
                "ActiveBurnDuration",
                15f,
                new ConfigDescription(
                    "Seconds to burn a cigarette while inhaling. Set by the host.",
                    new AcceptableValueRange<float>(0.25f, 3600f)));
            // A legacy value is copied only while the new entry still holds its default, e.g. new
            // 40 with old 90 becomes 90; a new value the user has changed is kept.
            if (PassiveBurnSeconds.Value == 40f && legacyPassiveDuration != 40f) PassiveBurnSeconds.Value = legacyPassiveDuration;
            if (InhaleBurnSeconds.Value == 15f && legacyActiveDuration != 15f) InhaleBurnSeconds.Value = legacyActiveDuration;
            // Removing the definitions keeps the old keys from being written on the next save.
            config.Remove(oldPassiveDuration.Definition);
            config.Remove(oldActiveDuration.Definition);
            AshDropThreshold = config.Bind(
                "Smoking",
                "AshDropThreshold",
                0.25f,
                new ConfigDescription(
                    "Fraction of the original cigarette length that can accumulate as ash. Set by the host.",
                    new AcceptableValueRange<float>(0.01f, 0.75f)));
            AshDropAmount = config.Bind(
                "Smoking",
                "AshDropAmount",
                0.20f,
                new ConfigDescription(
                    "Fraction of the original cigarette length shed from the outer end. Capped at AshDropThreshold.",
                    new AcceptableValueRange<float>(0.01f, 0.75f)));
            Quality = config.Bind("Smoking Effects", "SmokeQuality", SmokeQuality.Medium, string.Empty);
            EnableEmberLight = config.Bind("Smoking Effects", "EnableEmberLight", true, string.Empty);
            EnableSmokingSounds = config.Bind("Smoking Effects", "EnableSmokingSounds", true, string.Empty);
            EnableAshParticles = config.Bind("Smoking Effects", "EnableAshParticles", true, string.Empty);
            SoloSmokeTestMode = config.Bind(
                "Ambient Smoke",
                "SoloSmokeTestMode",
                false,
                "Double residual smoke contributions for testing. Set by the host and independent of player count.");

            // Bound only to be removed, which drops this setting from the file.
            ConfigEntry<float> oldMaxSmokingWeightReduction = config.Bind(
                "Expedition Effects (Host)",
                "MaxSmokingWeightReduction",
                0.15f,
                string.Empty);
            config.Remove(oldMaxSmokingWeightReduction.Definition);

            DamagePerCompletedCigarette = config.Bind(
                "Expedition Effects (Host)",
                "DamagePerCompletedCigarette",
                5,
                new ConfigDescription(
                    "Health lost for each completed cigarette on an expedition.",
                    new AcceptableValueRange<int>(0, 100)));
            MaxStaminaPenaltyPerCigarette = config.Bind(
                "Expedition Effects (Host)",
                "MaxStaminaPenaltyPerCigarette",
                0.05f,
                new ConfigDescription(
                    "Fraction of the full stamina bar locked per completed cigarette.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ConfigEntry<int> oldCoughThreshold = config.Bind(
                "Expedition Effects (Host)",
                "CoughThreshold",
                10,
                string.Empty);
            ConfigEntry<float> oldCoughIntervalMin = config.Bind(
                "Expedition Effects (Host)",
                "CoughIntervalMin",
                30f,
                string.Empty);
            ConfigEntry<float> oldCoughIntervalMax = config.Bind(
                "Expedition Effects (Host)",
                "CoughIntervalMax",
                60f,
                string.Empty);
            config.Remove(oldCoughThreshold.Definition);
            config.Remove(oldCoughIntervalMin.Definition);
            config.Remove(oldCoughIntervalMax.Definition);
            CoughChanceOnSmokingCompleted = config.Bind(
                "Expedition Effects (Host)",
                "CoughChanceOnSmokingCompleted",
                0.2f,
                new ConfigDescription(
                    "Probability of one cough sequence after a completed cigarette. Set by the host.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // One save replaces the saves that autosave would have made for each bind and edit
            // above.
            if (saveOnSet) config.Save();
        }
        finally
        {
            // Restored in finally so an exception during binding does not leave autosave off.
            config.SaveOnConfigSet = saveOnSet;
        }
    }

    /// <summary>
    /// NaN, infinity and the old default all map to the new default; any other value is carried
    /// over unchanged.
    /// </summary>
    private static float LegacyDuration(float value, float oldDefault, float newDefault)
        => value == oldDefault || float.IsNaN(value) || float.IsInfinity(value) ? newDefault : value;
}
