/*
 * An ImageWrapper that draws nothing, or one flat quad in its color over its rect, chosen by
 * NeedColor. It never uses a sprite's shape.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class ImageNoTex : ImageWrapper
    {
        /// <summary>
        /// When false, the mesh is left empty and nothing is drawn. Setting it does not mark the
        /// mesh dirty, so the change shows at the next rebuild.
        /// </summary>
        [SerializeField] private bool _needColor = false;

        public bool NeedColor
        {
            set
            {
                _needColor = value;
            }
            get
            {
                return _needColor;
            }
        }

        public override void Initialize()
        {
            // With legacy generation off, Graphic builds the mesh through the VertexHelper
            // overload below; the flag is set before the base hook runs.
            base.useLegacyMeshGeneration = false;
            base.Initialize();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_needColor)
            {
                Rect rect = GetPixelAdjustedRect();
                // Packs the rect as (xMin, yMin, xMax, yMax): a 100 by 50 rect centred on the
                // pivot gives (-50, -25, 50, 25).
                Vector4 v = new Vector4(rect.x, rect.y, rect.x + rect.width, rect.y + rect.height);
                Color32 color32 = this.color;

                vh.Clear();
                vh.AddVert(new Vector3(v.x, v.y), color32, new Vector2(0f, 0f));
                vh.AddVert(new Vector3(v.x, v.w), color32, new Vector2(0f, 1f));
                vh.AddVert(new Vector3(v.z, v.w), color32, new Vector2(1f, 1f));
                vh.AddVert(new Vector3(v.z, v.y), color32, new Vector2(1f, 0f));

                // Vertices run bottom-left, top-left, top-right, bottom-right, so these two
                // triangles cover the quad.
                vh.AddTriangle(0, 1, 2);
                vh.AddTriangle(2, 3, 0);
            }
        }
    }
}
