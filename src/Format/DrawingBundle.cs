/*
 * Appends rendered drawing images, optional previews and a JSON index describing them to the end
 * of a file produced by BimsWriter, then patches its header. Append works on a temporary copy and
 * swaps it in with File.Replace, so the original is only replaced after AppendCore has finished
 * and flushed to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RevitLiteShare.Export;
using RevitLiteShare.Util;

namespace RevitLiteShare.Format
{
    public static class DrawingBundle
    {
        /// <summary>
        /// Returns the new file length; with no drawings the file is left unchanged and its current
        /// length is returned. More than 100 drawings is rejected before any copying. The temporary
        /// copy is deleted in finally whenever it still exists, as after a failure, and errors from
        /// that delete are ignored.
        /// </summary>
        public static long Append(string bimsPath, IList<DrawingExporter.Drawing> drawings)
        {
            if (drawings == null || drawings.Count == 0)
                return new FileInfo(bimsPath).Length;
            if (drawings.Count > 100)
                throw new InvalidOperationException("单次最多导出 100 张图纸／视图。");
            string temp = bimsPath + ".drawings-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(bimsPath, temp);
                long end = AppendCore(temp, drawings);
                File.Replace(temp, bimsPath, null);
                return end;
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        private static long AppendCore(string bimsPath, IList<DrawingExporter.Drawing> drawings)
        {
            using (var fs = new FileStream(bimsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var bw = new BinaryWriter(fs))
            {
                // size is the end of the file before appending; it is later written into the
                // header so the previous end stays recorded.
                long size = fs.Length;
                fs.Position = size;
                var json = new JsonWriter().BeginObject()
                    .Prop("version", 1).Prop("coordinates", "revit-internal-feet");
                json.Name("drawings").BeginArray();
                foreach (var d in drawings)
                {
                    // Each drawing is checked before its bytes are copied: width and height must
                    // be 1..4096 and the image at most 32 MiB. Throwing here leaves only the
                    // temporary copy partly written.
                    if (d.Width < 1 || d.Height < 1 || d.Width > 4096 || d.Height > 4096)
                        throw new InvalidOperationException("图纸尺寸无效：" + d.Name);
                    // offset and size point at the image bytes copied verbatim; a preview, when
                    // present, follows directly after them.
                    long offset = fs.Position;
                    long length = new FileInfo(d.Path).Length;
                    if (length > 32 * 1024 * 1024L)
                        throw new InvalidOperationException("图纸图像超过 32 MB：" + d.Name);
                    using (var input = File.OpenRead(d.Path)) input.CopyTo(fs);
                    json.BeginObject()
                        .Prop("id", d.Id).Prop("name", d.Name).Prop("kind", d.Kind)
                        .Prop("width", d.Width).Prop("height", d.Height)
                        .Prop("offset", offset).Prop("size", length)
                        .Prop("notice", d.Notice);
                    if (d.PreviewPath != null)
                    {
                        long previewOffset = fs.Position;
                        long previewLength = new FileInfo(d.PreviewPath).Length;
                        if (d.PreviewWidth < 1 || d.PreviewHeight < 1
                            || d.PreviewWidth > 1536 || d.PreviewHeight > 1536
                            || previewLength > 32 * 1024 * 1024L)
                            throw new InvalidOperationException("图纸预览无效：" + d.Name);
                        using (var input = File.OpenRead(d.PreviewPath)) input.CopyTo(fs);
                        json.Name("preview").BeginObject()
                            .Prop("offset", previewOffset).Prop("size", previewLength)
                            .Prop("width", d.PreviewWidth).Prop("height", d.PreviewHeight)
                            .EndObject();
                    }
                    json.Name("regions").BeginArray();
                    // Regions are inserted as JSON text produced by DrawingExporter.RegionJson.
                    foreach (var region in d.Regions) json.Raw(DrawingExporter.RegionJson(region));
                    json.EndArray().EndObject();
                }
                byte[] utf8 = Encoding.UTF8.GetBytes(json.EndArray().EndObject().ToString());
                // The index, capped at 2 MiB, is written after all images.
                if (utf8.Length > 2 * 1024 * 1024)
                    throw new InvalidOperationException("图纸索引过大。");
                long indexOffset = fs.Position;
                bw.Write(utf8);
                long end = fs.Position;
                // Byte 160 lies in the zero padding of the 256-byte header; here go the ASCII
                // marker DRW1, the index offset, the index length and the pre-append size, 28
                // bytes ending at 188.
                fs.Position = 160;
                bw.Write(Encoding.ASCII.GetBytes("DRW1"));
                bw.Write((ulong)indexOffset);
                bw.Write((ulong)utf8.Length);
                bw.Write((ulong)size);
                // Byte 85 holds the header's end field, which is updated to the new file length.
                fs.Position = 85;
                bw.Write((ulong)end);
                // Both flushes, the second one to disk, complete before Append replaces the
                // original file.
                bw.Flush();
                fs.Flush(true);
                return end;
            }
        }
    }
}
