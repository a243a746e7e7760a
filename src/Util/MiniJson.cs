using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace RevitLiteShare.Util
{
    /// <summary>
    /// Reads single values from a JSON text by a key path, e.g. ("user", "username"). A missing
    /// key, a value of another kind or a body that is not JSON (an HTML error page) gives null.
    /// </summary>
    public static class MiniJson
    {
        public static string GetString(string json, params string[] path) => Read(json, path, AsString);

        public static bool? GetBool(string json, params string[] path) =>
            Read(json, path, e => e.ValueKind == JsonValueKind.True ? true : e.ValueKind == JsonValueKind.False ? false : (bool?)null);

        public static int? GetInt(string json, params string[] path) => Read(json, path, AsInt);

        public static long? GetLong(string json, params string[] path) => Read(json, path, AsLong);

        public static double? GetDouble(string json, params string[] path) => Read(json, path, AsDouble);

        /// <summary>An ISO 8601 string; the result is UTC, and a time without offset counts as UTC.</summary>
        public static DateTime? GetDate(string json, params string[] path) =>
            Read(json, path, e => e.ValueKind == JsonValueKind.String
                && DateTime.TryParse(e.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d : (DateTime?)null);

        /// <summary>The integer items of an array; null when the value is not an array.</summary>
        public static List<int> GetIntArray(string json, params string[] path) =>
            Read(json, path, e =>
            {
                if (e.ValueKind != JsonValueKind.Array) return null;
                var list = new List<int>();
                foreach (var item in e.EnumerateArray())
                {
                    int? v = AsInt(item);
                    if (v.HasValue) list.Add(v.Value);
                }
                return list;
            });

        /// <summary>The items of an array, each readable with GetStringFrom and GetIntFrom.</summary>
        public static List<object> GetArray(string json, params string[] path) =>
            Read(json, path, e =>
            {
                if (e.ValueKind != JsonValueKind.Array) return null;
                var list = new List<object>();
                foreach (var item in e.EnumerateArray()) list.Add(item.Clone());
                return list;
            });

        public static string GetStringFrom(object item, string key) =>
            Member(item, key, out var e) ? AsString(e) : null;

        public static int GetIntFrom(object item, string key, int fallback) =>
            Member(item, key, out var e) ? AsInt(e) ?? fallback : fallback;

        private static T Read<T>(string json, string[] path, Func<JsonElement, T> read)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    var e = doc.RootElement;
                    foreach (string key in path ?? System.Array.Empty<string>())
                    {
                        if (e.ValueKind != JsonValueKind.Object || key == null || !e.TryGetProperty(key, out e))
                            return default;
                    }
                    return read(e);
                }
            }
            catch (JsonException) { return default; }
        }

        private static bool Member(object item, string key, out JsonElement value)
        {
            value = default;
            return item is JsonElement e && e.ValueKind == JsonValueKind.Object && key != null
                && e.TryGetProperty(key, out value);
        }

        private static string AsString(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False: return e.GetRawText();
                default: return null;
            }
        }

        private static double? AsDouble(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out double d)) return d;
            if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out d) && double.IsFinite(d)) return d;
            return null;
        }

        private static long? AsLong(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long l)) return l;
            double? d = AsDouble(e);
            if (d.HasValue && Math.Abs(d.Value) < 9e18) return (long)Math.Round(d.Value);
            return null;
        }

        private static int? AsInt(JsonElement e)
        {
            long? l = AsLong(e);
            return l.HasValue && l.Value >= int.MinValue && l.Value <= int.MaxValue ? (int)l.Value : (int?)null;
        }
    }
}
