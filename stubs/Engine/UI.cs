// Stand-in for the host engine's UI and text parts (Unity UI, TextMesh Pro), not their code: values kept, meshes built on rebuild.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert => new UIVertex { color = Color.white };
    }
}

namespace UnityEngine.UI
{
    public sealed class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex vertex) => vertices.Add(vertex);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        internal UIVertex[] Vertices => vertices.ToArray();
    }

    public abstract class Graphic : MonoBehaviour
    {
        static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>The mesh of the last rebuild.</summary>
        public UIVertex[] Vertices { get; private set; } = new UIVertex[0];
        public int VertexCount => Vertices.Length;
        public int TriangleCount { get; private set; }

        public void SetVerticesDirty() => dirty.Add(this);
        /// <summary>
        /// The base builds an empty mesh, so Image and TextMeshProUGUI here end with no vertices
        /// and no triangles. Unity's Graphic fills a quad over its rect in its color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        void OnEnable() => SetVerticesDirty();

        /// <summary>The loop's UI step: every dirty, active graphic builds its mesh.</summary>
        internal static void RebuildDirty()
        {
            foreach (var graphic in dirty.ToArray())
            {
                if (!graphic || !graphic.isActiveAndEnabled) continue;
                dirty.Remove(graphic);
                var vh = new VertexHelper();
                graphic.OnPopulateMesh(vh);
                graphic.Vertices = vh.Vertices;
                graphic.TriangleCount = vh.currentIndexCount / 3;
            }
            dirty.RemoveWhere(g => !g);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public sealed class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }

    public sealed class GridLayoutGroup : MonoBehaviour
    {
        public Vector2 cellSize = new Vector2(100, 100), spacing;
    }

    public sealed class HorizontalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing, and no layout group here places or sizes children; Unity's marks the rect
        /// for the next layout pass.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left = 257, Center = 514 }
    public sealed class TMP_FontAsset : Object { }
    public sealed class TMP_SpriteAsset : Object { }

    public class TextMeshProUGUI : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Left;
        public TMP_FontAsset font;
        public TMP_SpriteAsset spriteAsset;
    }
}
