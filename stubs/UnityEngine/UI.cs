// Stand-in for Unity's UI: graphics build their quads into a mesh as the canvas would, and text is
// measured plainly from its characters and font size.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Lays out a RectTransform's rect from its size and pivot, and turns a Graphic's populated
    /// vertices into a Mesh on request. The host calls Rebuild itself, since no canvas drives it.
    /// </summary>
    public class RectTransform : Component
    {
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Color32> colors = new List<Color32>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> indices = new List<int>();

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            uvs.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            positions.Add(position);
            colors.Add(color);
            uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });

        /// <summary>
        /// Only positions, colors, the first UV set and triangles are written; Unity's FillMesh
        /// also fills normals, tangents and further UV channels.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = positions.ToArray();
            mesh.colors32 = colors.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = indices.ToArray();
        }
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        protected bool useLegacyMeshGeneration { get; set; } = true;

        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();

        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            vh.AddVert(new Vector3(r.x, r.y), color, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.x, r.y + r.height), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.x + r.width, r.y + r.height), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.x + r.width, r.y), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>What the canvas does when the graphic is dirty: its geometry, built into a mesh.</summary>
        public Mesh Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            var mesh = new Mesh();
            vh.FillMesh(mesh);
            return mesh;
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public int fontSize = 14;

        /// <summary>Half an em for each character of the longest line.</summary>
        public float preferredWidth => text.Split('\n').Max(line => line.Length) * fontSize * 0.5f;

        /// <summary>One font size for each line.</summary>
        public float preferredHeight => text.Split('\n').Length * fontSize;
    }
}
