/*
 * Sets up a BepInEx plugin that registers a cigarette pack item and a cigarette item, then wires
 * up the smoking systems and an input listener. Awake runs in two guarded stages: if item setup
 * throws, it logs and returns, so smoking setup never runs without assets or items. In the second
 * stage, expedition patches and ambient smoke each have their own try, so a failure in either
 * still lets the input object be created. After setup, every scene load reapplies the game shader
 * and may start a coroutine that copies a pocket sound from the terminal's shop list and
 * optionally logs the pack's shop slot.
 */
using BepInEx;
using BepInEx.Bootstrap;
using LethalSmoking.Assets;
using LethalSmoking.Configuration;
using LethalSmoking.Items;
using LethalSmoking.Smoking;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalSmoking
{
    [BepInPlugin(Guid, "LethalSmoking", "1.0.0")]
    [BepInDependency(LibraryGuid, "1.2.0")]
    [BepInDependency(InputUtilsGuid, "0.7.14")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "exampleauthor.lethalsmoking";
        internal const string LibraryGuid = "evaisa.lethallib";
        internal const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";
        private ItemAssets assets;
        private Item pack;
        private Item cigarette;
        private Settings settings;

        private void Awake()
        {
            try
            {
                // Created first because the steps below read Settings.DiagnosticLogging and later
                // stages receive this instance.
                settings = new Settings(Config);
                if (Settings.DiagnosticLogging)
                {
                    Logger.LogInfo("Plugin loaded from " + Info.Location);
                }
                PackProtocol.InitializeSerialization(Logger);
                SmokingAudio.Load(Path.GetDirectoryName(Info.Location), Logger);
                assets = new ItemAssets(Path.GetDirectoryName(Info.Location));
                // Also runs again on every scene load in OnSceneLoaded.
                assets.ApplyGameShader();
                if (Settings.DiagnosticLogging)
                {
                    Logger.LogInfo("[LethalSmoking] PHASE1_BUNDLE atlas=" + assets.AtlasSize);
                }
                pack = PackRegistration.Register(assets);
                cigarette = CigaretteRegistration.Register(assets);
                OriginalItemAudio.Install(pack, Logger);
                ControlDiagnostics.Install(Logger);
                // Set only after both registrations have returned, so PackProp gets the registered
                // cigarette item and the loaded pack icon.
                PackProp.CigaretteItem = cigarette;
                PackProp.CigarettePackIcon = assets.CigarettePackIcon;
                // Subscribed last in this block, so OnSceneLoaded only ever runs after assets and
                // pack have been assigned.
                SceneManager.sceneLoaded += OnSceneLoaded;
                if (Settings.DiagnosticLogging)
                {
                    Logger.LogInfo($"[LethalSmoking] PHASE1_REGISTERED {pack.itemName} ({pack.creditsWorth} credits) prefab={pack.spawnPrefab.name}");
                    Logger.LogInfo("[LethalSmoking] PHASE2_REGISTERED cigarette and pack container");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("[LethalSmoking] Item initialization failed: " + exception);
                // Returning here skips smoking setup, which needs assets.Cigarette and the
                // settings built above.
                return;
            }

            try
            {
                if (Settings.DiagnosticLogging)
                {
                    // If no entry exists for this key, the indexer throws and the outer catch
                    // skips all remaining smoking setup.
                    var info = Chainloader.PluginInfos[InputUtilsGuid];
                    Logger.LogInfo($"InputUtils loaded: {info.Metadata.Version} ({info.Location})");
                }
                ExpeditionEffects.Initialize(settings);
                SmokingProtocol.Initialize(assets.Cigarette, settings, Logger);
                try
                {
                    ExpeditionPatches.Install();
                }
                catch (Exception exception)
                {
                    Logger.LogError("[LethalSmoking] Expedition patch initialization failed: " + exception);
                }
                try
                {
                    AmbientSmokeManager.Install(settings, Logger);
                }
                catch (Exception exception)
                {
                    Logger.LogError("[LethalSmoking] Ambient smoke initialization failed: " + exception);
                }
                // HideAndDontSave plus DontDestroyOnLoad keep this object alive across scene
                // changes and out of the hierarchy.
                var input = new GameObject("LethalSmoking.Input")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                DontDestroyOnLoad(input);
                input.AddComponent<SmokeInput>().Initialize(Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError("[LethalSmoking] Smoking initialization failed: " + exception);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            assets.ApplyGameShader();
            // The coroutine runs only while the pack still lacks a pocket sound or shop logging is
            // on; once a sound is copied, later loads skip it unless logging is enabled.
            if (pack.pocketSFX == null || settings.LogShopCheck.Value)
            {
                StartCoroutine(PrepareShop());
            }
        }

        private IEnumerator PrepareShop()
        {
            // Waits one frame so objects in the new scene, such as the Terminal, exist before
            // searching.
            yield return null;
            var terminal = FindObjectOfType<Terminal>();
            if (terminal == null || terminal.buyableItemsList == null)
            {
                yield break;
            }
            if (pack.pocketSFX == null)
            {
                // Takes the first shop item with itemId 7 that has a pocket sound; if none is
                // found, both items keep a null sound and the next scene load tries again.
                var vanilla = Array.Find(terminal.buyableItemsList, item => item && item.itemId == 7 && item.pocketSFX);
                if (vanilla)
                {
                    pack.pocketSFX = vanilla.pocketSFX;
                    cigarette.pocketSFX = vanilla.pocketSFX;
                }
            }
            if (!settings.LogShopCheck.Value)
            {
                yield break;
            }
            // IndexOf compares references, so it finds the pack only if this exact registered Item
            // is in the list; otherwise it returns -1 and the warning is logged.
            int index = Array.IndexOf(terminal.buyableItemsList, pack);
            if (index >= 0)
            {
                Logger.LogInfo($"[LethalSmoking] PHASE1_SHOP index={index} price={pack.creditsWorth}");
            }
            else
            {
                Logger.LogWarning("[LethalSmoking] Pack not present in this terminal at scene startup.");
            }
        }

        private void OnDestroy()
        {
            // Unsubscribing stops scene loads from calling into this destroyed plugin.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            PackProtocol.Unregister();
        }
    }
}
