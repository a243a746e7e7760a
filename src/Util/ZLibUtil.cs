using System.IO;
using System.IO.Compression;

namespace RevitLiteShare.Util
{
    public static class ZLibUtil
    {
        /// <summary>zlib format (RFC 1950): a 2-byte header, deflate data and an Adler-32 trailer.</summary>
        public static byte[] Compress(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                    z.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }
}
