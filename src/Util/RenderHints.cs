using System.Globalization;
using System.Text.RegularExpressions;

namespace RevitLiteShare.Util
{
    /// <summary>
    /// Keyword rules for the render model: a surface kind ("glass", "water", "metal", "matte"), a
    /// lamp shape ("linear", "panel", "spot", "round") and a colour temperature written in a name.
    /// </summary>
    public static class RenderHints
    {
        private static readonly Regex _kelvin = new Regex(@"(?<![\d.])(\d{4})\s*[kK](?![a-zA-Z])", RegexOptions.CultureInvariant);

        /// <summary>The material name decides first; pipes then read as metal, insulation as matte.</summary>
        public static string Surface(string renderCategory, string materialName)
        {
            string m = (materialName ?? "").ToLowerInvariant();
            if (Has(m, "glass", "glazing", "玻璃")) return "glass";
            if (Has(m, "water", "水体", "水面") && !Has(m, "waterproof")) return "water";
            // "钢筋混凝土" (reinforced concrete) names steel but is not metal.
            if (!Has(m, "concrete", "混凝土")
                && Has(m, "metal", "steel", "alumin", "copper", "brass", "chrome", "金属", "钢", "铝", "铜", "铁")) return "metal";
            switch (renderCategory)
            {
                case "pipe": return "metal";
                case "insulation": return "matte";
                default: return null;
            }
        }

        /// <summary>From the family, type and instance names of a lighting fixture.</summary>
        public static string LampShape(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            if (Has(t, "linear", "strip", "tube", "batten", "灯带", "灯管", "线形", "线性", "条形")) return "linear";
            if (Has(t, "panel", "troffer", "平板", "面板", "格栅")) return "panel";
            if (Has(t, "spot", "track", "射灯", "轨道")) return "spot";
            if (Has(t, "downlight", "pendant", "circular", "筒灯", "吸顶", "圆形", "吊灯")) return "round";
            return null;
        }

        /// <summary>A temperature written like "3000K" or "4000 k", only within 2200–7500 K.</summary>
        public static int? KelvinFromName(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (Match match in _kelvin.Matches(text))
            {
                int k = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (k >= 2200 && k <= 7500) return k;
            }
            return null;
        }

        private static bool Has(string text, params string[] words)
        {
            foreach (string w in words)
                if (text.Contains(w)) return true;
            return false;
        }
    }
}
