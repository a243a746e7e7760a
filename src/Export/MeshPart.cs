/*
 * Data containers passed from geometry harvesting to the writer. An ElementGeometry holds element
 * metadata and a list of MeshParts, and each part is an indexed triangle mesh with one colour and
 * material.
 */
using System.Collections.Generic;

namespace RevitLiteShare.Export
{
    public sealed class MeshPart
    {
        /// <summary>
        /// TriangleCount reads Indices as three entries per triangle, using integer division: 10
        /// indices count as 3 triangles.
        /// </summary>
        public List<float> Vertices { get; } = new List<float>();
        public List<float> Normals { get; } = new List<float>();
        public List<int> Indices { get; } = new List<int>();
        /// <summary>
        /// Only A has an initializer, so a new part is opaque black until R, G and B are set.
        /// </summary>
        public float R, G, B, A = 1f;
        public string MaterialName;
        public string AppearanceMaterialName;
        public long SourceMaterialId;
        public MaterialTexture Texture;
        public List<float> TexCoords { get; } = new List<float>();
        public int TriangleCount => Indices.Count / 3;
    }

    public sealed class ElementGeometry
    {
        public string Guid;
        public string Name;
        public string Category;
        public string RenderCategory;
        public string RenderLampShape;
        public int? RenderKelvin;
        public int? RenderLumens;
        public string LevelName;
        public double LevelElevationM;
        public List<MeshPart> Parts { get; } = new List<MeshPart>();
        public Dictionary<string, string> Properties;
        /// <summary>
        /// The sum over all parts is recomputed on every read and is not cached.
        /// </summary>
        public int TriangleCount
        {
            get
            {
                int sum = 0;
                foreach (var p in Parts) sum += p.TriangleCount;
                return sum;
            }
        }
    }
}
