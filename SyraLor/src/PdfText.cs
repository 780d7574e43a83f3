/*
 * Pulls readable text out of a PDF byte array by looking for text-showing operators. It first
 * scans the whole file, viewed one character per byte, then finds Flate-compressed streams whose
 * dictionaries name no image filter, inflates up to 48 of them and scans each result the same way.
 * A literal string, hex string or bracketed array counts as text only when a Tj or TJ operator
 * follows it (arrays need TJ), and each hit becomes one line in a shared builder. Glue then
 * rejoins fragments and breaks lines before long digit runs. Nothing is kept between calls; each
 * helper works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SyraLor
{
    public static class PdfText
    {
        // Extract printable text from a PDF without any external PDF library.
        public static string FromBytes(byte[] pdf)
        {
            // Null input and anything under 8 bytes give an empty string rather than an exception.
            if (pdf == null || pdf.Length < 8) return "";
            string latin = Latin1(pdf);
            var outText = new StringBuilder();
            // The raw file is scanned first, so text from uncompressed content appears before text
            // from inflated streams.
            AppendStrings(outText, latin);
            var streams = FindFlateStreams(pdf, latin);
            // Only the first 48 Flate streams found are inflated; the rest are ignored.
            int inflateCount = streams.Count > 48 ? 48 : streams.Count;
            for (int si = 0; si < inflateCount; si++)
            {
                byte[] body = Inflate(streams[si]);
                // InflateFrom stops only after passing 4,000,000 bytes, so a cut-off result is
                // somewhat larger than that and is dropped here rather than scanned.
                if (body == null || body.Length < 8 || body.Length > 4000000) continue;
                AppendStrings(outText, Latin1(body));
            }
            return Glue(outText.ToString());
        }

        /// <summary>
        /// Each byte becomes the char with the same code, so string index i is byte offset i;
        /// FindFlateStreams depends on this when it copies from pdf using positions found in the
        /// string.
        /// </summary>
        static string Latin1(byte[] u8)
        {
            if (u8 == null || u8.Length == 0) return "";
            var c = new char[u8.Length];
            for (int i = 0; i < u8.Length; i++) c[i] = (char)u8[i];
            return new string(c);
        }

        /// <summary>
        /// For each "/FlateDecode", takes the next "stream" keyword within 800 chars and the last
        /// "&lt;&lt;" before it (within 2000) as the dictionary. It then sets the body bounds from
        /// /Length, or else from "endstream", and copies the body bytes.
        /// </summary>
        static List<byte[]> FindFlateStreams(byte[] pdf, string latin)
        {
            var result = new List<byte[]>();
            int search = 0;
            while (search < latin.Length)
            {
                int nameAt = latin.IndexOf("/FlateDecode", search);
                if (nameAt < 0) break;
                int streamKw = latin.IndexOf("stream", nameAt);
                if (streamKw < 0 || streamKw - nameAt > 800)
                {
                    // 12 is the length of "/FlateDecode", so the search resumes just past this
                    // name.
                    search = nameAt + 12;
                    continue;
                }
                int dictStart = latin.LastIndexOf("<<", streamKw);
                string dict = dictStart >= 0 && streamKw - dictStart < 2000
                    ? latin.Substring(dictStart, streamKw - dictStart) : "";
                // Streams whose dictionary mentions an image filter or /Image are skipped, since
                // their bytes are not scanned for text.
                if (dict.IndexOf("/DCTDecode") >= 0
                    || dict.IndexOf("/JPXDecode") >= 0
                    || dict.IndexOf("/Image") >= 0)
                {
                    search = streamKw + 6;
                    continue;
                }

                // 6 is the length of "stream"; an optional CR and then an optional LF after the
                // keyword are stepped over.
                int bodyStart = streamKw + 6;
                if (bodyStart < latin.Length && latin[bodyStart] == '\r') bodyStart++;
                if (bodyStart < latin.Length && latin[bodyStart] == '\n') bodyStart++;

                int bodyEnd = -1;
                // A direct /Length is used only when it is positive and the body would still fit
                // inside the file.
                int declared = ReadDictLength(dict);
                if (declared > 0 && bodyStart + declared <= pdf.Length) bodyEnd = bodyStart + declared;
                if (bodyEnd < 0)
                {
                    // Fallback: trim one LF and then one CR before "endstream", so
                    // "data\r\nendstream" ends right after "data".
                    int end = latin.IndexOf("endstream", bodyStart);
                    // With no "endstream" left, scanning stops completely; streams already
                    // collected are still returned.
                    if (end < 0) break;
                    bodyEnd = end;
                    if (bodyEnd > bodyStart && latin[bodyEnd - 1] == '\n') bodyEnd--;
                    if (bodyEnd > bodyStart && latin[bodyEnd - 1] == '\r') bodyEnd--;
                }
                // Bodies of 1,500,000 bytes or more, and empty ones, are not collected.
                if (bodyEnd > bodyStart && bodyEnd - bodyStart < 1500000)
                {
                    int len = bodyEnd - bodyStart;
                    var raw = new byte[len];
                    Buffer.BlockCopy(pdf, bodyStart, raw, 0, len);
                    result.Add(raw);
                }
                search = streamKw + 6;
            }
            return result;
        }

        /// <summary>
        /// Returns the integer after the first "/Length", or -1 when the key is missing, has no
        /// digits, has more than 9 digits, or looks like an indirect reference such as "/Length 12
        /// 0 R".
        /// </summary>
        static int ReadDictLength(string dict)
        {
            if (string.IsNullOrEmpty(dict)) return -1;
            int at = dict.IndexOf("/Length");
            if (at < 0) return -1;
            at += 7;
            while (at < dict.Length && (dict[at] == ' ' || dict[at] == '\r' || dict[at] == '\n' || dict[at] == '\t')) at++;
            int v = 0, digits = 0;
            // At most 9 digits (up to 999,999,999) are allowed, so v cannot overflow int.
            while (at < dict.Length && dict[at] >= '0' && dict[at] <= '9') { v = v * 10 + (dict[at] - '0'); at++; digits++; if (digits > 9) return -1; }
            while (at < dict.Length && (dict[at] == ' ' || dict[at] == '\r' || dict[at] == '\n' || dict[at] == '\t')) at++;
            // A digit followed by a space after the number means a reference like "12 0 R", not a
            // length.
            if (at + 1 < dict.Length && dict[at] >= '0' && dict[at] <= '9' && dict[at + 1] == ' ') return -1;
            // Also catches references written with no space before R, such as "12 0R".
            if (at < dict.Length && dict[at] == '0')
            {
                int peek = at + 1;
                while (peek < dict.Length && (dict[peek] == ' ' || dict[peek] == '\r' || dict[peek] == '\n')) peek++;
                if (peek < dict.Length && (dict[peek] == 'R' || dict[peek] == 'r')) return -1;
            }
            return digits > 0 ? v : -1;
        }

        /// <summary>
        /// PDF Flate data normally starts with a 2-byte zlib header that DeflateStream does not
        /// accept, so skipping 2 bytes is tried first. The whole buffer is tried only if that gives
        /// null or nothing.
        /// </summary>
        static byte[] Inflate(byte[] src)
        {
            if (src == null || src.Length < 4) return null;
            byte[] attempt = InflateFrom(src, 2);
            if (attempt != null && attempt.Length > 0) return attempt;
            attempt = InflateFrom(src, 0);
            return attempt;
        }

        static byte[] InflateFrom(byte[] src, int skip)
        {
            if (skip >= src.Length) return null;
            try
            {
                using (var input = new MemoryStream(src, skip, src.Length - skip, writable: false))
                using (var df = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buf = new byte[8192];
                    int n;
                    int total = 0;
                    while ((n = df.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                        total += n;
                        // The cap is checked after writing, so the result can run up to one buffer
                        // (8192 bytes) past 4,000,000.
                        if (total > 4000000) break;
                    }
                    return output.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks the text one character at a time. It collects literal strings, hex strings and TJ
        /// arrays that a show operator follows, and appends each as its own line.
        /// </summary>
        static void AppendStrings(StringBuilder acc, string raw)
        {
            if (string.IsNullOrEmpty(raw)) return;
            int i = 0;
            while (i < raw.Length)
            {
                char c = raw[i];
                if (c == '(')
                {
                    string s;
                    int next = ReadLiteral(raw, i, out s);
                    // An unclosed '(' is treated as an ordinary character.
                    if (next < 0) { i++; continue; }
                    int after = next;
                    while (after < raw.Length && (raw[after] == ' ' || raw[after] == '\r' || raw[after] == '\n' || raw[after] == '\t')) after++;
                    if (after + 1 < raw.Length && raw[after] == 'T' && (raw[after + 1] == 'j' || raw[after + 1] == 'J'))
                    {
                        if (s.Length > 0) acc.Append(s).Append('\n');
                        i = after + 2;
                    }
                    else
                    {
                        // A literal not followed by Tj/TJ is skipped whole, so brackets or '<'
                        // inside it are not read as new tokens.
                        i = next;
                    }
                    continue;
                }
                // Requiring a hex digit after '<' tells hex strings apart from "<<" dictionary
                // openers.
                if (c == '<' && i + 1 < raw.Length && IsHex(raw[i + 1]))
                {
                    int hexEnd = raw.IndexOf('>', i + 1);
                    // Hex strings spanning 4000 chars or more are ignored.
                    if (hexEnd > i && hexEnd - i < 4000)
                    {
                        int after = hexEnd + 1;
                        while (after < raw.Length && (raw[after] == ' ' || raw[after] == '\r' || raw[after] == '\n' || raw[after] == '\t')) after++;
                        if (after + 1 < raw.Length && raw[after] == 'T' && (raw[after + 1] == 'j' || raw[after + 1] == 'J'))
                        {
                            var txt = DecodeHex(raw.Substring(i + 1, hexEnd - i - 1));
                            if (txt.Length > 0) acc.Append(txt).Append('\n');
                            i = after + 2;
                            continue;
                        }
                    }
                }
                if (c == '[')
                {
                    int arrayEnd = IndexOfTjArrayEnd(raw, i);
                    if (arrayEnd > i && arrayEnd - i < 8000)
                    {
                        var txt = ReadTjArray(raw, i + 1, arrayEnd);
                        if (txt.Length > 0) acc.Append(txt).Append('\n');
                        // arrayEnd already points past "TJ", so scanning resumes after the
                        // operator.
                        i = arrayEnd;
                        continue;
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Returns the index just after the "TJ" that closes the array starting at open, or -1.
        /// Literal strings are skipped whole, so brackets inside them don't change depth. Nested
        /// brackets are counted, and the outermost ']' must be followed by TJ within 8000 chars.
        /// </summary>
        static int IndexOfTjArrayEnd(string raw, int open)
        {
            int depth = 0;
            for (int i = open; i < raw.Length && i - open < 8000; i++)
            {
                if (raw[i] == '(')
                {
                    string ignored;
                    int after = ReadLiteral(raw, i, out ignored);
                    if (after < 0) return -1;
                    // Set to after - 1 because the loop's i++ then lands exactly after the
                    // literal.
                    i = after - 1;
                    continue;
                }
                if (raw[i] == '[') { depth++; continue; }
                if (raw[i] == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        int j = i + 1;
                        while (j < raw.Length && (raw[j] == ' ' || raw[j] == '\r' || raw[j] == '\n' || raw[j] == '\t')) j++;
                        if (j + 1 < raw.Length && raw[j] == 'T' && raw[j + 1] == 'J') return j + 2;
                        return -1;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Joins every string in the array and ignores the kerning numbers between them, so "(He)
        /// -20 (llo)" gives "Hello".
        /// </summary>
        static string ReadTjArray(string raw, int from, int until)
        {
            var sb = new StringBuilder();
            int i = from;
            while (i < until && i < raw.Length)
            {
                if (raw[i] == '(')
                {
                    string s;
                    int after = ReadLiteral(raw, i, out s);
                    if (after < 0) break;
                    sb.Append(s);
                    i = after;
                    continue;
                }
                if (raw[i] == '<' && i + 1 < raw.Length && IsHex(raw[i + 1]))
                {
                    int hexEnd = raw.IndexOf('>', i + 1);
                    if (hexEnd < 0 || hexEnd >= until) break;
                    sb.Append(DecodeHex(raw.Substring(i + 1, hexEnd - i - 1)));
                    i = hexEnd + 1;
                    continue;
                }
                i++;
            }
            return sb.ToString();
        }

        // Reads one (...) literal string starting at open; returns index after ')' or -1.
        static int ReadLiteral(string raw, int open, out string text)
        {
            // Depth starts at 0 and the opening '(' raises it to 1 without being copied. Balanced
            // inner parentheses stay in the text, and the ')' that brings depth back to 0 ends the
            // string.
            text = "";
            if (open >= raw.Length || raw[open] != '(') return -1;
            var sb = new StringBuilder();
            int depth = 0;
            for (int i = open; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char n = raw[++i];
                    if (n == 'n') sb.Append('\n');
                    else if (n == 'r') sb.Append('\r');
                    else if (n == 't') sb.Append('\t');
                    else if (n == '(' || n == ')' || n == '\\') sb.Append(n);
                    else if (n >= '0' && n <= '7')
                    {
                        int code = n - '0';
                        for (int extra = 0; extra < 2 && i + 1 < raw.Length && raw[i + 1] >= '0' && raw[i + 1] <= '7'; extra++)
                            code = code * 8 + (raw[++i] - '0');
                        sb.Append((char)(code & 0xFF));
                    }
                    else sb.Append(n);
                    continue;
                }
                if (c == '(')
                {
                    if (i != open) sb.Append(c);
                    depth++;
                    continue;
                }
                if (c == ')')
                {
                    depth--;
                    if (depth == 0) { text = sb.ToString(); return i + 1; }
                    sb.Append(c);
                    continue;
                }
                if (i == open) continue;
                sb.Append(c);
            }
            return -1;
        }

        static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        /// <summary>
        /// Characters that are not hex digits, such as whitespace, are dropped. An odd digit count
        /// gets a trailing 0, so "41 4" becomes "4140", giving "A@".
        /// </summary>
        static string DecodeHex(string hex)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < hex.Length; i++)
                if (IsHex(hex[i])) sb.Append(hex[i]);
            string s = sb.ToString();
            if ((s.Length & 1) == 1) s += "0";
            if (s.Length < 2) return "";
            var bytes = new byte[s.Length / 2];
            int b;
            for (b = 0; b < bytes.Length; b++)
                bytes[b] = Convert.ToByte(s.Substring(b * 2, 2), 16);
            // A leading FE FF marks UTF-16 big-endian: "FEFF0041" decodes to "A", and a leftover
            // odd byte is dropped.
            if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                var chars = new char[(bytes.Length - 2) / 2];
                for (b = 0; b < chars.Length; b++)
                    chars[b] = (char)((bytes[2 + b * 2] << 8) | bytes[3 + b * 2]);
                return new string(chars);
            }
            // Without that mark, each byte maps to the char with the same code.
            var ch = new char[bytes.Length];
            for (b = 0; b < bytes.Length; b++) ch[b] = (char)bytes[b];
            return new string(ch);
        }

        /// <summary>
        /// CRs become line breaks and empty lines are dropped. A piece is then glued on with no
        /// break when it is at most 2 chars, when digits meet on both sides of the join, or when
        /// either side of the join is a space. So "12" then "345" gives "12345", while "Hello" then
        /// "World" stays on two lines.
        /// </summary>
        static string Glue(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var lines = raw.Replace("\r", "\n").Split('\n');
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                var piece = lines[i];
                if (piece.Length == 0) continue;
                if (sb.Length == 0) { sb.Append(piece); continue; }
                char prev = sb[sb.Length - 1];
                char next = piece[0];
                bool mergeDigits = piece.Length <= 2 || (prev >= '0' && prev <= '9' && next >= '0' && next <= '9') || prev == ' ' || next == ' ';
                if (mergeDigits) sb.Append(piece);
                else sb.Append('\n').Append(piece);
            }
            var merged = sb.ToString();
            var punctG = new StringBuilder(merged.Length + 32);
            // Puts a line break before any run of 12 to 14 digits that follows a non-digit:
            // "Ref123456789012" becomes "Ref" and "123456789012" on separate lines.
            for (int i = 0; i < merged.Length; i++)
            {
                if (i > 0 && char.IsDigit(merged[i]) && !char.IsDigit(merged[i - 1]))
                {
                    int runEnd = i;
                    while (runEnd < merged.Length && char.IsDigit(merged[runEnd])) runEnd++;
                    int runLen = runEnd - i;
                    if (runLen >= 12 && runLen <= 14) punctG.Append('\n');
                }
                punctG.Append(merged[i]);
            }
            return punctG.ToString();
        }
    }
}
