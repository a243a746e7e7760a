/*
 * Turns a list of mesh items into one binary glTF (GLB) byte array. Build walks the items once. It
 * appends positions, normals, UVs, indices and image bytes to a single binary stream, aligning
 * each block to 4 bytes, while it collects JSON fragments for buffer views, accessors, meshes,
 * materials, images, textures and nodes. After that it writes the JSON document, and Pack wraps
 * the JSON and binary data into GLB chunks. Materials are shared by a colour/alpha/texture key and
 * images by a texture key. When reuseRoundMeshes is set, geometry is shared by RoundMeshTemplate,
 * so repeated shapes point to the same accessors and differ only in each node's translation and
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitLiteShare.Export;
using RevitLiteShare.Util;

namespace RevitLiteShare.Format
{
    public static class GlbWriter
    {
        private const uint GlbMagic = 0x46546C67;   // "glTF"
        private const uint ChunkJson = 0x4E4F534A;  // "JSON"
        private const uint ChunkBin = 0x004E4942;   // "BIN\0"

        /// <summary>
        /// Input for one node. Part gives the geometry and colour, and NodeName becomes the node
        /// name. RenderSurface, LightingFixture and the lamp values appear only in the node's
        /// extras.
        /// </summary>
        public sealed class Item
        {
            public string NodeName;
            public MeshPart Part;
            public string RenderSurface;
            public bool LightingFixture;
            public string LampShape;
            public int? LampKelvin;
            public int? LampLumens;
        }

        public static byte[] Build(IList<Item> items, string generator = "RevitLiteShare",
            bool reuseRoundMeshes = false)
        {
            // Empty input returns null instead of an empty GLB. The same happens after the loop
            // when every item was skipped, so callers must handle null.
            if (items == null || items.Count == 0) return null;

            var bin = new MemoryStream();
            var json = new JsonWriter();

            // In each list, a fragment's position is its glTF index, so an index is read from
            // Count before the Add that creates it. matIndex and textureIndex map the sharing keys
            // to those positions, and geometryByTemplate maps a template hash to accessors already
            // written.
            var matIndex = new Dictionary<string, int>();
            var materials = new List<MaterialRecord>();
            var textureIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var images = new List<string>();
            var textures = new List<string>();
            var bufferViews = new List<string>();
            var accessors = new List<string>();
            var meshes = new List<string>();
            var nodes = new List<string>();
            var geometryByTemplate = new Dictionary<string, GeometryRecord>(StringComparer.Ordinal);

            foreach (var it in items)
            {
                var p = it.Part;
                // Parts with no indices or no vertices produce no node. Vertices is a flat x,y,z
                // float list, so vertexCount is a third of its length.
                if (p == null || p.Indices.Count == 0 || p.Vertices.Count == 0) continue;

                int vertexCount = p.Vertices.Count / 3;
                // The completed normals can still be null. In that case the NORMAL block below is
                // skipped and the mesh gets no NORMAL attribute.
                var normals = SurfaceNormals.Complete(p.Vertices, p.Indices, p.Normals);
                var template = reuseRoundMeshes
                    ? RoundMeshTemplate.TryCreate(p, normals)
                    : null;
                GeometryRecord geometry = null;
                // Stored geometry is reused only when the hash key matches and SameGeometry
                // confirms equality element by element, so a hash collision just writes new
                // buffers. On reuse, the stored accessor indices are taken and the whole
                // buffer-writing block is skipped.
                if (template != null
                    && geometryByTemplate.TryGetValue(template.Key, out var candidate)
                    && template.SameGeometry(candidate.Template))
                    geometry = candidate;
                // With a template, the normalised 0–1 positions and the rescaled normals are
                // written in place of the source values. The node's translation and scale put the
                // shape back in its original place.
                var positions = (IList<float>)template?.Positions ?? p.Vertices;
                if (template != null) normals = template.Normals;
                // -1 means the accessor was not written. MeshJson leaves out NORMAL and TEXCOORD_0
                // when their index is negative.
                int posAccessor = geometry?.Position ?? -1;
                int normalAccessor = geometry?.Normal ?? -1;
                int uvAccessor = geometry?.Uv ?? -1;
                int idxAccessor = geometry?.Index ?? -1;

                if (geometry == null)
                {
                    // POSITION
                    AlignTo4(bin);
                    int posOff = (int)bin.Position;
                    // Bounds are kept per axis for the accessor's min and max, which glTF requires
                    // on POSITION. They start at the opposite extremes so the first vertex sets
                    // both.
                    float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                    float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                    using (var bw = new BinaryWriter(bin, Encoding.UTF8, true))
                    {
                        for (int i = 0; i < positions.Count; i += 3)
                        {
                            float px = positions[i], py = positions[i + 1], pz = positions[i + 2];
                            bw.Write(px); bw.Write(py); bw.Write(pz);
                            if (px < minX) minX = px; if (px > maxX) maxX = px;
                            if (py < minY) minY = py; if (py > maxY) maxY = py;
                            if (pz < minZ) minZ = pz; if (pz > maxZ) maxZ = pz;
                        }
                    }
                    int posLen = (int)bin.Position - posOff;
                    int posView = bufferViews.Count;
                    // 34962 is the glTF ARRAY_BUFFER target for vertex attributes. Index views use
                    // 34963 (ELEMENT_ARRAY_BUFFER), and image views get no target.
                    bufferViews.Add(BufferViewJson(posOff, posLen, 34962));
                    posAccessor = accessors.Count;
                    accessors.Add(PositionAccessorJson(posView, vertexCount, minX, minY, minZ, maxX, maxY, maxZ));

                    // NORMAL (optional)
                    if (normals != null)
                    {
                        AlignTo4(bin);
                        int nOff = (int)bin.Position;
                        using (var bw = new BinaryWriter(bin, Encoding.UTF8, true))
                            foreach (var n in normals) bw.Write(n);
                        int nView = bufferViews.Count;
                        bufferViews.Add(BufferViewJson(nOff, (int)bin.Position - nOff, 34962));
                        normalAccessor = accessors.Count;
                        accessors.Add(
                            "{" + $"\"bufferView\":{nView},\"componentType\":5126,\"count\":{vertexCount},\"type\":\"VEC3\"" + "}");
                    }

                    // TEXCOORD_0 (optional)
                    if (p.Texture != null && p.TexCoords.Count == vertexCount * 2)
                    {
                        // UVs are written only when the part has a texture and exactly two floats
                        // per vertex. If the count is wrong, the UVs are dropped, and because the
                        // texture step below needs uvAccessor, the texture is dropped as well.
                        AlignTo4(bin);
                        int tOff = (int)bin.Position;
                        using (var bw = new BinaryWriter(bin, Encoding.UTF8, true))
                            foreach (var t in p.TexCoords) bw.Write(t);
                        int tView = bufferViews.Count;
                        bufferViews.Add(BufferViewJson(tOff, (int)bin.Position - tOff, 34962));
                        uvAccessor = accessors.Count;
                        accessors.Add(Vec2AccessorJson(tView, vertexCount));
                    }

                    // Indices
                    bool useUInt16 = vertexCount <= 65535;
                    AlignTo4(bin);
                    int idxOff = (int)bin.Position;
                    using (var bw = new BinaryWriter(bin, Encoding.UTF8, true))
                    {
                        // Indices are 16-bit (componentType 5123) when the part has at most 65535
                        // vertices, and 32-bit (5125) otherwise. For example, a 70000-vertex part
                        // gets 4-byte indices.
                        if (useUInt16)
                            foreach (var ix in p.Indices) bw.Write((ushort)ix);
                        else
                            foreach (var ix in p.Indices) bw.Write((uint)ix);
                    }
                    int idxLen = (int)bin.Position - idxOff;
                    int idxView = bufferViews.Count;
                    bufferViews.Add(BufferViewJson(idxOff, idxLen, 34963));
                    idxAccessor = accessors.Count;
                    accessors.Add(ScalarAccessorJson(idxView, p.Indices.Count,
                        useUInt16 ? 5123 : 5125));

                    geometry = new GeometryRecord
                    {
                        Template = template,
                        Position = posAccessor,
                        Normal = normalAccessor,
                        Uv = uvAccessor,
                        Index = idxAccessor,
                    };
                    // Only template geometry is registered for reuse. Parts without a template
                    // always get their own buffers.
                    if (template != null) geometryByTemplate[template.Key] = geometry;
                }

                // Texture image + material (embedded image bytes, if any).
                int textureIdx = -1;
                // Template parts never have textures, so reused geometry has uvAccessor -1 and
                // keeps textureIdx at -1. The material is then untextured.
                if (uvAccessor >= 0 && p.Texture?.Data != null && p.Texture.Data.Length > 0)
                {
                    // Without a Key, images are told apart by MIME type and a hash of their bytes.
                    // Equal keys embed the image once.
                    string tk = p.Texture.Key ?? p.Texture.MimeType + ":"
                        + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(p.Texture.Data));
                    // The first time a key appears, the raw image bytes go into the binary buffer
                    // as a view with no target, and an image and a texture entry are added. Later
                    // parts with the same key reuse that texture index.
                    if (!textureIndex.TryGetValue(tk, out textureIdx))
                    {
                        AlignTo4(bin);
                        int imgOff = (int)bin.Position;
                        bin.Write(p.Texture.Data, 0, p.Texture.Data.Length);
                        int imgView = bufferViews.Count;
                        bufferViews.Add(BufferViewJson(imgOff, p.Texture.Data.Length, null));
                        int imageIdx = images.Count;
                        images.Add(ImageJson(imgView, p.Texture.MimeType));
                        textureIdx = textures.Count;
                        textures.Add(TextureJson(imageIdx));
                        textureIndex[tk] = textureIdx;
                    }
                }

                // Parts with the same clamped colour, alpha and texture index share one material,
                // and the first such part sets the stored values.
                string matKey = MaterialKey(p.R, p.G, p.B, p.A, textureIdx);
                if (!matIndex.TryGetValue(matKey, out int matI))
                {
                    matI = materials.Count;
                    // The stored alpha is clamped to 0.08..1. For example, an alpha of 0 becomes
                    // 0.08 and 1.3 becomes 1.
                    materials.Add(new MaterialRecord
                    {
                        R = p.R,
                        G = p.G,
                        B = p.B,
                        A = Math.Max(0.08f, Math.Min(1f, p.A)),
                        TextureIndex = textureIdx,
                    });
                    matIndex[matKey] = matI;
                }

                // Each geometry keeps one mesh per material, so repeats with the same geometry and
                // material share one mesh and differ only in their nodes.
                if (!geometry.MeshesByMaterial.TryGetValue(matI, out int meshIdx))
                {
                    meshIdx = meshes.Count;
                    meshes.Add(MeshJson(posAccessor, normalAccessor, uvAccessor, idxAccessor, matI));
                    geometry.MeshesByMaterial[matI] = meshIdx;
                }
                // Each item that was not skipped adds exactly one node, in input order.
                nodes.Add(NodeJson(meshIdx, it, template));
            }

            if (nodes.Count == 0) return null;

            // ---- JSON document ----
            json.BeginObject();
            json.Name("asset").BeginObject().Prop("version", "2.0").Prop("generator", generator).EndObject();
            json.Prop("scene", 0);
            // A single scene lists every node as a root, by index 0 through nodes.Count-1.
            json.Name("scenes").BeginArray().BeginObject()
                .Name("nodes").BeginArray();
            for (int ni = 0; ni < nodes.Count; ni++) json.Value(ni);
            json.EndArray().EndObject().EndArray();
            json.RawArray("nodes", nodes);
            json.RawArray("meshes", meshes);
            json.RawArray("accessors", accessors);
            json.RawArray("bufferViews", bufferViews);
            json.Name("materials").BeginArray();
            foreach (var m in materials)
            {
                json.BeginObject();
                json.Name("pbrMetallicRoughness").BeginObject();
                json.Name("baseColorFactor").BeginArray()
                    .Value(m.R).Value(m.G).Value(m.B).Value(m.A).EndArray();
                // Only textured materials get baseColorTexture. The metallic factor is always 0
                // and the roughness factor always 0.6.
                if (m.TextureIndex >= 0)
                    json.Name("baseColorTexture").BeginObject().Prop("index", m.TextureIndex).EndObject();
                json.Prop("metallicFactor", 0.0);
                json.Prop("roughnessFactor", 0.6);
                json.EndObject();
                // BLEND is set only below 0.995, so nearly opaque materials keep glTF's default
                // OPAQUE mode.
                if (m.A < 0.995f) json.Prop("alphaMode", "BLEND");
                json.Prop("doubleSided", true);
                json.EndObject();
            }
            json.EndArray();
            if (images.Count > 0)
            {
                json.RawArray("images", images);
                json.RawArray("textures", textures);
                // Explicit mipmapped sampler: better sampling at distance than relying on viewer defaults.
                json.Name("samplers").BeginArray().BeginObject()
                    .Prop("magFilter", 9729).Prop("minFilter", 9987) // LINEAR / LINEAR_MIPMAP_LINEAR
                    .Prop("wrapS", 10497).Prop("wrapT", 10497) // REPEAT
                    .EndObject().EndArray();
            }
            // The buffer has no uri, which in a GLB points to the BIN chunk. byteLength is the
            // unpadded length, while Pack pads the chunk itself.
            var bufferBytes = bin.ToArray();
            json.Name("buffers").BeginArray().BeginObject()
                .Prop("byteLength", bufferBytes.Length)
                .EndObject().EndArray();
            json.EndObject();

            return Pack(json.ToUtf8(), bufferBytes);
        }

        // ---------------- accessor / view JSON helpers ----------------

        private static string BufferViewJson(int offset, int length, int? target)
        {
            // A null target leaves the field out, which is how image views are written.
            string t = target.HasValue ? ",\"target\":" + target.Value : "";
            return "{\"buffer\":0,\"byteOffset\":" + offset + ",\"byteLength\":" + length + t + "}";
        }

        private static string PositionAccessorJson(int view, int count,
            float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            var ci = CultureInfo.InvariantCulture;
            // The "R" format with the invariant culture always writes '.' as the decimal point, so
            // the bounds read back as the same floats.
            return "{\"bufferView\":" + view + ",\"componentType\":5126,\"count\":" + count + @",""type"":""VEC3"","
                + $"\"min\":[{minX.ToString("R", ci)},{minY.ToString("R", ci)},{minZ.ToString("R", ci)}],"
                + $"\"max\":[{maxX.ToString("R", ci)},{maxY.ToString("R", ci)},{maxZ.ToString("R", ci)}]" + "}";
        }

        private static string ScalarAccessorJson(int view, int count, int componentType) =>
            "{\"bufferView\":" + view + ",\"componentType\":" + componentType + ",\"count\":" + count + @",""type"":""SCALAR""}";

        private static string Vec2AccessorJson(int view, int count) =>
            "{\"bufferView\":" + view + ",\"componentType\":5126,\"count\":" + count + @",""type"":""VEC2""}";

        private static string MeshJson(int posAccessor, int normalAccessor, int uvAccessor, int idxAccessor, int material)
        {
            // Negative accessor indices leave out that attribute.
            string uv = uvAccessor >= 0 ? ",\"TEXCOORD_0\":" + uvAccessor : "";
            string normal = normalAccessor >= 0 ? ",\"NORMAL\":" + normalAccessor : "";
            return "{\"primitives\":[{\"attributes\":{\"POSITION\":" + posAccessor + normal + uv + "},\"indices\":" + idxAccessor +
                   ",\"material\":" + material + "}]}";
        }

        /// <summary>
        /// An empty or whitespace MIME type is written as image/jpeg.
        /// </summary>
        private static string ImageJson(int bufferView, string mimeType) =>
            "{\"bufferView\":" + bufferView + ",\"mimeType\":" +
            EscapeJsonString(string.IsNullOrWhiteSpace(mimeType) ? "image/jpeg" : mimeType) + "}";

        /// <summary>
        /// Every texture points to sampler 0, which Build writes whenever any image exists.
        /// </summary>
        private static string TextureJson(int source) => "{\"sampler\":0,\"source\":" + source + "}";

        private static string NodeJson(int mesh, Item item, RoundMeshTemplate template)
        {
            string transform = "";
            // Translation is the template's per-axis minimum and scale is its per-axis extent.
            // glTF applies scale before translation, so each vertex comes back as translation +
            // scale × normalised position.
            if (template != null)
            {
                var ci = CultureInfo.InvariantCulture;
                Func<double[], string> join = values => string.Join(",",
                    Array.ConvertAll(values, v => v.ToString("R", ci)));
                transform = ",\"translation\":[" + join(template.Translation)
                    + "],\"scale\":[" + join(template.Scale) + "]";
            }

            // Node-level extras carry the render surface, the source material (with its name)
            // and lighting-fixture hints; rlsFixture is emitted only when true.
            string extras = "";
            // When any of the three conditions holds, rlsSurface is always written, and a null
            // surface becomes "". For example, material id 42 gives "m:42", and material names
            // longer than 96 characters are cut to 96.
            if (item.RenderSurface != null || item.LightingFixture || item.Part.SourceMaterialId > 0)
            {
                // glTF allows free-form "extras" at node level
                extras = ",\"extras\":{" +
                         "\"rlsSurface\":" + EscapeJsonString(item.RenderSurface) +
                         (item.Part.SourceMaterialId > 0 ? ",\"rlsMaterialId\":" +
                             EscapeJsonString("m:" + item.Part.SourceMaterialId.ToString(
                                 CultureInfo.InvariantCulture)) +
                             (string.IsNullOrEmpty(item.Part.AppearanceMaterialName)
                                 ? string.Empty
                                 : ",\"rlsMaterialName\":" + EscapeJsonString(
                                     item.Part.AppearanceMaterialName.Substring(0,
                                         Math.Min(96, item.Part.AppearanceMaterialName.Length))))
                             : string.Empty) +
                         (item.LightingFixture
                             ? // emitted ONLY on fixtures so their presence is itself the flag
                             ",\"rlsFixture\":true" +
                             (item.LampShape != null
                                 ? ",\"rlsLampShape\":" + EscapeJsonString(item.LampShape) : "") +
                             (item.LampKelvin.HasValue
                                 ? ",\"rlsLampKelvin\":" + item.LampKelvin.Value.ToString(
                                     CultureInfo.InvariantCulture) : "") +
                             (item.LampLumens.HasValue
                                 ? ",\"rlsLampLumens\":" + item.LampLumens.Value.ToString(
                                     CultureInfo.InvariantCulture) : "")
                             : "") +
                         "}";
            }

            return "{\"mesh\":" + mesh + @",""name"":" + EscapeJsonString(item.NodeName) + transform + extras + "}";
        }

        /// <summary>Minimal JSON string escaper aligned with RFC 8259 §7 (control chars, quote, backslash).</summary>
        private static string EscapeJsonString(string s)
        {
            var sb = new System.Text.StringBuilder(s != null ? s.Length + 2 : 2);
            sb.Append('"');
            if (s != null)
            {
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        default:
                            if (c < 0x20)
                                sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else
                            sb.Append(c);
                            break;
                    }
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static string MaterialKey(float r, float g, float b, float a, int texture)
        {
            var ci = CultureInfo.InvariantCulture;
            // Each channel is clamped to 0–1 and written in round-trip form, so any difference in
            // the float value gives a different key. For example, an opaque untextured mid-red is
            // "1:0.5:0:1:-1".
            Func<float, string> f = v => Math.Max(0f, Math.Min(1f, v)).ToString("R", ci);
            return f(r) + ":" + f(g) + ":" + f(b) + ":" + f(a) + ":" + texture;
        }

        // ---------------- binary packing ----------------

        private static void AlignTo4(Stream s)
        {
            // Pads with zero bytes up to the next multiple of 4. For example, position 10 gets 2
            // bytes and position 12 gets none.
            int pad = (int)((4 - (s.Position % 4)) % 4);
            for (int i = 0; i < pad; i++) s.WriteByte(0);
        }

        private static byte[] Pack(byte[] jsonBytes, byte[] binBytes)
        {
            // Each chunk is padded to 4 bytes. For example, 1001 JSON bytes get 3 padding bytes.
            // The total is the 12-byte header, plus each chunk's 8-byte header, plus the padded
            // data.
            int jsonPad = (4 - jsonBytes.Length % 4) % 4;
            int binPad = (4 - binBytes.Length % 4) % 4;
            int total = 12 + 8 + jsonBytes.Length + jsonPad + 8 + binBytes.Length + binPad;

            using (var ms = new MemoryStream(total))
            using (var bw = new BinaryWriter(ms))
            {
                // The header holds the magic, version 2 and the total file length. BinaryWriter
                // writes little-endian, as GLB requires.
                bw.Write(GlbMagic); bw.Write(2u); bw.Write((uint)total);

                // JSON chunk
                bw.Write((uint)(jsonBytes.Length + jsonPad));
                bw.Write(ChunkJson);
                bw.Write(jsonBytes);
                // The JSON chunk is padded with spaces, not zeros, so the padded chunk is still
                // valid JSON.
                for (int i = 0; i < jsonPad; i++) bw.Write((byte)0x20); // space padding

                // BIN chunk
                bw.Write((uint)(binBytes.Length + binPad));
                bw.Write(ChunkBin);
                bw.Write(binBytes);
                for (int i = 0; i < binPad; i++) bw.Write((byte)0x00);

                bw.Flush();
                return ms.ToArray();
            }
        }

        private sealed class MaterialRecord
        {
            public float R;
            public float G;
            public float B;
            public float A;
            public int TextureIndex = -1;
        }

        /// <summary>
        /// Accessor indices written for one template geometry, with -1 for an absent normal or UV.
        /// MeshesByMaterial maps a material index to the mesh already built for it.
        /// </summary>
        private sealed class GeometryRecord
        {
            public RoundMeshTemplate Template;
            public int Position;
            public int Normal;
            public int Uv;
            public int Index;
            public Dictionary<int, int> MeshesByMaterial = new Dictionary<int, int>();
        }
    }

    /// <summary>Normalized mesh shared by repeats that differ only by translation and scale.
    /// The transform reconstructs the source vertices exactly; textured parts and parts
    /// without explicit normals stay on the generic path.</summary>
    public sealed class RoundMeshTemplate
    {
        public float[] Positions;
        public float[] Normals;
        public IList<int> Indices;
        /// <summary>
        /// Scale is the per-axis extent of the source vertices (1 for a flat axis), and Translation
        /// is the per-axis minimum.
        /// </summary>
        public double[] Scale;
        public double[] Translation;
        /// <summary>
        /// Base64 SHA-256 of the counts, positions, normals and indices. It is only a lookup key,
        /// and SameGeometry confirms a real match.
        /// </summary>
        public string Key;

        public static RoundMeshTemplate TryCreate(MeshPart part, float[] normals)
        {
            // Parts are rejected if they have no source normals, no completed normals, a texture,
            // or more than 24576 floats (8192 vertices).
            if (part.Normals.Count == 0 || normals == null
                || part.Texture != null || part.Vertices.Count > 24576) return null;
            var minimum = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var maximum = new[] { double.MinValue, double.MinValue, double.MinValue };
            // A NaN or infinite coordinate rejects the template. i % 3 picks the axis of each
            // float.
            for (int i = 0; i < part.Vertices.Count; i++)
            {
                float value = part.Vertices[i];
                if (float.IsNaN(value) || float.IsInfinity(value)) return null;
                int axis = i % 3;
                minimum[axis] = Math.Min(minimum[axis], value);
                maximum[axis] = Math.Max(maximum[axis], value);
            }
            var scale = new double[3];
            for (int i = 0; i < 3; i++)
                scale[i] = maximum[i] > minimum[i] ? maximum[i] - minimum[i] : 1d;
            var positions = new float[part.Vertices.Count];
            var quantizedNormals = new float[normals.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                int axis = i % 3;
                positions[i] = (float)((part.Vertices[i] - minimum[axis]) / scale[axis]);
                // The float round trip must reproduce each source value exactly. For example, an x
                // range of 2..6 gives scale 4, vertex 5 maps to 0.75, and 2 + 4·0.75 = 5 passes.
                // Any mismatch rejects the template.
                if ((float)(minimum[axis] + scale[axis] * positions[i]) != part.Vertices[i])
                    return null;
            }
            for (int i = 0; i < normals.Length; i += 3)
            {
                double x = normals[i] * scale[0], y = normals[i + 1] * scale[1],
                    z = normals[i + 2] * scale[2];
                double length = Math.Sqrt(x * x + y * y + z * z);
                if (length < 1e-20) return null;
                quantizedNormals[i] = (float)(x / length);
                quantizedNormals[i + 1] = (float)(y / length);
                quantizedNormals[i + 2] = (float)(z / length);
                x = quantizedNormals[i] / scale[0];
                y = quantizedNormals[i + 1] / scale[1];
                z = quantizedNormals[i + 2] / scale[2];
                length = Math.Sqrt(x * x + y * y + z * z);
                if (Math.Abs(x / length - normals[i]) > 1e-6 || Math.Abs(y / length - normals[i + 1]) > 1e-6
                    || Math.Abs(z / length - normals[i + 2]) > 1e-6)
                    return null;
            }
            var template = new RoundMeshTemplate
            {
                Positions = positions,
                Normals = quantizedNormals,
                Indices = part.Indices,
                Scale = scale,
                Translation = minimum,
            };
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                // The counts are hashed first, so arrays of different lengths whose contents run
                // together cannot produce the same byte stream.
                writer.Write(positions.Length);
                writer.Write(part.Indices.Count);
                foreach (float value in positions) writer.Write(value);
                foreach (float value in quantizedNormals) writer.Write(value);
                foreach (int value in part.Indices) writer.Write(value);
                using (var hash = System.Security.Cryptography.SHA256.Create())
                    template.Key = Convert.ToBase64String(hash.ComputeHash(buffer.ToArray()));
            }
            return template;
        }

        /// <summary>
        /// Only positions, normals and indices are compared. Scale and translation can differ,
        /// because they belong to each node.
        /// </summary>
        public bool SameGeometry(RoundMeshTemplate other) =>
            other != null && Positions.SequenceEqual(other.Positions)
            && Normals.SequenceEqual(other.Normals) && Indices.SequenceEqual(other.Indices);
    }
}
