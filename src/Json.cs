/*
 * Builds one JSON object by appending to a StringBuilder. The constructor writes '{', each member
 * call writes a comma when needed, then the quoted key and the value, and ToString adds the
 * closing '}'. Member calls return this, so they chain. ToString leaves the builder unchanged, so
 * it can be called more than once. Array joins strings that were already serialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace KerbalAutoPilot
{
    /// <summary>Tiny JSON writer for the phone link. Deliberately small and dependency-free.</summary>
    public class Json
    {
        private readonly StringBuilder sb = new StringBuilder(2048);
        /// <summary>
        /// True until the first key, so commas go only between members.
        /// </summary>
        private bool first = true;

        public Json() { sb.Append('{'); }

        private void Key(string k)
        {
            if (!first)
                sb.Append(',');
            first = false;
            Str(k);
            sb.Append(':');
        }

        private void Str(string s)
        {
            sb.Append('"');
            if (s != null)
                foreach (char ch in s)
                {
                    switch (ch)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        // Carriage returns are dropped rather than escaped.
                        case '\r': break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (ch < 32)
                                sb.Append("\\u").Append(((int)ch).ToString("x4"));
                            else
                                sb.Append(ch);
                            break;
                    }
                }
            sb.Append('"');
        }

        public Json S(string k, string v) { Key(k); Str(v); return this; }

        public Json B(string k, bool v) { Key(k); sb.Append(v ? "true" : "false"); return this; }

        public Json I(string k, long v) { Key(k); sb.Append(v.ToString(CultureInfo.InvariantCulture)); return this; }

        public Json D(string k, double v)
        {
            Key(k);
            // NaN and infinities are not valid JSON numbers, so they are written as null.
            if (double.IsNaN(v) || double.IsInfinity(v))
                sb.Append("null");
            else
                sb.Append(v.ToString("R", CultureInfo.InvariantCulture));
            return this;
        }

        /// <summary>
        /// The value is inserted unchanged, so the caller must pass valid JSON.
        /// </summary>
        public Json Raw(string k, string json) { Key(k); sb.Append(json); return this; }

        public static string Array(List<string> items)
        {
            return "[" + string.Join(",", items.ToArray()) + "]";
        }

        /// <summary>
        /// Appends the closing brace to a copy, so members can still be added afterwards.
        /// </summary>
        public override string ToString() { return sb.ToString() + "}"; }

        public static string Quote(string s)
        {
            Json j = new Json();
            j.S("x", s);
            string t = j.ToString();
            // The built text is {"x":"..."}: skipping the 5 characters {"x": and the final }
            // leaves the escaped string with its quotes, for example a"b gives "a\"b".
            return t.Substring(5, t.Length - 6);
        }
    }
}
