/*
 * Turns a Revit material's appearance asset into a color, opacity and optional texture for glb
 * export. Read scans a fixed list of color property names and keeps the first readable color,
 * converted to linear. The texture comes from the bitmap asset connected to that same property;
 * its path is resolved against the model folder and the shared Autodesk material library, and its
 * bytes are loaded through a process-wide cache keyed by path and mapping values. Property values
 * are read by reflection, so a property of an unexpected shape gives null instead of an error, and
 * any failure in Read gives null overall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace RevitLiteShare.Export
{
    /// <summary>要写入 glb 的材质贴图。</summary>
    public sealed class MaterialTexture
    {
        /// <summary>
        /// Key holds the resolved texture file path; Data holds PNG or JPEG bytes matching
        /// MimeType.
        /// </summary>
        public string Key;
        public byte[] Data;
        public string MimeType;
        /// <summary>贴图在 U/V 空间中的归一化偏移。</summary>
        public double OffsetX, OffsetY;
        /// <summary>Revit 贴图旋转角。</summary>
        public double AngleRadians;
        /// <summary>贴图重复一次在模型中覆盖的尺寸，米。</summary>
        public double ScaleXM = 1.0;
        public double ScaleYM = 1.0;
    }

    /// <summary>
    /// R, G and B are linear values in 0..1 and are meaningful only when HasColor is true; a null
    /// Opacity means no transparency was found.
    /// </summary>
    internal sealed class MaterialAppearanceInfo
    {
        public float R, G, B;
        public bool HasColor;
        public float? Opacity;
        public MaterialTexture Texture;
    }

    /// <summary>读取 Revit 外观资源。参数名称随素材类型不同，因此直接使用底层 Asset API。</summary>
    internal static class MaterialAppearanceReader
    {
        /// <summary>
        /// The cache is shared by all calls and locked on every access; keys compare
        /// case-insensitively, so paths differing only in case share an entry. Entries are only
        /// ever added.
        /// </summary>
        private static readonly Dictionary<string, MaterialTexture> TextureCache =
            new Dictionary<string, MaterialTexture>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters: the first property yielding a color wins, so the generic diffuse color
        /// takes precedence over the material-specific ones.
        /// </summary>
        private static readonly string[] ColorProperties =
        {
            Generic.GenericDiffuse,
            "opaque_albedo",
            "transparent_color",
            Concrete.ConcreteColor,
            Stone.StoneColor,
            Hardwood.HardwoodColor,
            MasonryCMU.MasonryCMUColor,
            Ceramic.CeramicColor,
            Metal.MetalColor,
            MetallicPaint.MetallicpaintBaseColor,
            PlasticVinyl.PlasticvinylColor,
            WallPaint.WallpaintColor,
            Glazing.GlazingTransmittanceColor,
            SolidGlass.SolidglassTransmittanceCustomColor,
            "common_Tint_color"
        };

        public static MaterialAppearanceInfo Read(Document doc, Material material)
        {
            // A material without an appearance asset produces no info at all.
            if (doc is null || material is null || material.AppearanceAssetId == ElementId.InvalidElementId)
                return null;
            try
            {
                if (doc.GetElement(material.AppearanceAssetId) is not AppearanceAssetElement assetElement)
                    return null;
                var asset = assetElement.GetRenderingAsset();
                if (asset is null) return null;

                var info = new MaterialAppearanceInfo();
                AssetProperty colorProperty = null;
                foreach (var name in ColorProperties)
                {
                    var property = asset.FindByName(name);
                    var color = ReadColor(property);
                    if (color is null) continue;
                    // Channel bytes are scaled to 0..1 before conversion to linear space, e.g. 255
                    // becomes 1.0.
                    info.R = ColorResolver.SrgbToLinear(color.Red / 255f);
                    info.G = ColorResolver.SrgbToLinear(color.Green / 255f);
                    info.B = ColorResolver.SrgbToLinear(color.Blue / 255f);
                    info.HasColor = true;
                    colorProperty = property;
                    break;
                }

                // The texture is looked up only on the property that supplied the color, so an
                // asset with no readable color also gets no texture.
                var bitmap = colorProperty?.GetSingleConnectedAsset();
                if (bitmap is not null)
                {
                    var raw = ReadString(bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap));
                    var path = ResolveTexturePath(raw, doc.PathName);
                    if (path is not null)
                    {
                        var scaleX = ReadDouble(bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX));
                        var scaleY = ReadDouble(bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY));
                        var offsetX = ReadDouble(bitmap.FindByName(UnifiedBitmap.TextureRealWorldOffsetX));
                        var offsetY = ReadDouble(bitmap.FindByName(UnifiedBitmap.TextureRealWorldOffsetY));
                        var angle = ReadDouble(bitmap.FindByName(UnifiedBitmap.TextureWAngle));
                        info.Texture = LoadTexture(path, scaleX, scaleY, offsetX, offsetY, angle);
                    }
                }

                // Opacity is 1 − transparency clamped to [0.08, 1]: 0.7 gives 0.3, while 0.95
                // gives 0.05, raised to 0.08. Without positive transparency, glass-like assets get
                // a fixed 0.32.
                var transparency = ReadDouble(asset.FindByName(Generic.GenericTransparency));
                if (transparency.HasValue && transparency.Value > 0)
                    info.Opacity = (float)Math.Max(0.08, Math.Min(1.0, 1.0 - transparency.Value));
                else if (asset.FindByName(Glazing.GlazingTransmittanceColor) is not null
                    || asset.FindByName(SolidGlass.SolidglassTransmittance) is not null
                    || asset.FindByName("transparent_color") is not null)
                    info.Opacity = 0.32f;

                // Returns null unless at least one of color, texture or opacity was found.
                return info.HasColor || info.Texture is not null || info.Opacity.HasValue ? info : null;
            }
            catch
            {
                return null;
            }
        }

        private static Color ReadColor(AssetProperty property)
        {
            if (property is null) return null;
            try
            {
                // Calling GetValueAsColor by reflection lets any property type that exposes it
                // work; a type without it yields null.
                var method = property.GetType().GetMethod("GetValueAsColor", BindingFlags.Instance | BindingFlags.Public);
                return method?.Invoke(property, null) as Color;
            }
            catch { return null; }
        }

        private static string ReadString(AssetProperty property)
        {
            if (property is null) return null;
            try
            {
                // The Value property is read by reflection; a non-string value yields null.
                var value = property.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public)?.GetValue(property);
                return value as string;
            }
            catch { return null; }
        }

        private static double? ReadDouble(AssetProperty property)
        {
            if (property is null) return null;
            try
            {
                var value = property.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public)?.GetValue(property);
                if (value is null) return null;
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        private static string ResolveTexturePath(string raw, string documentPath)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Surrounding quotes are removed and environment variables expanded; an existing path
            // is returned in full form at once.
            raw = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
            if (File.Exists(raw)) return Path.GetFullPath(raw);

            // 相对路径依次在模型所在目录和 Autodesk 共享材质库中查找。
            var relative = raw.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            // Candidates are tried in order: the model's folder (skipped for unsaved models), the
            // shared textures root with the relative path, then its numbered Mats folders by file
            // name only.
            var candidates = new List<string>();
            var dir = string.IsNullOrWhiteSpace(documentPath) ? null : Path.GetDirectoryName(documentPath);
            if (!string.IsNullOrWhiteSpace(dir)) candidates.Add(Path.Combine(dir, relative));

            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            if (!string.IsNullOrWhiteSpace(programFilesX86))
            {
                var texturesRoot = Path.Combine(programFilesX86, "Autodesk Shared", "Materials", "Textures");
                candidates.Add(Path.Combine(texturesRoot, relative));
                candidates.Add(Path.Combine(texturesRoot, "1", "Mats", Path.GetFileName(relative)));
                candidates.Add(Path.Combine(texturesRoot, "2", "Mats", Path.GetFileName(relative)));
                candidates.Add(Path.Combine(texturesRoot, "3", "Mats", Path.GetFileName(relative)));
            }

            foreach (var candidate in candidates)
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            return null;
        }

        /// <summary>
        /// Repeat sizes are converted to meters and floored at 0.001 so the offset division below
        /// never divides by zero.
        /// </summary>
        private static MaterialTexture LoadTexture(
            string path,
            double? scaleX,
            double? scaleY,
            double? offsetX,
            double? offsetY,
            double? angle)
        {
            // 这里只缓存解码和编码后的字节，不缓存任何 WPF/WIC 对象；静态缓存不引用 COM 资源。
            var repeatWidthM = Math.Max(0.001, Math.Abs((scaleX ?? 1.0) * ExportOptions.FeetToMeters));
            // A missing Y scale falls back to the X scale, then to 1 ft; e.g. scaleX = 4 and
            // scaleY null gives the same repeat in both directions.
            var repeatHeightM = Math.Max(0.001, Math.Abs((scaleY ?? (scaleX ?? 1.0)) * ExportOptions.FeetToMeters));
            // Every mapping value is part of the key with round-trip formatting, so the same file
            // mapped differently gets a separate entry holding its own offsets and angle.
            var cacheKey = path + "|" + repeatWidthM.ToString("R") + "|" + repeatHeightM.ToString("R") + "|"
                + (offsetX ?? 0).ToString("R") + "|" + (offsetY ?? 0).ToString("R")
                + "|" + (angle ?? 0).ToString("R");
            // The lock is not held while loading, so concurrent callers for the same key may both
            // load, and the later store replaces the earlier one.
            lock (TextureCache)
            {
                if (TextureCache.TryGetValue(cacheKey, out var cached)) return cached;
            }
            try
            {
                var ext = Path.GetExtension(path);
                var passthroughPng = string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase);
                var passthroughJpeg = string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase);
                byte[] data;
                string mime;
                // PNG and JPEG files are passed through byte for byte; every other format is
                // re-encoded as PNG.
                if (passthroughPng || passthroughJpeg)
                {
                    data = File.ReadAllBytes(path);
                    mime = passthroughPng ? "image/png" : "image/jpeg";
                }
                else
                {
                    // 其它格式用 WIC 解码后固定编码为 PNG；OnLoad 让帧在文件流关闭后仍可用。
                    System.Windows.Media.Imaging.BitmapFrame frame;
                    using (var fs = File.OpenRead(path))
                    {
                        // Only the first frame of a multi-frame image is used.
                        frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                            fs,
                            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                    }
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
                    using (var ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        data = ms.ToArray();
                    }
                    mime = "image/png";
                }

                // An offset equal to one repeat width becomes 1.0; the angle is converted from
                // degrees to radians, e.g. 90 becomes π/2.
                var texture = new MaterialTexture
                {
                    Key = path,
                    Data = data,
                    MimeType = mime,
                    ScaleXM = repeatWidthM,
                    ScaleYM = repeatHeightM,
                    // 偏移从英尺换算成米，再按贴图重复一次的尺寸归一化。
                    OffsetX = (offsetX ?? 0) * ExportOptions.FeetToMeters / repeatWidthM,
                    OffsetY = (offsetY ?? 0) * ExportOptions.FeetToMeters / repeatHeightM,
                    AngleRadians = (angle ?? 0) * Math.PI / 180
                };
                lock (TextureCache)
                {
                    TextureCache[cacheKey] = texture;
                }
                // A failed load returns null without caching, so the same file is tried again on
                // the next call.
                return texture;
            }
            catch { return null; }
        }
    }
}
