/*
 * Parses a .bims package byte by byte, asserting its layout as it goes, and returns the decoded
 * index, each block's GLB JSON and the properties for tests to inspect. Read takes the section
 * offsets from the fixed header and inflates the zlib index. It then visits each 85-byte
 * block-table row to slice its data, inflating it if compressed, and finally reads the properties
 * section. Glb can also be called on its own to open GLB bytes from GlbWriter. Any layout mismatch
 * fails the calling test through xUnit assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>Reads back a .bims package as BimsWriter's header comments lay it out: header, zlib index, block table, GLB blocks, properties.</summary>
    public sealed class BimsFile
    {
        public sealed class Block { public string Storey; public uint Verts, Faces; public JsonElement Glb; }

        public JsonElement Index;
        public readonly List<Block> Blocks = new List<Block>();
        public JsonElement Properties;
        public byte[] Bytes;

        public static BimsFile Read(string path)
        {
            var f = new BimsFile { Bytes = File.ReadAllBytes(path) };
            byte[] b = f.Bytes;
            // Reads the 8-byte field at an absolute offset as a long.
            long U(long at) => (long)BitConverter.ToUInt64(b, (int)at);
            Assert.Equal("bims\0", Encoding.ASCII.GetString(b, 0, 5));
            Assert.Equal(1u, BitConverter.ToUInt32(b, 5));
            int count = (int)BitConverter.ToUInt32(b, 9);
            // After the 5-byte magic, the 4-byte version and the 4-byte count, six 8-byte fields
            // start at byte 13.
            long nodeOff = U(13), nodeLen = U(21), tableOff = U(29), tableLen = U(37), dataOff = U(45), propertyOff = U(53);
            // The sections must be contiguous: the index starts at 256, the block table follows it
            // at 85 bytes per block, and block data follows the table.
            Assert.Equal((256L, nodeOff + nodeLen, count * 85L, dataOff), (nodeOff, tableOff, tableLen, tableOff + tableLen));
            f.Index = JsonDocument.Parse(Inflate(b[(int)nodeOff..(int)(nodeOff + nodeLen)])).RootElement;
            for (int i = 0; i < count; i++)
            {
                int at = (int)(tableOff + i * 85L);
                // Row layout: 36-byte storey id, data offset at +36, length at +44, compression
                // kind at +52, vertex count at +53, face count at +57.
                long off = U(at + 36), len = U(at + 44);
                // Only kind 3 is inflated as zlib; any other kind is read as raw GLB.
                byte comp = b[at + 52];
                // The 8 bytes before each block's data repeat its compression kind and length, and
                // both must agree with the table row.
                Assert.Equal((uint)comp, BitConverter.ToUInt32(b, (int)off - 8));
                Assert.Equal((uint)len, BitConverter.ToUInt32(b, (int)off - 4));
                byte[] data = b[(int)off..(int)(off + len)];
                f.Blocks.Add(new Block
                {
                    Storey = Encoding.UTF8.GetString(b, at, 36).TrimEnd('\0'),
                    Verts = BitConverter.ToUInt32(b, at + 53), Faces = BitConverter.ToUInt32(b, at + 57),
                    Glb = Glb(comp == 3 ? Inflate(data) : data, out _)
                });
            }
            // The properties section holds the raw length, then the stored length. Equal lengths
            // mean the JSON is stored uncompressed; otherwise the stored bytes are inflated.
            int raw = BitConverter.ToInt32(b, (int)propertyOff), stored = BitConverter.ToInt32(b, (int)propertyOff + 4);
            byte[] props = b[(int)(propertyOff + 8)..(int)(propertyOff + 8 + stored)];
            f.Properties = JsonDocument.Parse(raw == stored ? props : Inflate(props)).RootElement;
            return f;
        }

        /// <summary>A GLB's JSON chunk, after checking its 12-byte header and chunk types; bin is the BIN chunk.</summary>
        public static JsonElement Glb(byte[] g, out byte[] bin)
        {
            // The 12-byte header must hold the GLB magic, version 2, and a total length equal to
            // the array's length.
            Assert.Equal((0x46546C67u, 2u, (uint)g.Length), (BitConverter.ToUInt32(g, 0), BitConverter.ToUInt32(g, 4), BitConverter.ToUInt32(g, 8)));
            int jsonLen = (int)BitConverter.ToUInt32(g, 12);
            Assert.Equal(0x4E4F534Au, BitConverter.ToUInt32(g, 16));
            // The BIN chunk follows the JSON chunk at 12 header bytes, plus the 8-byte JSON chunk
            // header, plus the JSON length.
            int binAt = 20 + jsonLen;
            Assert.Equal(0x004E4942u, BitConverter.ToUInt32(g, binAt + 4));
            bin = g[(binAt + 8)..(binAt + 8 + (int)BitConverter.ToUInt32(g, binAt))];
            return JsonDocument.Parse(g[20..binAt]).RootElement;
        }

        private static byte[] Inflate(byte[] data)
        {
            // ZLibStream expects the zlib wrapper with its header and checksum, not raw deflate.
            using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            var ms = new MemoryStream();
            z.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
