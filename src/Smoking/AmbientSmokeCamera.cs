/*
 * Forces volumetric fog on for game cameras that AmbientSmokeManager reports as near smoke, and
 * puts the fog settings back afterwards. A Harmony prefix and postfix wrap
 * HDCamera.UpdateVolumeAndPhysicalParameters: the postfix snapshots the camera's Fog component
 * into the shared overrides map and switches fog on. The prefix, and the endCameraRendering
 * handler, restore that snapshot. As a result, the change lasts only from one volume update until
 * that camera finishes rendering. A tracing postfix on the visible local-fog list is patched in
 * only when a diagnostics command-line flag is present.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace LethalSmoking.Smoking
{
    internal static class AmbientSmokeCamera
    {
        /// <summary>
        /// Holds the Fog component and the three values EnableForSmoke may overwrite, so that
        /// Restore can write exactly those back.
        /// </summary>
        private struct FogState
        {
            internal Fog Fog;
            internal bool Enabled, Volumetric;
            internal float MeanFreePath;
        }

        /// <summary>
        /// Keyed by camera, so each camera carries at most one pending snapshot.
        /// </summary>
        private static readonly Dictionary<Camera, FogState> overrides =
            new Dictionary<Camera, FogState>();

        internal static void Install()
        {
            var method = AccessTools.Method(typeof(HDCamera), "UpdateVolumeAndPhysicalParameters");
            var before = new HarmonyMethod(typeof(AmbientSmokeCamera), nameof(RestoreBeforeUpdate));
            var after = new HarmonyMethod(typeof(AmbientSmokeCamera), nameof(EnableForSmoke));
            var harmony = new Harmony("ralreria.lethalsmoking.ambient-camera");
            // The prefix clears any leftover override before the update, and the postfix applies a
            // new one after the update has filled the volume stack.
            harmony.Patch(method, postfix: after, prefix: before);

            var arguments = System.Environment.GetCommandLineArgs();
            // The trace patch is installed only if either flag appears among the process
            // arguments.
            if (System.Array.IndexOf(arguments, "-ls-ambient-diagnostics") >= 0 ||
                System.Array.IndexOf(arguments, "-ls-ambient-percent") >= 0)
            {
                var visible = AccessTools.Method(typeof(HDRenderPipeline), "PrepareVisibleLocalVolumetricFogList");
                harmony.Patch(
                    visible,
                    postfix: new HarmonyMethod(typeof(AmbientSmokeCamera), nameof(TraceVisible))
                );
            }
            // Restoring once rendering ends keeps the forced fog from leaking into other cameras
            // that share the same Fog component.
            RenderPipelineManager.endCameraRendering += RestoreAfterRender;
        }

        private static void TraceVisible(
            HDCamera __0,
            List<LocalVolumetricFog> ___m_VisibleLocalVolumetricFogVolumes
        )
        {
            AmbientSmokeManager.TraceVisible(__0.camera, ___m_VisibleLocalVolumetricFogVolumes);
        }

        private static void EnableForSmoke(HDCamera __instance)
        {
            var camera = __instance.camera;
            if (camera == null || camera.cameraType != CameraType.Game ||
                !AmbientSmokeManager.HasFogNear(camera.transform.position)) return;

            var atmosphere = __instance.frameSettings.IsEnabled(FrameSettingsField.AtmosphericScattering);
            var volumetrics = __instance.frameSettings.IsEnabled(FrameSettingsField.Volumetrics);
            AmbientSmokeManager.TraceCamera(camera, atmosphere, volumetrics);

            var fog = __instance.volumeStack?.GetComponent<Fog>();
            AmbientSmokeManager.TraceFog(camera, fog);
            // No override is made when the frame settings lack atmospheric scattering or
            // volumetrics, or when fog is already enabled with volumetrics, because there is
            // nothing to force.
            if (!atmosphere || !volumetrics || fog == null ||
                (fog.enabled.value && fog.enableVolumetricFog.value)) return;
            overrides[camera] = new FogState
            {
                Fog = fog,
                Enabled = fog.enabled.value,
                Volumetric = fog.enableVolumetricFog.value,
                MeanFreePath = fog.meanFreePath.value
            };
            // When global fog was off, a very large mean free path makes that fog almost
            // transparent while the volumetric path still runs for local smoke.
            if (!fog.enabled.value) fog.meanFreePath.value = 10000000f;
            fog.enabled.value = true;
            fog.enableVolumetricFog.value = true;
        }

        private static void RestoreBeforeUpdate(HDCamera __instance)
        {
            Restore(__instance.camera);
        }

        private static void RestoreAfterRender(ScriptableRenderContext _, Camera camera)
        {
            Restore(camera);
        }

        private static void Restore(Camera camera)
        {
            // The entry is removed before writing back, so a second call for the same camera in
            // the same frame does nothing.
            if (!overrides.TryGetValue(camera, out var state)) return;
            overrides.Remove(camera);
            state.Fog.enabled.value = state.Enabled;
            state.Fog.enableVolumetricFog.value = state.Volumetric;
            state.Fog.meanFreePath.value = state.MeanFreePath;
        }
    }
}
