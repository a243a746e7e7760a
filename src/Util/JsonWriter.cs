using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitLiteShare.Util
{
    /// <summary>
    /// Forward-only JSON writer: commas are placed between members and elements, strings are
    /// escaped, numbers use the invariant culture, and NaN or infinity are written as null.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        // One entry per open object or array: whether it already holds an item.
        private readonly Stack<bool> _hasItems = new Stack<bool>();
        private bool _afterName;

        public JsonWriter BeginObject() { Open(); _sb.Append('{'); _hasItems.Push(false); return this; }
        public JsonWriter EndObject() { _hasItems.Pop(); _sb.Append('}'); return this; }
        public JsonWriter BeginArray() { Open(); _sb.Append('['); _hasItems.Push(false); return this; }
        public JsonWriter EndArray() { _hasItems.Pop(); _sb.Append(']'); return this; }

        public JsonWriter Name(string key)
        {
            Open();
            WriteString(key ?? "");
            _sb.Append(':');
            _afterName = true;
            return this;
        }

        public JsonWriter Prop(string key, string value) => Name(key).Value(value);
        public JsonWriter Prop(string key, int value) => Name(key).Value(value);
        public JsonWriter Prop(string key, long value) => Name(key).Value(value);
        public JsonWriter Prop(string key, double value) => Name(key).Value(value);
        public JsonWriter Prop(string key, bool value) { Name(key).Open(); _sb.Append(value ? "true" : "false"); return this; }

        public JsonWriter Array(string key, double[] values)
        {
            Name(key);
            if (values == null) return Value((string)null);
            BeginArray();
            foreach (double v in values) Value(v);
            return EndArray();
        }

        public JsonWriter Array(string key, IEnumerable<string> values)
        {
            Name(key);
            if (values == null) return Value((string)null);
            BeginArray();
            foreach (string v in values) Value(v);
            return EndArray();
        }

        public JsonWriter Value(string value)
        {
            Open();
            if (value == null) _sb.Append("null");
            else WriteString(value);
            return this;
        }

        public JsonWriter Value(int value) { Open(); _sb.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonWriter Value(long value) { Open(); _sb.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

        public JsonWriter Value(double value)
        {
            Open();
            _sb.Append(double.IsFinite(value) ? value.ToString("R", CultureInfo.InvariantCulture) : "null");
            return this;
        }

        public JsonWriter Value(float value)
        {
            Open();
            _sb.Append(float.IsFinite(value) ? value.ToString("R", CultureInfo.InvariantCulture) : "null");
            return this;
        }

        /// <summary>Appends an already serialised JSON value.</summary>
        public JsonWriter Raw(string json)
        {
            Open();
            _sb.Append(string.IsNullOrEmpty(json) ? "null" : json);
            return this;
        }

        /// <summary>Writes "key":[item,item,…] from already serialised items.</summary>
        public JsonWriter RawArray(string key, IEnumerable<string> rawItems)
        {
            Name(key).BeginArray();
            if (rawItems != null)
                foreach (string item in rawItems) Raw(item);
            return EndArray();
        }

        public override string ToString() => _sb.ToString();

        public byte[] ToUtf8() => Encoding.UTF8.GetBytes(_sb.ToString());

        private void Open()
        {
            // A value right after its key takes no comma.
            if (_afterName) { _afterName = false; return; }
            if (_hasItems.Count == 0) return;
            if (_hasItems.Peek()) _sb.Append(',');
            else { _hasItems.Pop(); _hasItems.Push(true); }
        }

        private void WriteString(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                            _sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
