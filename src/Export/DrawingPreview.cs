/*
 * Validates a rendered drawing image on disk, converts a BMP into a PNG beside it, enforces a 32
 * MB size limit and writes a downscaled preview.png into the same directory. Create decodes the
 * first frame and checks its pixel size against the expected width and height. One stopwatch times
 * the encode step and the preview step separately. Any failure before the preview step throws. A
 * failure while building the preview is only recorded in PreviewError, and the result is still
 * returned.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitLiteShare.Export
{
    internal static class DrawingPreview
    {
        /// <summary>
        /// ImagePath is the full-size image: the input path, or drawing.png after BMP conversion.
        /// Path, Width and Height describe the preview and stay unset if the preview fails.
        /// </summary>
        internal sealed class Result
        {
            internal string Path;
            internal string ImagePath;
            internal string PreviewError;
            internal int Width;
            internal int Height;
            internal double Milliseconds;
            internal double EncodeMilliseconds;
        }

        internal static Result Create(string path, int width, int height)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string preview = Path.Combine(Path.GetDirectoryName(path), "preview.png");
            using (var stream = File.OpenRead(path))
            {
                // OnLoad reads all pixels while the stream is open, so the frame can be re-encoded
                // and scaled later in this method.
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                if (frame.PixelWidth != width || frame.PixelHeight != height) throw new InvalidDataException("图像尺寸在编码前发生变化。");
                var result = new Result { ImagePath = path };
                if (string.Equals(Path.GetExtension(path), ".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    result.ImagePath = Path.Combine(Path.GetDirectoryName(path), "drawing.png");
                    var pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(frame));
                    using (var target = File.Create(result.ImagePath)) pngEncoder.Save(target);
                }
                // The limit is checked on the file that will actually be used, so a BMP is judged
                // by its PNG size; 32 MB here is 33,554,432 bytes.
                if (new FileInfo(result.ImagePath).Length > 32L * 1024 * 1024) throw new InvalidDataException("图像体积超过 32 MB 限制。");
                result.EncodeMilliseconds = sw.Elapsed.TotalMilliseconds;
                // Restarting here makes Milliseconds cover only the preview step.
                sw.Restart();
                try
                {
                    // Caps the longer side at 1536 px and never upscales: 4000x3000 gives scale
                    // 0.384 and a preview of about 1536x1152, while 1000x800 keeps 1.0.
                    double scale = Math.Min(1.0, 1536.0 / Math.Max(width, height));
                    var image = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                    var pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(image));
                    using (var target = File.Create(preview)) pngEncoder.Save(target);
                    result.Path = preview;
                    result.Width = image.PixelWidth;
                    result.Height = image.PixelHeight;
                }
                catch (Exception ex)
                {
                    result.PreviewError = ex.Message;
                }
                result.Milliseconds = sw.Elapsed.TotalMilliseconds;
                return result;
            }
        }
    }
}
