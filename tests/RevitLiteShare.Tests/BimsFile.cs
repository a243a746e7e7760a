using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RevitLiteShare.Tests
{
    /// <summary>Reads back a .bims package as BimsWriter lays it out: header, zlib index, block table, GLB blocks, properties.</summary>
    public sealed class BimsFile
    {
        public JsonElement Index;
        public readonly List<JsonElement> Glbs = new List<JsonElement>();
        public readonly List<string> StoreyIds = new List<string>();
        public JsonElement Properties;
        public byte[] Bytes;

        public static BimsFile Read(string path)
        {
            var f = new BimsFile { Bytes = File.ReadAllBytes(path) };
            byte[] b = f.Bytes;
            Check(Encoding.ASCII.GetString(b, 0, 4) == "bims", "magic");
            uint blocks = BitConverter.ToUInt32(b, 9);
            long indexOffset = (long)BitConverter.ToUInt64(b, 13), indexLength = (long)BitConverter.ToUInt64(b, 21);
            long tableOffset = (long)BitConverter.ToUInt64(b, 29);
            long propertyOffset = (long)BitConverter.ToUInt64(b, 53);
            f.Index = Json(Inflate(b, indexOffset, indexLength));
            for (int i = 0; i < blocks; i++)
            {
                long entry = tableOffset + i * 85L;
                f.StoreyIds.Add(Encoding.UTF8.GetString(b, (int)entry, 36).TrimEnd('\0'));
                long offset = (long)BitConverter.ToUInt64(b, (int)entry + 36), length = (long)BitConverter.ToUInt64(b, (int)entry + 44);
                byte[] glb = b[(int)entry + 52] == 3 ? Inflate(b, offset, length) : b[(int)offset..(int)(offset + length)];
                Check(BitConverter.ToUInt32(glb, 0) == 0x46546C67 && BitConverter.ToUInt32(glb, 8) == glb.Length, "glb header");
                f.Glbs.Add(Json(glb[20..(20 + BitConverter.ToInt32(glb, 12))]));
            }
            int raw = BitConverter.ToInt32(b, (int)propertyOffset), stored = BitConverter.ToInt32(b, (int)propertyOffset + 4);
            byte[] props = b[(int)(propertyOffset + 8)..(int)(propertyOffset + 8 + stored)];
            f.Properties = Json(raw == stored ? props : Inflate(props, 0, props.Length));
            return f;
        }

        private static byte[] Inflate(byte[] b, long offset, long length)
        {
            using var z = new ZLibStream(new MemoryStream(b, (int)offset, (int)length), CompressionMode.Decompress);
            var ms = new MemoryStream();
            z.CopyTo(ms);
            return ms.ToArray();
        }

        private static JsonElement Json(byte[] utf8) => JsonDocument.Parse(utf8).RootElement;

        private static void Check(bool ok, string what)
        {
            if (!ok) throw new InvalidDataException("bad .bims: " + what);
        }
    }
}
