/*
 * Checks BimsWriter and GlbWriter by reading their output back through BimsFile. Tri builds a
 * one-triangle MeshPart with a given colour and vertex count, and Elem wraps one into an
 * ElementGeometry with a guid and level. The first test writes 1004 such elements and inspects
 * block slicing and the storey index. The second builds a GLB from six items and inspects
 * materials, blending, texture sharing, UV accessors and node extras.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitLiteShare.Export;
using RevitLiteShare.Format;
using RevitLiteShare.Util;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>BimsWriter's block slicing and storeys, GlbWriter's materials, textures and node extras.</summary>
    public class FormatRulesTests
    {
        /// <summary>
        /// Reads a string from a node's extras and throws if either is missing.
        /// </summary>
        private static string X(JsonElement node, string key) => node.GetProperty("extras").GetProperty(key).GetString();

        private static MeshPart Tri(float r, float g, float b, float a, int vertices = 3, float x = 0)
        {
            var p = new MeshPart { R = r, G = g, B = b, A = a };
            // Vertices sit on a grid 0.01 apart, 100 per row, shifted by x. Vertex 2 is raised 0.5
            // in Y so triangle 0,1,2 has area, for example (x,0), (x+0.01,0), (x+0.02,0.5).
            for (int i = 0; i < vertices; i++)
                p.Vertices.AddRange(new[] { x + i % 100 * 0.01f, i / 100 * 0.01f + (i == 2 ? 0.5f : 0), 0f });
            // Every part has one triangle on indices 0, 1 and 2 whatever its vertex count, so each
            // element counts one face.
            p.Indices.AddRange(new[] { 0, 1, 2 });
            return p;
        }

        private static ElementGeometry Elem(string guid, string level, double elevation, int vertices, float x)
        {
            var e = new ElementGeometry { Guid = guid, LevelName = level, LevelElevationM = elevation };
            e.Parts.Add(Tri(0.5f, 0.5f, 0.5f, 1, vertices, x));
            return e;
        }

        [Fact]
        public void BimsWriter_SlicesBlocksAt480ElementsOr60000VerticesPerStoreyAndIndexesStoreys()
        {
            var elements = new List<ElementGeometry>();
            // 1000 small elements on 1F at 3 m. With 480 per block they split into blocks of 480,
            // 480 and 40, holding 1440, 1440 and 120 vertices.
            for (int i = 0; i < 1000; i++) elements.Add(Elem("A" + i.ToString("0000"), "1F", 3, 3, i));
            // Three 25,000-vertex elements on B1 at −3 m. Two fit under 60,000 as 50,000, so the
            // third starts a new block.
            for (int i = 0; i < 3; i++) elements.Add(Elem("B" + i, "B1", -3, 25_000, i * 10));
            // A null level goes to the unclassified storey at elevation 0.
            elements.Add(Elem("C0", null, 0, 3, 0));
            string path = Path.Combine(Models.TempDir(), "m.bims");

            var stats = BimsWriter.Write(path, "M", elements, null, new[] { 1.0, 2, 3 }, "Medium");
            var bims = BimsFile.Read(path);
            var (index, blocks) = (bims.Index, bims.Blocks);

            // Storeys in elevation order (ids in first-seen order); 25,000-vertex elements pair up under 60,000.
            Assert.Equal(new[] { ("S1", 50_000u, 2), ("S1", 25_000u, 1), ("S2", 3u, 1), ("S0", 1440u, 480), ("S0", 1440u, 480), ("S0", 120u, 40) },
                blocks.Select(k => (k.Storey, k.Verts, k.Glb.GetProperty("nodes").GetArrayLength())));
            // Six blocks and 1004 faces, since each element has one triangle.
            Assert.Equal((6, 1004), (stats.BlockCount, blocks.Sum(k => (int)k.Faces)));
            Assert.Equal(new[] { 1.0, 2, 3 }, index.GetProperty("originOffset").EnumerateArray().Select(v => v.GetDouble()));
            Assert.Equal("Medium", index.GetProperty("exportLevel").GetString());
            Assert.False(index.TryGetProperty("renderByDefault", out _));
            var all = index.GetProperty("all_nodes");
            // Building children follow elevation: B1 at −3, unclassified at 0, then 1F at 3. Ids
            // follow first-seen order: 1F as S0, B1 as S1, unclassified as S2.
            Assert.Equal(new[] { "S1", "S2", "S0" }, all.GetProperty("building").GetProperty("children").EnumerateArray().Select(v => v.GetString()));
            Assert.Equal(new[] { ("B1", -3.0, 3), ("未分类", 0.0, 1), ("1F", 3.0, 1000) }, new[] { "S1", "S2", "S0" }.Select(id => all.GetProperty(id))
                .Select(s => (s.GetProperty("name").GetString(), s.GetProperty("elevation").GetDouble(), s.GetProperty("element_count").GetInt32())));
        }

        [Fact]
        public void GlbWriter_WritesMaterialsBlendAndEmbeddedTextures()
        {
            // The writer treats these bytes as opaque; the test only checks that they are copied
            // unchanged into the BIN chunk.
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3, 4, 5 };
            MeshPart Textured(int uvs)
            {
                var p = Tri(1, 1, 1, 1);
                p.Texture = new MaterialTexture { Key = "tex", Data = png, MimeType = "image/png" };
                // Six floats make three UV pairs, one per vertex; four floats do not match the
                // vertex count.
                p.TexCoords.AddRange(new float[uvs]);
                return p;
            }
            var red = Tri(1, 0, 0, 1);
            // A source material id and an appearance name give this node extras.
            red.SourceMaterialId = 7;
            red.AppearanceMaterialName = "砖红";
            var items = new[]
            {
                new GlbWriter.Item { NodeName = "red", Part = red },
                new GlbWriter.Item { NodeName = "glass", Part = Tri(0.2f, 0.4f, 0.6f, 0.3f), RenderSurface = "glass" },
                new GlbWriter.Item { NodeName = "tex", Part = Textured(6) },
                new GlbWriter.Item { NodeName = "tex2", Part = Textured(6) },
                new GlbWriter.Item { NodeName = "red2", Part = Tri(1, 0, 0, 1) },
                new GlbWriter.Item { NodeName = "badUv", Part = Textured(4) },
            };
            var json = BimsFile.Glb(GlbWriter.Build(items), out byte[] bin);
            var nodes = json.GetProperty("nodes").EnumerateArray().ToDictionary(n => n.GetProperty("name").GetString());
            JsonElement Prim(string node) => json.GetProperty("meshes")[nodes[node].GetProperty("mesh").GetInt32()].GetProperty("primitives")[0];
            JsonElement Mat(string node) => json.GetProperty("materials")[Prim(node).GetProperty("material").GetInt32()];
            float[] Base(string node) => Mat(node).GetProperty("pbrMetallicRoughness").GetProperty("baseColorFactor").EnumerateArray().Select(v => v.GetSingle()).ToArray();

            Assert.Equal(new[] { 1f, 0, 0, 1 }, Base("red"));
            Assert.False(Mat("red").TryGetProperty("alphaMode", out _));
            // red and red2 have the same colour, so they share one material even though only red
            // has a source id.
            Assert.Equal(Prim("red").GetProperty("material").GetInt32(), Prim("red2").GetProperty("material").GetInt32());
            Assert.Equal(new[] { 0.2f, 0.4f, 0.6f, 0.3f }, Base("glass"));
            // Alpha below 1 gives BLEND, while the opaque red material has no alphaMode.
            Assert.Equal("BLEND", Mat("glass").GetProperty("alphaMode").GetString());

            // One image for both parts with the same key, through a sampler, read with TEXCOORD_0.
            Assert.Equal(1, json.GetProperty("images").GetArrayLength());
            var image = json.GetProperty("images")[0];
            Assert.Equal("image/png", image.GetProperty("mimeType").GetString());
            var view = json.GetProperty("bufferViews")[image.GetProperty("bufferView").GetInt32()];
            // The image bytes sit in the BIN chunk at the bufferView's offset and length.
            Assert.Equal(png, bin.Skip(view.GetProperty("byteOffset").GetInt32()).Take(view.GetProperty("byteLength").GetInt32()));
            var texture = json.GetProperty("textures")[0];
            Assert.Equal((0, 0), (texture.GetProperty("sampler").GetInt32(), texture.GetProperty("source").GetInt32()));
            Assert.Equal(1, json.GetProperty("samplers").GetArrayLength());
            foreach (var node in new[] { "tex", "tex2" })
            {
                Assert.Equal(0, Mat(node).GetProperty("pbrMetallicRoughness").GetProperty("baseColorTexture").GetProperty("index").GetInt32());
                var uv = json.GetProperty("accessors")[Prim(node).GetProperty("attributes").GetProperty("TEXCOORD_0").GetInt32()];
                // TEXCOORD_0 is a VEC2 accessor with one entry per vertex, so 6 floats give a
                // count of 3.
                Assert.Equal(("VEC2", 3), (uv.GetProperty("type").GetString(), uv.GetProperty("count").GetInt32()));
            }
            // UVs that do not match the vertex count drop the texture.
            Assert.False(Prim("badUv").GetProperty("attributes").TryGetProperty("TEXCOORD_0", out _));
            Assert.False(Mat("badUv").GetProperty("pbrMetallicRoughness").TryGetProperty("baseColorTexture", out _));

            // red has an empty rlsSurface, its material id as m:7 from SourceMaterialId 7, and its
            // appearance name; glass carries its RenderSurface.
            Assert.Equal(("", "m:7", "砖红", "glass"), (X(nodes["red"], "rlsSurface"), X(nodes["red"], "rlsMaterialId"),
                X(nodes["red"], "rlsMaterialName"), X(nodes["glass"], "rlsSurface")));
            // A part with no source id, appearance name or surface gets no extras at all.
            Assert.False(nodes["red2"].TryGetProperty("extras", out _));
        }
    }
}
