/*
 * Writes a model export into one binary file. Elements are grouped by level, each level is cut
 * into spatially compact slices, and each slice becomes one GLB block, zlib-compressed when that
 * makes it smaller. Write drives the pipeline: GroupByStorey and BuildSpatialSlices decide the
 * blocks, BuildBlock encodes them two at a time, and BuildSpatialIndex and BuildProperties produce
 * the JSON sections. Every section offset is computed up front from known byte lengths. The
 * header, node index, block table, block data, properties and annotations are then written in a
 * single forward pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using RevitLiteShare.Util;
using RevitLiteShare.Export;

namespace RevitLiteShare.Format
{
    public static class BimsWriter
    {
        /// <summary>
        /// Five-byte signature, the four letters followed by a zero byte, occupying header bytes
        /// 0..4.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'b', (byte)'i', (byte)'m', (byte)'s', 0 };
        private const uint Version = 1;
        /// <summary>
        /// Fixed header length; the fields Write fills use only 93 bytes, and the rest is zero
        /// padding, part of which DrawingBundle later writes at byte 160.
        /// </summary>
        private const int HeaderSize = 256;
        /// <summary>
        /// One block table entry is a 36-byte storey id, 8-byte data offset, 8-byte length, 1
        /// compression byte, 4-byte vertex count, 4-byte face count and six 4-byte floats for the
        /// bounds, totalling 85.
        /// </summary>
        private const int BlockEntrySize = 85;
        /// <summary>
        /// Per-block compression codes: 2 means the GLB bytes are stored as they are, 3 means they
        /// are zlib-compressed.
        /// </summary>
        private const byte CompressionGlb = 2;
        private const byte CompressionZlibGlb = 3;
        /// <summary>
        /// Slice limits used by BuildSpatialSlices; a slice is closed before either would be
        /// exceeded, except that one element over the vertex limit still gets a slice of its own.
        /// </summary>
        private const int MaxElementsPerBlock = 480;
        private const int MaxVerticesPerBlock = 60_000;
        /// <summary>
        /// Property JSON over 100 KiB is stored zlib-compressed and smaller JSON raw; the section
        /// prefix records both the raw and the stored length.
        /// </summary>
        private const int PropertyCompressThreshold = 100 * 1024;

        /// <summary>
        /// Summary returned by Write; FileSize is the computed end offset, not a length read back
        /// from disk.
        /// </summary>
        public sealed class Result
        {
            public int BlockCount;
            public int ElementCount;
            public long TotalVerts;
            public long TotalFaces;
            public long FileSize;
        }

        /// <summary>
        /// Builds every section in memory before opening the output, so a failure in grouping,
        /// block building or JSON generation does not touch outputPath. Throws
        /// InvalidOperationException when the list is empty or when no element yields any geometry.
        /// onProgress receives (elements processed, total elements).
        /// </summary>
        public static Result Write(
            string outputPath,
            string modelName,
            IList<ElementGeometry> elements,
            Action<int, int> onProgress = null,
            double[] originOffsetM = null,
            string exportLevel = null,
            bool renderByDefault = false)
        {
            if (elements == null || elements.Count == 0)
                throw new InvalidOperationException("没有可导出的构件");

            // Storeys come back sorted by elevation, so blocks are emitted level by level from the
            // lowest, and within a level in Morton order.
            var storeys = GroupByStorey(elements);
            var work = new List<BlockWork>();
            foreach (var storey in storeys)
            foreach (var slice in BuildSpatialSlices(storey.Elements))
                work.Add(new BlockWork { StoreyId = storey.Id, Elements = slice });
            // Results are stored by work index, so block order in the file matches slice order
            // whichever thread finishes first.
            var built = new BlockData[work.Count];
            int done = 0;
            // Blocks are built in batches of two on at most two threads, with progress reported
            // after each batch; slices whose block turns out null still count, so the last report
            // equals elements.Count.
            for (int start = 0; start < work.Count; start += 2)
            {
                int stop = Math.Min(start + 2, work.Count);
                Parallel.For(start, stop, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Min(2, Environment.ProcessorCount)
                }, i => { built[i] = BuildBlock(work[i].StoreyId, work[i].Elements); });
                for (int i = start; i < stop; i++)
                {
                    done += work[i].Elements.Count;
                    onProgress?.Invoke(done, elements.Count);
                }
            }
            // BuildBlock returns null for slices with nothing drawable; dropping them here means
            // the block count can be smaller than the slice count.
            var blocks = new List<BlockData>();
            foreach (var block in built)
                if (block != null) blocks.Add(block);
            if (blocks.Count == 0)
                throw new InvalidOperationException("所有构件都没有可用几何");

            byte[] nodeZlib = ZLibUtil.Compress(BuildSpatialIndex(modelName, storeys, originOffsetM,
                exportLevel, renderByDefault));
            byte[] propsRaw = BuildProperties(elements);
            byte[] propsStored = propsRaw.Length > PropertyCompressThreshold
                ? ZLibUtil.Compress(propsRaw) : propsRaw;
            // The annotation section is always an empty JSON array.
            byte[] annosRaw = Encoding.UTF8.GetBytes("[]");

            // Worked layout: with a 1000-byte node index and blocks of 500 and 300 bytes, the
            // table starts at 1256 and is 170 bytes long, data starts at 1426, the DataOffset
            // values are 1434 and 1942, and properties start at 1426 + 816 = 2242.
            long nodeOffset = HeaderSize;
            long nodeLength = nodeZlib.Length;
            long blockTableOffset = nodeOffset + nodeLength;
            long blockTableLength = blocks.Count * (long)BlockEntrySize;
            long dataOffset = blockTableOffset + blockTableLength;

            long cursor = 0;
            foreach (var b in blocks)
            {
                b.DataOffset = dataOffset + cursor + 8; // 每块 8 字节前缀(压缩方式+长度)
                cursor += 8 + b.Data.Length;
            }
            long dataLength = cursor;
            long propertyOffset = dataOffset + dataLength;
            // The property section also begins with an 8-byte prefix: raw length, then stored
            // length, each a uint.
            long propertyLength = 8 + propsStored.Length;
            long annotationOffset = propertyOffset + propertyLength;
            long annotationLength = annosRaw.Length;
            // end is the total file size; the header stores it, and DrawingBundle later rewrites
            // that field at byte 85 when it appends drawings.
            long end = annotationOffset + annotationLength;

            using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            using (var bw = new BinaryWriter(fs))
            {
                // Field order fixes byte positions: magic 0..4, version 5..8, block count 9..12,
                // then ten ulongs from byte 13, the last of them (end) at byte 85.
                bw.Write(Magic);
                bw.Write(Version);
                bw.Write((uint)blocks.Count);
                bw.Write((ulong)nodeOffset);
                bw.Write((ulong)nodeLength);
                bw.Write((ulong)blockTableOffset);
                bw.Write((ulong)blockTableLength);
                bw.Write((ulong)dataOffset);
                bw.Write((ulong)propertyOffset);
                bw.Write((ulong)propertyLength);
                bw.Write((ulong)annotationOffset);
                bw.Write((ulong)annotationLength);
                bw.Write((ulong)end);
                // 93 bytes of header fields; the remaining 163 are zero-filled to reach
                // HeaderSize.
                int used = 5 + 4 + 4 + 8 * 10;
                bw.Write(new byte[HeaderSize - used]);

                bw.Write(nodeZlib);

                foreach (var b in blocks)
                {
                    // The storey id is stored as UTF-8 in a fixed 36-byte field, zero-padded when
                    // shorter and cut off when longer.
                    var stId = new byte[36];
                    var bytes = Encoding.UTF8.GetBytes(b.StoreyId ?? string.Empty);
                    Array.Copy(bytes, stId, Math.Min(bytes.Length, 36));
                    bw.Write(stId);
                    bw.Write((ulong)b.DataOffset);
                    bw.Write((ulong)b.Data.Length);
                    // The compression code is one byte in the table but a four-byte uint in the
                    // block's data prefix below.
                    bw.Write(b.Compression);
                    bw.Write((uint)b.NumVerts);
                    bw.Write((uint)b.NumFaces);
                    bw.Write(b.MinX); bw.Write(b.MinY); bw.Write(b.MinZ);
                    bw.Write(b.MaxX); bw.Write(b.MaxY); bw.Write(b.MaxZ);
                }

                foreach (var b in blocks)
                {
                    // Data is written in table order, which is what makes the precomputed
                    // DataOffset values correct.
                    bw.Write((uint)b.Compression);
                    bw.Write((uint)b.Data.Length);
                    bw.Write(b.Data);
                }

                bw.Write((uint)propsRaw.Length);
                bw.Write((uint)propsStored.Length);
                bw.Write(propsStored);

                bw.Write(annosRaw);
            }

            // Vertex and face totals cover only the blocks that were written.
            return new Result
            {
                BlockCount = blocks.Count,
                ElementCount = elements.Count,
                TotalVerts = blocks.Sum(b => (long)b.NumVerts),
                TotalFaces = blocks.Sum(b => (long)b.NumFaces),
                FileSize = end
            };
        }

        /// <summary>
        /// One encoded slice holds its GLB or zlib bytes, compression code, geometry counts and
        /// bounding box; Write fills in DataOffset once all block sizes are known.
        /// </summary>
        private sealed class BlockData
        {
            public string StoreyId;
            public byte[] Data;
            public byte Compression;
            public long DataOffset;
            public int NumVerts, NumFaces;
            public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        }

        private sealed class BlockWork
        {
            public string StoreyId;
            public List<ElementGeometry> Elements;
        }

        /// <summary>
        /// Elements sharing one level name; Elevation is taken from the first element seen for that
        /// level.
        /// </summary>
        private sealed class Storey
        {
            public string Id;
            public string Name;
            public double Elevation;
            public List<ElementGeometry> Elements = new List<ElementGeometry>();
        }

        /// <summary>
        /// Sort record for BuildSpatialSlices holding an element's bounding-box centre, vertex
        /// count and Morton key.
        /// </summary>
        private sealed class LocatedElement
        {
            public ElementGeometry Element;
            public double X, Y, Z;
            public int VertexCount;
            public ulong Morton;
        }

        /// <summary>
        /// Groups by exact ordinal level name and puts blank names under one fallback level. Ids
        /// S0, S1 and so on follow first appearance in the input, but the returned list is ordered
        /// by elevation, so ids need not ascend. OrderBy is stable, so equal elevations keep
        /// first-seen order.
        /// </summary>
        private static List<Storey> GroupByStorey(IList<ElementGeometry> elements)
        {
            var storeysByName = new Dictionary<string, Storey>(StringComparer.Ordinal);
            var storeys = new List<Storey>();
            foreach (var e in elements)
            {
                string name = string.IsNullOrWhiteSpace(e.LevelName) ? "未分类" : e.LevelName;
                if (!storeysByName.TryGetValue(name, out var st))
                {
                    st = new Storey { Id = "S" + storeys.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = name, Elevation = e.LevelElevationM };
                    storeysByName[name] = st;
                    storeys.Add(st);
                }
                st.Elements.Add(e);
            }
            return storeys.OrderBy(s => s.Elevation).ToList();
        }

        /// <summary>
        /// Orders a level's elements along a Z-order curve over their centres, so neighbouring
        /// elements tend to share a slice, then cuts that order greedily into slices. The Guid
        /// tiebreak makes the order, and thus the slicing, the same for the same input. Example:
        /// 1000 small elements give slices of 480, 480 and 40.
        /// </summary>
        private static IEnumerable<List<ElementGeometry>> BuildSpatialSlices(IList<ElementGeometry> elements)
        {
            var located = new List<LocatedElement>(elements.Count);
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var element in elements)
            {
                ElementCenter(element, out double x, out double y, out double z);
                var item = new LocatedElement
                {
                    Element = element,
                    X = x,
                    Y = y,
                    Z = z,
                    VertexCount = ElementVertexCount(element)
                };
                located.Add(item);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }
            // Quantization uses the bounds of the centres, not of the geometry, so the 1024 cells
            // per axis span only where centres actually lie.
            foreach (var item in located)
            {
                uint x = Quantize10(item.X, minX, maxX);
                uint y = Quantize10(item.Y, minY, maxY);
                uint z = Quantize10(item.Z, minZ, maxZ);
                item.Morton = Morton3D(x, y, z);
            }
            located.Sort((a, b) =>
            {
                int result = a.Morton.CompareTo(b.Morton);
                return result != 0 ? result : string.Compare(a.Element.Guid, b.Element.Guid, StringComparison.Ordinal);
            });
            var current = new List<ElementGeometry>(MaxElementsPerBlock);
            int vertices = 0;
            foreach (var item in located)
            {
                // The Count > 0 guard places an element whose vertex count alone exceeds the limit
                // in a slice by itself.
                if (current.Count > 0 &&
                    (current.Count >= MaxElementsPerBlock || vertices + item.VertexCount > MaxVerticesPerBlock))
                {
                    yield return current;
                    current = new List<ElementGeometry>(MaxElementsPerBlock);
                    vertices = 0;
                }
                current.Add(item.Element);
                vertices += item.VertexCount;
            }
            if (current.Count > 0) yield return current;
        }

        /// <summary>
        /// Counts float triples over every part, including parts without indices.
        /// </summary>
        private static int ElementVertexCount(ElementGeometry element)
        {
            int total = 0;
            foreach (var part in element.Parts) total += part.Vertices.Count / 3;
            return total;
        }

        /// <summary>
        /// Finds the centre of the axis-aligned box around all vertices of all parts; an element
        /// with no full vertex triple gets centre (0, 0, 0).
        /// </summary>
        private static void ElementCenter(
            ElementGeometry element, out double centerX, out double centerY, out double centerZ)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (var part in element.Parts)
            for (int i = 0; i + 2 < part.Vertices.Count; i += 3)
            {
                float x = part.Vertices[i], y = part.Vertices[i + 1], z = part.Vertices[i + 2];
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
                any = true;
            }
            centerX = any ? (minX + maxX) * .5 : 0;
            centerY = any ? (minY + maxY) * .5 : 0;
            centerZ = any ? (minZ + maxZ) * .5 : 0;
        }

        /// <summary>
        /// Maps value into 0..1023 relative to [min, max], clamping values outside it; a range of
        /// 1e-12 or less maps everything to 0. Example: 5 within [0, 10] gives 0.5 × 1023 = 511.5,
        /// which Math.Round rounds to the even 512.
        /// </summary>
        private static uint Quantize10(double value, double min, double max)
        {
            double span = max - min;
            if (span <= 1e-12) return 0;
            double normalized = Math.Max(0, Math.Min(1, (value - min) / span));
            return (uint)Math.Round(normalized * 1023.0);
        }

        /// <summary>
        /// Interleaves the low 10 bits of each coordinate into a 30-bit key, with x at bit 3b, y at
        /// 3b+1 and z at 3b+2. Example: x=1, y=0, z=1 sets bits 0 and 2, giving key 5; x=2 alone
        /// sets bit 3, giving 8.
        /// </summary>
        private static ulong Morton3D(uint x, uint y, uint z)
        {
            ulong result = 0;
            for (int bit = 0; bit < 10; bit++)
            {
                result |= ((ulong)(x >> bit) & 1UL) << (bit * 3);
                result |= ((ulong)(y >> bit) & 1UL) << (bit * 3 + 1);
                result |= ((ulong)(z >> bit) & 1UL) << (bit * 3 + 2);
            }
            return result;
        }

        /// <summary>
        /// Turns one slice into a GLB, recording vertex and face totals and the float bounds of its
        /// parts' vertices; returns null when no part has indices or GlbWriter returns null.
        /// </summary>
        private static BlockData BuildBlock(string storeyId, IList<ElementGeometry> slice)
        {
            var items = new List<GlbWriter.Item>();
            int verts = 0, faces = 0;
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (var e in slice)
            {
                for (int i = 0; i < e.Parts.Count; i++)
                {
                    var part = e.Parts[i];
                    // Skipped parts still advance i, so node names keep each part's position in
                    // e.Parts.
                    if (part.Indices.Count == 0) continue;
                    // The first part gets the bare Guid and later parts Guid@@index, so the third
                    // part is Guid@@2; if part 0 was skipped, no node carries the bare Guid.
                    string nodeName = i == 0 ? e.Guid : e.Guid + "@@" + i.ToString(CultureInfo.InvariantCulture);
                    items.Add(new GlbWriter.Item
                    {
                        NodeName = nodeName, Part = part,
                        RenderSurface = RenderHints.Surface(e.RenderCategory,
                            part.AppearanceMaterialName ?? part.MaterialName),
                        LightingFixture = e.RenderCategory == "fixture",
                        LampShape = e.RenderLampShape, LampKelvin = e.RenderKelvin,
                        LampLumens = e.RenderLumens
                    });
                    verts += part.Vertices.Count / 3;
                    faces += part.TriangleCount;
                    for (int j = 0; j < part.Vertices.Count; j += 3)
                    {
                        float x = part.Vertices[j], y = part.Vertices[j + 1], z = part.Vertices[j + 2];
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                        if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
                    }
                }
            }
            if (items.Count == 0) return null;
            byte[] raw = GlbWriter.Build(items, "RevitLiteShare", false);
            if (raw == null) return null;
            byte[] zlib = ZLibUtil.Compress(raw);
            // zlib is kept only when strictly smaller than the raw GLB; otherwise the block is
            // stored uncompressed under code 2.
            bool useZlib = zlib.Length < raw.Length;
            byte[] data = useZlib ? zlib : raw;
            return new BlockData
            {
                StoreyId = storeyId,
                Data = data,
                Compression = useZlib ? CompressionZlibGlb : CompressionGlb,
                NumVerts = verts,
                NumFaces = faces,
                MinX = minX, MinY = minY, MinZ = minZ,
                MaxX = maxX, MaxY = maxY, MaxZ = maxZ
            };
        }

        /// <summary>
        /// Builds the node tree JSON: a nodes array holding only the project root with an all-zero
        /// bbox, and an all_nodes map from id to node for project, building and each storey. Storey
        /// nodes list no children. originOffset is written only for exactly three values, and
        /// exportLevel and renderByDefault only when supplied.
        /// </summary>
        private static byte[] BuildSpatialIndex(string modelName, List<Storey> storeys,
            double[] originOffsetM, string exportLevel, bool renderByDefault)
        {
            var w = new JsonWriter();
            w.BeginObject();
            if (originOffsetM != null && originOffsetM.Length == 3)
                w.Array("originOffset", originOffsetM);
            if (!string.IsNullOrWhiteSpace(exportLevel)) w.Prop("exportLevel", exportLevel);
            if (renderByDefault) w.Prop("renderByDefault", true);
            w.Name("nodes").BeginArray();
            w.BeginObject()
                .Prop("id", "project")
                .Prop("name", string.IsNullOrWhiteSpace(modelName) ? "模型" : modelName)
                .Prop("type", "project")
                .Array("children", new[] { "building" })
                .Array("bbox", new[] { 0.0, 0, 0, 0, 0, 0 })
                .Prop("element_count", storeys.Sum(s => s.Elements.Count))
                .EndObject();
            w.EndArray();
            w.Name("all_nodes").BeginObject();
            w.Name("project").BeginObject()
                .Prop("id", "project")
                .Prop("name", string.IsNullOrWhiteSpace(modelName) ? "模型" : modelName)
                .Prop("type", "project")
                .Array("children", new[] { "building" })
                .Prop("element_count", storeys.Sum(s => s.Elements.Count)).EndObject();
            w.Name("building").BeginObject()
                .Prop("id", "building")
                .Prop("name", string.IsNullOrWhiteSpace(modelName) ? "模型" : modelName)
                .Prop("type", "building")
                .Array("children", storeys.Select(s => s.Id))
                .Prop("element_count", storeys.Sum(s => s.Elements.Count)).EndObject();
            foreach (var s in storeys)
            {
                w.Name(s.Id).BeginObject()
                    .Prop("id", s.Id).Prop("name", s.Name).Prop("type", "storey")
                    .Prop("elevation", s.Elevation)
                    .Array("children", new string[0])
                    .Prop("element_count", s.Elements.Count).EndObject();
            }
            w.EndObject();
            w.EndObject();
            return w.ToUtf8();
        }

        /// <summary>
        /// Maps each element Guid to an object of its properties, leaving out elements with no Guid
        /// or no properties.
        /// </summary>
        private static byte[] BuildProperties(IList<ElementGeometry> elements)
        {
            var w = new JsonWriter();
            w.BeginObject();
            foreach (var e in elements)
            {
                if (e.Properties == null || e.Properties.Count == 0 || string.IsNullOrEmpty(e.Guid))
                    continue;
                w.Name(e.Guid).BeginObject();
                foreach (var kv in e.Properties) w.Prop(kv.Key, kv.Value);
                w.EndObject();
            }
            w.EndObject();
            return w.ToUtf8();
        }
    }
}
