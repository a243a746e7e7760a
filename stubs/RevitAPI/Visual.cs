// Stand-in for Revit's API (RevitAPI.dll): appearance assets (Autodesk.Revit.DB.Visual) and the
// schema property names the add-in looks up.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        private Asset _connected;
        protected AssetProperty(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Revit's AddConnectedAsset takes a schema id, builds the connected asset itself and works
        /// only inside an edit scope. This version stores the asset it is given and replaces any
        /// earlier one.
        /// </summary>
        public Asset GetSingleConnectedAsset() => _connected;
        /// <summary>Host setter: connects e.g. a UnifiedBitmap asset to a colour property.</summary>
        public void AddConnectedAsset(Asset asset) => _connected = asset;
    }

    public class Asset : AssetProperty
    {
        private readonly List<AssetProperty> _properties;
        /// <summary>
        /// Revit gives Asset no public constructor. This one lets a host build the property tree
        /// that FindByName searches.
        /// </summary>
        public Asset(string name, params AssetProperty[] properties) : base(name) { _properties = properties.ToList(); }
        public AssetProperty FindByName(string name) => _properties.FirstOrDefault(p => p.Name == name);
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private readonly double[] _rgba;
        /// <summary>A colour property; components 0 to 1.</summary>
        public AssetPropertyDoubleArray4d(string name, double red, double green, double blue, double alpha = 1) : base(name)
        {
            _rgba = new[] { red, green, blue, alpha };
        }
        public Color GetValueAsColor() => new Color(ToByte(_rgba[0]), ToByte(_rgba[1]), ToByte(_rgba[2]));
        private static byte ToByte(double v) => (byte)System.Math.Round(System.Math.Clamp(v, 0, 1) * 255);
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value) : base(name) { Value = value; }
        public double Value { get; set; }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name) { Value = value; }
        public string Value { get; set; }
    }

    public static class Generic
    {
        public static string GenericDiffuse => "generic_diffuse";
        public static string GenericTransparency => "generic_transparency";
    }
    public static class Concrete { public static string ConcreteColor => "concrete_color"; }
    public static class Stone { public static string StoneColor => "stone_color"; }
    public static class Hardwood { public static string HardwoodColor => "hardwood_color"; }
    public static class MasonryCMU { public static string MasonryCMUColor => "masonrycmu_color"; }
    public static class Ceramic { public static string CeramicColor => "ceramic_color"; }
    public static class Metal { public static string MetalColor => "metal_color"; }
    public static class MetallicPaint { public static string MetallicpaintBaseColor => "metallicpaint_base_color"; }
    public static class PlasticVinyl { public static string PlasticvinylColor => "plasticvinyl_color"; }
    public static class WallPaint { public static string WallpaintColor => "wallpaint_color"; }
    public static class Glazing { public static string GlazingTransmittanceColor => "glazing_transmittance_color"; }
    public static class SolidGlass
    {
        public static string SolidglassTransmittance => "solidglass_transmittance";
        public static string SolidglassTransmittanceCustomColor => "solidglass_transmittance_custom_color";
    }
    public static class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
        public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
        public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";
        public static string TextureRealWorldOffsetX => "texture_RealWorldOffsetX";
        public static string TextureRealWorldOffsetY => "texture_RealWorldOffsetY";
        public static string TextureWAngle => "texture_WAngle";
    }
}
