/*
 * Parses JSON text into plain .NET objects: objects become Dictionary<string, object>, arrays
 * List<object>, numbers double, strings string, true/false bool and null null. Val and Str move
 * one shared cursor, passed by ref, forward through the text. Each call starts at the current
 * position and leaves the cursor just past what it consumed. Parse runs Val once and then requires
 * that only whitespace remains. The public Get/Str/Long helpers then read fields out of a parsed
 * object and fall back to null, "" or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace SyraLor
{
    /// <summary>最小 JSON 解析器：对象 → Dictionary，数组 → List，数字 → double；格式错误抛 FormatException。</summary>
    internal static class MiniJson
    {
        /// <summary>解析一份完整 JSON 文本；不完整或格式错误抛 FormatException。</summary>
        public static object Parse(string s)
        {
            int i = 0;
            object v = Val(s, ref i);
            Ws(s, ref i);
            // Trailing whitespace is allowed, but any other leftover text is rejected. For
            // example, "{} x" fails here rather than returning the empty object.
            if (i != s.Length) throw new FormatException("trailing");
            return v;
        }

        /// <summary>
        /// Gives null both for a missing key and for a key whose JSON value is null, and also when
        /// the dictionary itself is null.
        /// </summary>
        public static object Get(Dictionary<string, object> o, string k)
        {
            object v;
            return o != null && o.TryGetValue(k, out v) ? v : null;
        }

        /// <summary>
        /// Any non-string value, such as the number 5 or true, reads as "", the same as a missing
        /// key.
        /// </summary>
        public static string Str(Dictionary<string, object> o, string k)
        {
            object v = Get(o, k);
            return v is string ? (string)v : "";
        }

        /// <summary>
        /// Parsed numbers arrive as double and are truncated toward zero, so 3.9 becomes 3. A
        /// numeric string such as "12" is also accepted, and anything else gives 0.
        /// </summary>
        public static long Long(Dictionary<string, object> o, string k)
        {
            object v = Get(o, k);
            if (v is double) return (long)(double)v;
            if (v is long) return (long)v;
            long x;
            if (v is string && long.TryParse((string)v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
                return x;
            return 0;
        }

        /// <summary>
        /// The byte order mark U+FEFF counts as whitespace, so a BOM at the start of the text, or
        /// anywhere between tokens, is skipped.
        /// </summary>
        private static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF'))
                i++;
        }

        /// <summary>
        /// Chooses the value kind from its first non-whitespace character. Objects and arrays
        /// recurse through Val, so nesting depth is limited only by the call stack.
        /// </summary>
        private static object Val(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("eof");
            char c = s[i];
            if (c == '{')
            {
                i++;
                Dictionary<string, object> o = new Dictionary<string, object>();
                Ws(s, ref i);
                // Handles {} up front, because the loop below requires at least one key.
                if (i < s.Length && s[i] == '}') { i++; return o; }
                for (; ; )
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException(":");
                    i++;
                    // A repeated key overwrites the earlier value, so in {"a":1,"a":2} the key a
                    // maps to 2.0.
                    o[k] = Val(s, ref i);
                    Ws(s, ref i);
                    // A comma always demands another member. With {"a":1,} the next Str call finds
                    // '}' where it needs '"' and throws.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i >= s.Length || s[i] != '}') throw new FormatException("}");
                i++;
                return o;
            }
            if (c == '[')
            {
                i++;
                List<object> a = new List<object>();
                Ws(s, ref i);
                // Handles [] up front. A trailing comma as in [1,] makes Val see ']' and fail in
                // the number scan with "value".
                if (i < s.Length && s[i] == ']') { i++; return a; }
                for (; ; )
                {
                    a.Add(Val(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i >= s.Length || s[i] != ']') throw new FormatException("]");
                i++;
                return a;
            }
            if (c == '"') return Str(s, ref i);
            // Literals are matched only by prefix, so "truex" yields true and leaves "x" for the
            // caller's next check to reject.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == st) throw new FormatException("value");
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Expects the cursor on the opening quote and returns with the cursor just past the
        /// closing quote.
        /// </summary>
        private static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("\"");
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
            // Raw control characters inside the string are copied as they are and are not
            // rejected.
            if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and ends in the "unterminated"
                // error.
                if (i >= s.Length) break;
                char e = s[i++];
                if (e == 'n') sb.Append('\n');
            else if (e == 'r') sb.Append('\r');
                else if (e == 't') sb.Append('\t');
                else if (e == 'b') sb.Append('\x08');
                else if (e == 'f') sb.Append('\f');
                else if (e == 'u')
                {
                    // Exactly four characters are taken as hex. A non-hex one makes int.Parse
                    // throw FormatException.
                    if (i + 4 > s.Length) throw new FormatException("\\u");
                    sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                }
                else sb.Append(e);
            }
            throw new FormatException("unterminated");
        }
    }
}
