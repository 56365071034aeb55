// Stand-in for the engine's UI: RectTransform layout, a screen-space Canvas, CanvasGroup, Image and
// its mesh effects, RectTransformUtility, EventSystem and TextMeshPro's text components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Lays out RectTransforms from the parent's rect, anchors, pivot and sizeDelta, builds a plain
    /// quad for each Graphic, and maps screen points to rects as if screen pixels were world units,
    /// leaving any camera argument unused.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new(.5f, .5f), anchorMaxValue = new(.5f, .5f), pivotValue = new(.5f, .5f);
        private float depth;
        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect => parent is RectTransform owner ? owner.rect : default;

        public Rect rect
        {
            get
            {
                Rect area = ParentRect;
                Vector2 size = new Vector2(area.width * (anchorMax.x - anchorMin.x), area.height * (anchorMax.y - anchorMin.y)) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's place in the parent follows from the anchors and anchoredPosition.</summary>
        public override Vector3 localPosition
        {
            get
            {
                Rect area = ParentRect;
                Vector2 anchor = new(area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
                return new Vector3(anchor.x + anchoredPosition.x, anchor.y + anchoredPosition.y, depth);
            }
            set
            {
                Vector3 now = localPosition;
                anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
                depth = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1 - pivot.x), offset.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public sealed class CanvasGroup : Component { public float alpha = 1; }
    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        /// <summary>Screen pixels are canvas world units for an overlay canvas; a camera projects nothing here.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);

        /// <summary>
        /// The camera is ignored: the ray always starts at z -1000 and runs along +z, whereas Unity
        /// casts through the camera when one is given.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector3 worldPoint)
        {
            Vector3 normal = rect.forward, origin = new(screenPoint.x, screenPoint.y, -1000);
            float facing = Vector3.Dot(normal, Vector3.forward);
            worldPoint = Vector2.zero;
            if (Math.Abs(facing) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / facing;
            worldPoint = origin + Vector3.forward * distance;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera)
            => ScreenPointToWorldPointInRectangle(rect, screenPoint, camera, out Vector3 world)
                && rect.rect.Contains(rect.InverseTransformPoint(world));
    }
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;
    }

    public sealed class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new();
        internal readonly List<int> Indices = new();
        public int currentVertCount => Vertices.Count;
        public void PopulateUIVertex(ref UIVertex vertex, int index) => vertex = Vertices[index];
        public void SetUIVertex(UIVertex vertex, int index) => Vertices[index] = vertex;
        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int a, int b, int c) => Indices.AddRange(new[] { a, b, c });
    }

    public abstract class BaseMeshEffect : MonoBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vertices);
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>Builds the quad and runs the object's mesh effects in component order, as drawing does.</summary>
        public VertexHelper BuildMesh()
        {
            var mesh = new VertexHelper();
            Rect r = rectTransform.rect;
            Color32 tint = color;
            mesh.AddVert(new Vector3(r.xMin, r.yMin), tint, new Vector2(0, 0));
            mesh.AddVert(new Vector3(r.xMin, r.yMax), tint, new Vector2(0, 1));
            mesh.AddVert(new Vector3(r.xMax, r.yMax), tint, new Vector2(1, 1));
            mesh.AddVert(new Vector3(r.xMax, r.yMin), tint, new Vector2(1, 0));
            mesh.AddTriangle(0, 1, 2);
            mesh.AddTriangle(2, 3, 0);
            foreach (BaseMeshEffect effect in gameObject.GetComponents<BaseMeshEffect>())
                if (effect.enabled) effect.ModifyMesh(mesh);
            return mesh;
        }
    }

    /// <summary>
    /// BuildMesh always yields one simple quad, so type, fill settings, sprite and preserveAspect
    /// change no geometry here, unlike Unity's Image.
    /// </summary>
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite;
        /// <summary>
        /// overrideSprite is another name for sprite, so setting it replaces sprite; in Unity it is
        /// a separate slot that only shadows sprite.
        /// </summary>
        public Sprite overrideSprite { get => sprite; set => sprite = value; }
        public bool preserveAspect;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public float fillAmount = 1;
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current => Object.FindObjectOfType<EventSystem>();
        public int pixelDragThreshold = 10;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
