// Stand-in for the engine's built-in components and assets: renderers, meshes, materials, textures,
// colliders and physics queries, audio, lights, cameras, layers, the cursor and AssetBundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum MeshTopology { Triangles = 0 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraType { Game = 1, SceneView = 2 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Shader : Object
    {
        private static readonly List<string> Properties = new();
        private static readonly string[] Known = { "HDRP/Lit", "HDRP/Unlit", "HDRP/LayeredLit", "Sprites/Default", "UI/Default" };
        /// <summary>
        /// Only these five names give a shader here; Unity finds any shader included in the build
        /// and gives null only for an unknown name.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(Known, name) >= 0 ? new Shader { name = name } : null;
        public static int PropertyToID(string name)
        {
            int index = Properties.IndexOf(name);
            if (index < 0) { Properties.Add(name); index = Properties.Count - 1; }
            return index;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        internal static Texture Blank(string name, int width, int height) => new() { name = name, width = width, height = height };
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored, and no pixel storage is made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Reads the size from a PNG header; anything else is refused.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // markNonReadable is ignored and no pixels are kept, unlike Unity, which replaces the
            // texture's contents and also loads JPEG data.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return width > 0 && height > 0;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new() { texture = texture, rect = rect, name = texture ? texture.name : string.Empty };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public Texture GetTexture(string property) => values.TryGetValue(property, out object value) ? value as Texture : null;
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new();
        public void SetColor(int property, Color color) => Colors[property] = color;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Color32[] colors32 = Array.Empty<Color32>();
        public int[] triangles = Array.Empty<int>();
        public int subMeshCount = 1;
        public Bounds bounds;
        public void MarkDynamic() { }
        public void SetIndices(int[] indices, int start, int length, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            // The topology and submesh arguments are ignored: every call overwrites the one
            // triangles array, whatever submesh is named.
            triangles = indices.Skip(start).Take(length).ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices) bounds.Encapsulate(vertex);
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        [NonSerialized] internal MaterialPropertyBlock properties;
        public void SetPropertyBlock(MaterialPropertyBlock block) => properties = block;
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>Where a segment from a to b first enters this box, as a fraction of the segment.</summary>
        internal bool Intersect(Vector3 from, Vector3 to, Vector3 grow, out float fraction)
        {
            Vector3 a = transform.InverseTransformPoint(from) - center, b = transform.InverseTransformPoint(to) - center;
            Vector3 scale = transform.lossyScale;
            Vector3 half = size * .5f + new Vector3(grow.x / Math.Abs(scale.x), grow.y / Math.Abs(scale.y), grow.z / Math.Abs(scale.z));
            float enter = 0, exit = 1;
            for (int axis = 0; axis < 3; axis++)
            {
                float d = b[axis] - a[axis];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (Math.Abs(a[axis]) > half[axis]) { fraction = 0; return false; }
                    continue;
                }
                float t1 = (-half[axis] - a[axis]) / d, t2 = (half[axis] - a[axis]) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                enter = Math.Max(enter, t1); exit = Math.Min(exit, t2);
                if (enter > exit) { fraction = 0; return false; }
            }
            fraction = enter;
            return true;
        }
    }

    public class Rigidbody : Component { public bool isKinematic; public bool useGravity = true; }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new();
        /// <summary>
        /// Values are only stored here; no state machine or animation runs, unlike Unity.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10, intensity = 1;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraType cameraType = CameraType.Game;
        /// <summary>
        /// Unlike Unity, which wants an enabled camera, this only checks the tag.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.tag == "MainCamera");
    }

    public struct LayerMask
    {
        /// <summary>
        /// A fixed table of layer names stands for the project's layer settings, so any other name
        /// gives -1.
        /// </summary>
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<BoxCollider>().Where(box => box.enabled && (mask & 1 << box.gameObject.layer) != 0
                && !(box.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(box => box.Intersect(start, end, Vector3.zero, out _));

        /// <summary>Sweeps an axis-aligned box by growing each collider by the box's half extents.</summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 end = center + direction.normalized * maxDistance;
            float best = float.MaxValue;
            foreach (BoxCollider box in Candidates(layerMask, queryTriggerInteraction))
            {
                // A box that already overlaps the start is not hit, as the engine reports it.
                if (!box.Intersect(center, end, halfExtents, out float fraction) || fraction <= 0 || fraction * maxDistance >= best) continue;
                best = fraction * maxDistance;
                hitInfo = new RaycastHit { distance = best, point = center + direction.normalized * best, collider = box };
            }
            return best < float.MaxValue;
        }
    }

    public static class Cursor
    {
        /// <summary>
        /// Unity starts with CursorLockMode.None and a visible cursor; this stub starts locked and
        /// hidden.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
        internal static Texture2D texture;
        public static void SetCursor(Texture2D cursor, Vector2 hotspot, CursorMode mode) => texture = cursor;
    }

    public class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            // This always returns true, where Unity can return false, for example for a streamed
            // clip.
            return true;
        }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This is the game clock, not an audio device clock as in Unity.
        /// </summary>
        public static double dspTime => Time.timeAsDouble;
    }

    /// <summary>No audio device: a source keeps its clip, its timing and whether it plays.</summary>
    public class AudioSource : Behaviour
    {
        /// <summary>Every start of a sound, for the launcher's state; the launcher empties it.</summary>
        internal static readonly List<string> Started = new();
        public AudioClip clip;
        public float volume = 1, pitch = 1, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] private double playedAt = double.NaN;

        public bool isPlaying => enabled && clip && !double.IsNaN(playedAt)
            && (loop || AudioSettings.dspTime < playedAt + clip.length / Math.Max(.01f, Math.Abs(pitch)));

        public void Play()
        {
            if (!clip) return;
            playedAt = AudioSettings.dspTime;
            Started.Add($"{clip.name} on {name}");
        }

        public void PlayOneShot(AudioClip shot, float volumeScale = 1)
        {
            if (!shot) return;
            Started.Add($"{shot.name} on {name}");
        }

        public void Stop() => playedAt = double.NaN;
    }

    /// <summary>
    /// Loads the stand-in's text bundle format: "asset PATH" starts an asset; indented
    /// "object NAME [position=x,y,z] [rotation=x,y,z] [scale=x,y,z]" lines nest by indentation;
    /// "component TYPE [key=value ...]" adds a component to the object above it.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("#bundle")) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var stack = new List<(int Indent, GameObject Go)>();
            string assetPath = null;
            foreach (string raw in lines.Skip(1))
            {
                string line = raw.TrimEnd();
                if (line.Length == 0 || line.TrimStart().StartsWith("#")) continue;
                int indent = line.Length - line.TrimStart().Length;
                string[] words = line.Trim().Split(' ');
                var options = words.Skip(2).Select(word => word.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);
                switch (words[0])
                {
                    case "asset": assetPath = words[1]; stack.Clear(); break;
                    case "object":
                        while (stack.Count > 0 && stack[stack.Count - 1].Indent >= indent) stack.RemoveAt(stack.Count - 1);
                        var go = new GameObject(words[1]);
                        if (stack.Count > 0) go.transform.SetParent(stack[stack.Count - 1].Go.transform, false);
                        else { go.asset = true; bundle.assets[assetPath] = go; }
                        if (options.TryGetValue("position", out string p)) go.transform.localPosition = Vector(p);
                        if (options.TryGetValue("rotation", out string r)) go.transform.localRotation = Quaternion.Euler(Vector(r));
                        if (options.TryGetValue("scale", out string s)) go.transform.localScale = Vector(s);
                        stack.Add((indent, go));
                        break;
                    case "component": AddComponent(stack[stack.Count - 1].Go, words[1], options); break;
                    default: throw new InvalidDataException("Unknown bundle line: " + line);
                }
            }
            return bundle;
        }

        private static void AddComponent(GameObject go, string type, Dictionary<string, string> options)
        {
            switch (type)
            {
                case "BoxCollider":
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector(options["center"]);
                    box.size = Vector(options["size"]);
                    break;
                case "MeshRenderer":
                    go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
                    var material = new Material(null) { name = options["material"] };
                    if (options.TryGetValue("texture", out string texture))
                    {
                        string[] parts = texture.Split(':', 'x');
                        material.mainTexture = Texture.Blank(parts[0], int.Parse(parts[1]), int.Parse(parts[2]));
                    }
                    go.AddComponent<MeshRenderer>().sharedMaterial = material;
                    break;
                default: throw new InvalidDataException("Unknown bundle component: " + type);
            }
        }

        private static Vector3 Vector(string text)
        {
            float[] parts = text.Split(',').Select(part => float.Parse(part, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }

        public T LoadAsset<T>(string path) where T : Object => assets.TryGetValue(path, out Object asset) ? asset as T : null;
        public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in assets.Values) EngineLoop.DestroyNow(asset);
            assets.Clear();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
