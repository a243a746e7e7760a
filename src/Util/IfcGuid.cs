using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace RevitLiteShare.Util
{
    /// <summary>
    /// The 22-character IFC GUID of an element. A Revit UniqueId is the episode GUID (36 chars),
    /// '-' and the element id in 8 hex digits; the GUID's last 8 hex digits XOR the element id
    /// give the element's GUID, written in IFC's base-64 alphabet.
    /// </summary>
    public static class IfcGuid
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static string FromElement(Element e) => e == null ? null : ToIfcStyleGuid(e.UniqueId);

        public static string ToIfcStyleGuid(string uniqueId)
        {
            if (uniqueId == null || uniqueId.Length != 45 || uniqueId[36] != '-') return null;
            if (!Guid.TryParseExact(uniqueId.Substring(0, 36), "D", out _)) return null;
            if (!uint.TryParse(uniqueId.Substring(37), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint elementId))
                return null;

            // The GUID's bytes in the order its text is written.
            byte[] b = Convert.FromHexString(uniqueId.Substring(0, 36).Replace("-", ""));
            for (int i = 0; i < 4; i++) b[12 + i] ^= (byte)(elementId >> (24 - 8 * i));

            // 2 characters for the first byte, then 4 for each following group of 3 bytes.
            var chars = new char[22];
            Encode(b[0], chars, 0, 2);
            for (int g = 0; g < 5; g++)
                Encode((b[1 + 3 * g] << 16) | (b[2 + 3 * g] << 8) | b[3 + 3 * g], chars, 2 + 4 * g, 4);
            return new string(chars);
        }

        private static void Encode(int value, char[] target, int start, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                target[start + i] = Alphabet[value & 63];
                value >>= 6;
            }
        }
    }
}
