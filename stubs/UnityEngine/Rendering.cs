// Stand-in for the render pipeline hooks that src/ uses (HDRP volumes, fog, local volumetric fog,
// HDCamera, HDRenderPipeline, RenderPipelineManager). No renderer is rebuilt: each frame the loop
// "renders" every enabled game camera by calling these in the engine's order, and nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Each game camera goes through volume evaluation, a visible local fog list and the
    /// endCameraRendering event, and the main camera's fog is recorded before and after the event;
    /// the render context passed is always an empty default.
    /// </summary>
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void EndCamera(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }

    public class VolumeParameter<T>
    {
        public T value;
        public VolumeParameter(T value) { this.value = value; }
    }

    public sealed class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value) : base(value) { } }
    public sealed class MinFloatParameter : VolumeParameter<float> { public MinFloatParameter(float value) : base(value) { } }

    public abstract class VolumeComponent : ScriptableObject
    {
        internal abstract void CopyTo(VolumeComponent other);
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public sealed class Volume : Behaviour
    {
        public float weight = 1, priority;
        public VolumeProfile sharedProfile;
        private VolumeProfile instance;
        public bool HasInstantiatedProfile() => instance != null;
        /// <summary>
        /// Reading profile returns sharedProfile itself and marks it instantiated, so edits reach
        /// the shared asset; Unity instead makes a copy on first read.
        /// </summary>
        public VolumeProfile profile { get => instance ??= sharedProfile; set => instance = value; }
    }

    public sealed class VolumeStack
    {
        private readonly Dictionary<Type, VolumeComponent> components = new();
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!components.TryGetValue(typeof(T), out VolumeComponent component))
                components[typeof(T)] = component = ScriptableObject.CreateInstance<T>();
            return (T)component;
        }
        internal VolumeComponent Get(Type type)
        {
            if (!components.TryGetValue(type, out VolumeComponent component))
                components[type] = component = (VolumeComponent)Activator.CreateInstance(type, true);
            return component;
        }
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new();
        public Volume[] GetVolumes(LayerMask layerMask)
            => Object.FindObjectsOfType<Volume>().Where(v => (layerMask.value & 1 << v.gameObject.layer) != 0).OrderBy(v => v.priority).ToArray();

        /// <summary>Every component of the active volumes, lowest priority first, overrides the stack.</summary>
        internal void Update(VolumeStack stack, LayerMask mask)
        {
            // Values are copied whole, with no weight blending or override flags, and the stack is
            // not reset first, so a component keeps last frame's values when no volume supplies
            // it; Unity resets to defaults and blends by weight.
            foreach (Volume volume in GetVolumes(mask))
            {
                if (!volume.isActiveAndEnabled || volume.weight <= 0) continue;
                VolumeProfile profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                if (profile == null) continue;
                foreach (VolumeComponent component in profile.components) component.CopyTo(stack.Get(component.GetType()));
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LocalVolumetricFogBlendingMode { Overwrite, Additive, Multiply, Min, Max }
    public enum FrameSettingsField { AtmosphericScattering = 27, Volumetrics = 28 }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new(false);
        public BoolParameter enableVolumetricFog = new(false);
        public MinFloatParameter meanFreePath = new(400);
        public MinFloatParameter depthExtent = new(64);
        internal override void CopyTo(VolumeComponent other)
        {
            var fog = (Fog)other;
            fog.enabled.value = enabled.value; fog.enableVolumetricFog.value = enableVolumetricFog.value;
            fog.meanFreePath.value = meanFreePath.value; fog.depthExtent.value = depthExtent.value;
        }
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath, anisotropy;
        public Vector3 size, positiveFade, negativeFade;
        public LocalVolumetricFogBlendingMode blendingMode;
        public int priority;
    }

    public sealed class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new() { albedo = Color.white, meanFreePath = 20, size = Vector3.one };
    }

    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = 1;
    }

    public struct FrameSettings
    {
        internal HashSet<FrameSettingsField> Enabled;
        public bool IsEnabled(FrameSettingsField field) => Enabled != null && Enabled.Contains(field);
    }

    public sealed class HDCamera
    {
        private static readonly Dictionary<Camera, HDCamera> Cameras = new();
        public Camera camera { get; private set; }
        public FrameSettings frameSettings;
        public VolumeStack volumeStack { get; private set; }

        internal static HDCamera GetOrCreate(Camera camera)
        {
            if (!Cameras.TryGetValue(camera, out HDCamera hd))
                Cameras[camera] = hd = new HDCamera
                {
                    camera = camera, volumeStack = new VolumeStack(),
                    frameSettings = new FrameSettings { Enabled = new() { FrameSettingsField.AtmosphericScattering, FrameSettingsField.Volumetrics } },
                };
            return hd;
        }

        private void UpdateVolumeAndPhysicalParameters()
        {
            HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>();
            VolumeManager.instance.Update(volumeStack, data ? data.volumeLayerMask : (LayerMask)1);
        }

        internal void Update() => UpdateVolumeAndPhysicalParameters();
    }

    public sealed class HDRenderPipeline
    {
        internal static readonly HDRenderPipeline Current = new();
        private readonly List<LocalVolumetricFog> m_VisibleLocalVolumetricFogVolumes = new();
        /// <summary>The scene fog the gameplay camera was drawn with on the last frame, and after it.</summary>
        internal string LastFrame { get; private set; } = "-";

        private void PrepareVisibleLocalVolumetricFogList(HDCamera hdCamera)
        {
            m_VisibleLocalVolumetricFogVolumes.Clear();
            m_VisibleLocalVolumetricFogVolumes.AddRange(Object.FindObjectsOfType<LocalVolumetricFog>()
                .Where(fog => (fog.transform.position - hdCamera.camera.transform.position).sqrMagnitude < 64f * 64f));
        }

        private static string Describe(Fog fog) => $"enabled={fog.enabled.value} volumetric={fog.enableVolumetricFog.value} meanFreePath={fog.meanFreePath.value:G4}";

        internal void Render()
        {
            foreach (Camera camera in Object.FindObjectsOfType<Camera>().Where(c => c.cameraType == CameraType.Game))
            {
                HDCamera hd = HDCamera.GetOrCreate(camera);
                hd.Update();
                PrepareVisibleLocalVolumetricFogList(hd);
                string during = Describe(hd.volumeStack.GetComponent<Fog>());
                RenderPipelineManager.EndCamera(camera);
                if (camera.tag == "MainCamera")
                    LastFrame = $"during render {during}, after {Describe(hd.volumeStack.GetComponent<Fog>())}, visible volumes {m_VisibleLocalVolumetricFogVolumes.Count}";
            }
        }
    }
}
