/*
 * Defines the serial weighing protocols a scale may speak and turns their raw reply frames into
 * readings in kilograms. Each definition bundles the request bytes to send (or none for a device
 * that streams), serial settings, the frame terminator, a minimum frame length and a parse
 * function. ScaleReader sends the request, cuts a frame at the terminator and hands the bytes and
 * length to that function. The definitions are built once on first use and cached, and a brand
 * table maps each brand key to the ids to try in order, while auto mode tries every definition in
 * build order. Parsers return null for a frame they cannot read, or a reading with Ok set plus an
 * error code for overload, underload or motion, and all of them read numeric text through NumKgX.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace SyraLor
{
    internal static class ScaleProto
    {
        /// <summary>
        /// Guards the one-time build of _all, so concurrent first callers all get the same cached
        /// array.
        /// </summary>
        private static readonly object Gate = new object();
        private static ScaleProtoDef[] _all;

        /// <summary>
        /// Every known definition in build order, which is also the order auto-detection tries
        /// them; the array is built on first access and reused afterwards.
        /// </summary>
        internal static ScaleProtoDef[] All
        {
            get
            {
                lock (Gate) { if (_all == null) { _all = Build().ToArray(); } return _all; }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Id by linear scan; an unknown id gives null, which
        /// ForBrand and ScaleReader.Plan both skip.
        /// </summary>
        internal static ScaleProtoDef ById(string id)
        {
            var all = All;
            for (int i = 0; i < all.Length; i++) { if (all[i].Id == id) { return all[i]; } }
            return null;
        }

        /// <summary>
        /// Brand keys in table order, taken from the first column of BrandMap.
        /// </summary>
        internal static string[] Brands()
        {
            var r = new string[BrandMap.Length];
            for (int i = 0; i < BrandMap.Length; i++) { r[i] = BrandMap[i][0]; }
            return r;
        }

        /// <summary>
        /// The brand is trimmed and lower-cased before matching, so mixed case and padding still
        /// match. Null, empty or auto yields every definition. An unknown brand yields an empty
        /// array, which ScaleReader.Read reports as bad_brand. Ids come back in the row's order,
        /// and ids that resolve to no definition are dropped.
        /// </summary>
        internal static ScaleProtoDef[] ForBrand(string brand)
        {
            brand = (brand ?? "").Trim().ToLowerInvariant();
            if (brand.Length == 0 || brand == "auto") { return All; }
            var L = new List<ScaleProtoDef>();
            for (int r = 0; r < BrandMap.Length; r++)
            {
                if (BrandMap[r][0] != brand) { continue; }
                for (int i = 1; i < BrandMap[r].Length; i++)
                {
                    var p = ById(BrandMap[r][i]);
                    if (p != null) { L.Add(p); }
                }
            }
            return L.ToArray();
        }

        /// <summary>
        /// Order here sets detection order: the five definitions below come first, then those from
        /// AddMore. Fields not assigned keep the defaults of ScaleProtoDef.
        /// </summary>
        private static List<ScaleProtoDef> Build()
        {
            var L = new List<ScaleProtoDef>();

            var toledo = new ScaleProtoDef();
            toledo.Id = "toledo8217"; toledo.Ask = new byte[] { 0x57 };
            toledo.Bauds = new int[] { 9600, 4800, 2400 }; toledo.Par = Parity.Even; toledo.Bits = 7;
            toledo.End = 0x0D; toledo.MinLen = 3; toledo.Parse = ParseToledo;
            L.Add(toledo);

            var toledoAlt = new ScaleProtoDef();
            toledoAlt.Id = "toledo8217_8n1"; toledoAlt.Ask = new byte[] { 0x57 };
            toledoAlt.Bauds = new int[] { 9600 }; toledoAlt.End = 0x0D; toledoAlt.MinLen = 3;
            toledoAlt.Parse = ParseToledo;
            L.Add(toledoAlt);

            var mt = new ScaleProtoDef();
            mt.Id = "mtsics"; mt.Ask = Encoding.ASCII.GetBytes("SI\r\n");
            mt.Bauds = new int[] { 9600, 4800, 2400, 19200 }; mt.End = 0x0A; mt.MinLen = 4;
            mt.Parse = ParseMtSics;
            L.Add(mt);

            var cas = new ScaleProtoDef();
            // Two-step request: ReadAsk sends Ask, waits for any reply byte, then sends Ask2
            // before reading a frame that ends at 0x04.
            cas.Id = "cas_ecr"; cas.Ask = new byte[] { 0x05 }; cas.Ask2 = new byte[] { 0x11 };
            cas.Bauds = new int[] { 9600, 4800, 2400 }; cas.End = 0x04; cas.MinLen = 12;
            cas.Parse = ParseCasEcr;
            L.Add(cas);

            var ascii = new ScaleProtoDef();
            // A null Ask marks a streaming protocol, so Once reads it with ReadCont, listening
            // instead of sending a request.
            ascii.Id = "ascii_cont"; ascii.Ask = null;
            ascii.Bauds = new int[] { 9600, 2400, 4800 }; ascii.End = 0x0A; ascii.MinLen = 8;
            ascii.Parse = ParseAsciiCont;
            L.Add(ascii);

            AddMore(L);
            return L;
        }

        /// <summary>
        /// Handles two reply shapes after an optional leading 0x02: a '?' status reply and a plain
        /// numeric weight.
        /// </summary>
        internal static ScaleReading ParseToledo(byte[] b, int n)
        {
            int o = 0;
            if (n > 0 && b[0] == 0x02) { o = 1; }
            if (o < n && b[o] == (byte)'?')
            {
                var r = new ScaleReading();
                r.Ok = true;
                // The status byte is the one after '?', with the high bit masked off (0 when
                // missing). Bits are checked in the priority overload, under, unstable, so 0x03
                // has bits 0 and 1 set and reports overload. With no bit set the scale is taken to
                // read zero and be stable.
                int st = (o + 1 < n ? b[o + 1] : 0) & 0x7F;
                if ((st & 0x02) != 0) { r.Err = "overload"; }
                else if ((st & 0x04) != 0) { r.Err = "under"; }
                else if ((st & 0x01) != 0) { r.Err = "unstable"; }
                else { r.Kg = 0; r.Stable = true; }
                return r;
            }
            // Framing and whitespace are trimmed, then trailing 'N' characters are removed before
            // the regex check.
            string s = Encoding.ASCII.GetString(b, o, n - o).Trim('\r', '\n', ' ', '\x02', '\x03');
            string t0 = s.TrimEnd('N').Trim();
            if (!ToledoTxt.IsMatch(t0)) { return null; }
            double kg; bool point; string unit;
            if (!NumKgX(t0, out kg, out point, out unit)) { return null; }
            // A value with no decimal separator is read as grams: "01250" gives 1250, stored as
            // 1.25 kg.
            if (!point) { kg = Math.Round(kg / 1000.0, 3); }
            var out2 = new ScaleReading();
            out2.Ok = true; out2.Kg = kg; out2.Stable = true;
            // Negative weights keep their value but are reported as under and not stable.
            if (kg < 0) { out2.Stable = false; out2.Err = "under"; }
            return out2;
        }

        /// <summary>
        /// Expects a reply such as "S S     1.250 kg", where the third character is the status and
        /// the rest is the weight and unit, parsed by NumKgX.
        /// </summary>
        internal static ScaleReading ParseMtSics(byte[] b, int n)
        {
            string s = Encoding.ASCII.GetString(b, 0, n).Trim('\r', '\n', ' ');
            if (!s.StartsWith("S", StringComparison.Ordinal) || s.Length < 3) { return null; }
            char c = s[2];
            var r = new ScaleReading();
            r.Ok = true;
            // Status '+', '-' and 'I' return at once with no weight. Only 'S' (stable) and 'D'
            // (moving) carry a value, and any other status character rejects the frame.
            if (c == '+') { r.Err = "overload"; return r; }
            if (c == '-') { r.Err = "under"; return r; }
            if (c == 'I') { r.Err = "unstable"; return r; }
            if (c != 'S' && c != 'D') { return null; }
            double kg; bool po; string u;
            if (!NumKgX(s.Substring(3), out kg, out po, out u)) { return null; }
            r.Kg = kg; r.Stable = (c == 'S');
            if (kg < 0) { r.Stable = false; r.Err = "under"; }
            return r;
        }

        internal static ScaleReading ParseCasEcr(byte[] b, int n)
        {
            int o = -1;
            // Finds the first 0x01 0x02 pair. The byte after it is the stability flag, and at
            // least nine bytes must follow from there.
            for (int i = 0; i + 1 < n; i++) { if (b[i] == 0x01 && b[i + 1] == 0x02) { o = i + 2; break; } }
            if (o < 0 || o + 9 > n) { return null; }
            char st2 = (char)b[o], uom = (char)b[o + 1];
            // The weight text starts one byte past the flag and is at most nine characters long.
            string s = Encoding.ASCII.GetString(b, o + 1, Math.Min(9, n - o - 1));
            var r = new ScaleReading();
            r.Ok = true;
            // An 'F' in either of the first two positions reports overload without a weight.
            if (uom == 'F' || st2 == 'F') { r.Err = "overload"; return r; }
            double kg; bool po; string u;
            if (!NumKgX(s, out kg, out po, out u)) { return null; }
            // Integers are read as grams and scaled unless the unit was g: "  1250" gives 1.25 kg,
            // while "1250 g" was already converted by NumKgX. A decimal point means the value is
            // already in kilograms.
            if (!po && u != "g") { kg = Math.Round(kg / 1000.0, 3); }
            r.Kg = kg; r.Stable = (st2 == 'S');
            // Only flag 'S' means stable, and a negative weight then replaces the error with
            // under.
            if (!r.Stable) { r.Err = "unstable"; }
            if (kg < 0) { r.Err = "under"; }
            return r;
        }

        /// <summary>
        /// Parses lines from a continuously sending scale. Leading comma-separated tokens are
        /// peeled off to collect the ST (stable), US (unstable) and OL (overload) flags, while
        /// known labels and short all-digit fields are skipped.
        /// </summary>
        internal static ScaleReading ParseAsciiCont(byte[] b, int n)
        {
            string s = Encoding.ASCII.GetString(b, 0, n).Trim('\r', '\n', ' ', '\x02', '\x03');
            if (s.Length == 0) { return null; }
            var r = new ScaleReading();
            r.Ok = true;
            string u = s.ToUpperInvariant();
            bool st = false, us = false, ol = false;
            bool multi = false;
            // Dahua firmware variants: "ST,GS,0.025kg" / "ST,0.025" / "US,GS,0.000".
            for (;;)
            {
                // Each pass removes one leading token: "ST,GS,0.025KG" consumes ST and GS and
                // leaves "0.025KG" with st set.
                int ci = u.IndexOf(',');
                if (ci < 0) { break; }
                string tk = u.Substring(0, ci).Trim();
                if (tk == "ST") { st = true; }
                else if (tk == "US") { us = true; }
                else if (tk == "OL") { ol = true; }
                else if (tk == "GS" || tk == "NT" || tk == "TR" || tk == "N" || tk == "G"
                         || (tk.Length > 0 && tk.Length <= 3 && IsDigits(tk) && !DecTail(u, ci))) { }
                else
                {
                    // "0.250,kg" — kg comma, not a token
                    int lc = u.LastIndexOf(',');
                    // Before stopping at the first value-like token, a last comma with no digit
                    // after it is removed, so "0.250,KG" becomes "0.250KG".
                    if (lc >= 0 && u.IndexOfAny("0123456789".ToCharArray(), lc + 1) < 0) { u = u.Remove(lc, 1); }
                    break;
                }
                // multi records that at least one token was consumed, which turns off the prefix
                // handling below.
                u = u.Substring(ci + 1);
                multi = true;
            }
            u = u.Trim();
            // Without commas the status may be a prefix, as in "ST 0.250KG" or "US=0.250". OL is
            // only flagged here and its text stays in place.
            if (!multi)
            {
                if (u.StartsWith("ST", StringComparison.Ordinal)) { st = true; u = u.Substring(2).Trim(); }
                else if (u.StartsWith("US", StringComparison.Ordinal)) { us = true; u = u.Substring(2).Trim(); }
                else if (u.StartsWith("OL", StringComparison.Ordinal)) { ol = true; }
                u = u.TrimStart('=', ' ');
            }
            // Any OL left anywhere in the remaining text also means overload.
            if (ol || u.IndexOf("OL", StringComparison.Ordinal) >= 0) { r.Err = "overload"; return r; }
            if (u.Length == 0 || (!char.IsDigit(u[0]) && u[0] != '+' && u[0] != '-' && u[0] != '.'))
            { return null; }
            double kg; bool pt; string uu;
            if (!NumKgX(u, out kg, out pt, out uu)) { return null; }
            // NoStatus marks a frame that carried neither ST nor US, so ReadCont then needs two
            // matching frames before calling it stable.
            r.Kg = kg; r.Stable = st && !us; r.NoStatus = (!st && !us);
            if (us) { r.Err = "unstable"; }
            // A negative weight clears NoStatus so that ReadCont returns it at once.
            if (kg < 0) { r.Stable = false; r.NoStatus = false; r.Err = "under"; }
            return r;
        }

        private static bool DecTail(string u, int ci)
        {
            // True when the field after the comma continues a comma-decimal number, as in "0,250kg".
            int e = u.IndexOf(',', ci + 1);
            string f = (e < 0 ? u.Substring(ci + 1) : u.Substring(ci + 1, e - ci - 1)).Trim();
            // For "0,250KG" the field is "250KG", so the leading 0 is not skipped as a label and
            // NumKgX reads 0.25. For "1,0.250KG" the field holds a '.', so the 1 is skipped.
            return f.Length > 0 && char.IsDigit(f[0]) && f.IndexOf('.') < 0;
        }

        /// <summary>
        /// Returns true for an empty string as well; the one caller checks the length first.
        /// </summary>
        private static bool IsDigits(string t)
        {
            for (int i = 0; i < t.Length; i++) { if (!char.IsDigit(t[i])) { return false; } }
            return true;
        }

        /// <summary>
        /// Same as NumKgX, but drops whether a separator was seen and which unit was found.
        /// </summary>
        internal static bool NumKg(string s, out double kg)
        {
            bool p; string u;
            return NumKgX(s, out kg, out p, out u);
        }

        /// <summary>
        /// Reads the first number in s and converts it to kilograms, rounded to three places. Text
        /// before the first digit, sign or point is skipped. A '-' or '+' and spaces are allowed
        /// before any digit. The first '.' or ',' becomes the decimal point, and a second separator
        /// ends the number.
        /// </summary>
        internal static bool NumKgX(string s, out double kg, out bool point, out string unit)
        {
            kg = 0; point = false; unit = "";
            if (s == null) { return false; }
            int i = 0;
            while (i < s.Length && !(char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.')) { i++; }
            bool neg = false; var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '-' && sb.Length == 0) { neg = true; }
                else if (c == '+' && sb.Length == 0) { }
                else if (c == ' ' && sb.Length == 0) { }
                else if (char.IsDigit(c)) { sb.Append(c); }
                else if ((c == '.' || c == ',') && !point) { sb.Append('.'); point = true; }
                else { break; }
                i++;
            }
            // Fails when no digit was read, such as for a bare point.
            if (sb.Length == 0 || sb.ToString() == ".") { return false; }
            double v;
            if (!double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            { return false; }
            // The text after the number must be empty or a known unit: kg/k, g/gr (divided by
            // 1000) or lb/lbs (multiplied by 0.45359237), and anything else fails. For example
            // "-1,5 lb" gives -0.68, while "1 000" fails because the space ends the number and
            // "000" is no unit.
            string uu = s.Substring(i).Trim().ToLowerInvariant();
            if (uu == "kg" || uu == "k") { unit = "kg"; }
            else if (uu == "g" || uu == "gr") { unit = "g"; v /= 1000.0; }
            else if (uu == "lb" || uu == "lbs") { unit = "lb"; v *= 0.45359237; }
            else if (uu.Length > 0) { return false; }
            kg = Math.Round(neg ? -v : v, 3);
            return true;
        }
        /// <summary>
        /// Each row is a brand key, lower case because ForBrand lower-cases its input, followed by
        /// protocol ids in the order they are tried.
        /// </summary>
        private static readonly string[][] BrandMap = new string[][]
        {
            new string[] { "dibal", "tisa", "dollar", "toledo8217" },
            new string[] { "epelsa", "dollar", "dollar_8o1", "toledo8217" },
            new string[] { "mettler", "toledo8217", "toledo8217_8n1", "mtsics" },
            new string[] { "cas", "cas_ecr", "toledo8217", "nci", "dollar" },
            new string[] { "bizerba", "toledo8217", "mtsics", "dollar" },
            new string[] { "digi", "digi_b", "toledo8217" },
            new string[] { "marques", "dollar", "toledo8217", "tisa" },
            new string[] { "baxtran", "dollar", "cas_ecr", "toledo8217" },
            new string[] { "gram", "dollar", "dollar_8o1", "toledo8217", "ascii_cont" },
            new string[] { "aclas", "toledo8217", "dollar", "ascii_cont" },
            new string[] { "dahua", "ascii_cont", "toledo8217", "dollar" }
        };

        /// <summary>
        /// Accepts an optional sign, then digits with at most one '.' or ',' part, and requires
        /// three to seven digits in total: "1.25" and "0012500" pass, while "12" and "12345678"
        /// fail.
        /// </summary>
        private static readonly Regex ToledoTxt = new Regex(@"^[-+]?\s*(?=(?:[^0-9]*[0-9]){3,7}[^0-9]*$)[0-9]+(?:[.,][0-9]+)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// These definitions are appended after the first five, so auto mode tries them later.
        /// </summary>
        private static void AddMore(List<ScaleProtoDef> L)
        {
            var dollar = new ScaleProtoDef();
            dollar.Id = "dollar"; dollar.Ask = new byte[] { 0x24 };
            dollar.Bauds = new int[] { 9600, 4800, 2400 }; dollar.End = 0x0D; dollar.MinLen = 3;
            dollar.Parse = ParseDollar;
            L.Add(dollar);

            var dollarO = new ScaleProtoDef();
            dollarO.Id = "dollar_8o1"; dollarO.Ask = new byte[] { 0x24 };
            dollarO.Bauds = new int[] { 4800 }; dollarO.Par = Parity.Odd; dollarO.End = 0x0D;
            dollarO.MinLen = 3; dollarO.Parse = ParseDollar;
            L.Add(dollarO);

            var nci = new ScaleProtoDef();
            nci.Id = "nci"; nci.Ask = new byte[] { 0x57, 0x0D };
            nci.Bauds = new int[] { 9600, 4800 }; nci.Par = Parity.Even; nci.Bits = 7;
            nci.End = 0x03; nci.MinLen = 8; nci.Parse = ParseNci;
            L.Add(nci);

            var digiB = new ScaleProtoDef();
            digiB.Id = "digi_b"; digiB.Ask = new byte[] { 0x05 };
            digiB.Bauds = new int[] { 9600, 4800 }; digiB.End = 0x0A; digiB.MinLen = 8;
            // This is the only definition in this file that sets its own reply timeout.
            digiB.TimeoutMs = 450; digiB.Parse = ParseDigiB;
            L.Add(digiB);

            var tisa = new ScaleProtoDef();
            tisa.Id = "tisa"; tisa.Ask = Encoding.ASCII.GetBytes("98000001\r\n");
            tisa.Bauds = new int[] { 9600 }; tisa.End = 0x0A; tisa.MinLen = 8;
            tisa.Parse = ParseTisa;
            L.Add(tisa);

            // Same request as the definition above, with 7 data bits and even parity. It appears
            // in no brand row, so only auto mode tries it.
            var tisaE = new ScaleProtoDef();
            tisaE.Id = "tisa_7e1"; tisaE.Ask = Encoding.ASCII.GetBytes("98000001\r\n");
            tisaE.Bauds = new int[] { 9600 }; tisaE.Par = Parity.Even; tisaE.Bits = 7; tisaE.End = 0x0A;
            tisaE.MinLen = 8; tisaE.Parse = ParseTisa;
            L.Add(tisaE);
        }

        /// <summary>
        /// Accepts a bare number with an optional unit once framing is trimmed, and rejects text
        /// that starts with anything else. A negative weight is returned as under and not stable.
        /// </summary>
        internal static ScaleReading ParseDollar(byte[] b, int n)
        {
            string s = Encoding.ASCII.GetString(b, 0, n).Trim('\r', '\n', ' ', '\x02', '\x03');
            if (s.Length == 0 || (!char.IsDigit(s[0]) && s[0] != '-' && s[0] != '+' && s[0] != '.')) { return null; }
            double kg;
            if (!NumKg(s, out kg)) { return null; }
            var r = new ScaleReading();
            r.Ok = true; r.Kg = kg; r.Stable = kg >= 0;
            if (kg < 0) { r.Err = "under"; }
            return r;
        }

        internal static ScaleReading ParseNci(byte[] b, int n)
        {
            string s = Encoding.ASCII.GetString(b, 0, n);
            // The weight text comes before a "\nS" marker, and the two characters after S are
            // status. A second character of '2' means overload and '1' means under, while a first
            // character of '1' means moving. Without the marker the reading is taken as stable.
            int mk = s.IndexOf("\nS", StringComparison.Ordinal);
            var r = new ScaleReading();
            r.Ok = true;
            if (mk >= 0 && mk + 3 < s.Length)
            {
                char st = s[mk + 2], uom = s[mk + 3];
                if (uom == '2') { r.Err = "overload"; return r; }
                if (uom == '1') { r.Err = "under"; return r; }
                r.Stable = (st != '1');
            }
            else { r.Stable = true; }
            double kg;
            string body = (mk > 0 ? s.Substring(0, mk) : s);
            if (!NumKg(body, out kg)) { return null; }
            r.Kg = kg;
            if (!r.Stable) { r.Err = "unstable"; }
            if (kg < 0) { r.Stable = false; r.Err = "under"; }
            return r;
        }

        /// <summary>
        /// Needs at least six bytes. The second byte, with the high bit masked, holds status bits:
        /// 0x08 overload, 0x10 under, 0x04 negative and 0x02 stable. "OF" or "UF" in the text also
        /// signal overload or under.
        /// </summary>
        internal static ScaleReading ParseDigiB(byte[] b, int n)
        {
            if (n < 6) { return null; }
            int st = b[1] & 0x7F;
            string t = Encoding.ASCII.GetString(b, 0, n);
            var r = new ScaleReading();
            r.Ok = true;
            if ((st & 0x08) != 0 || t.IndexOf("OF", StringComparison.Ordinal) >= 0) { r.Err = "overload"; return r; }
            if ((st & 0x10) != 0 || t.IndexOf("UF", StringComparison.Ordinal) >= 0) { r.Err = "under"; return r; }
            // The weight is the text after a CR followed by '0', up to the next CR or the end. For
            // example, status 0x06 with weight 1.250 yields -1.25 and stable.
            int wi = t.IndexOf("\r0", StringComparison.Ordinal);
            if (wi < 0) { return null; }
            int we = t.IndexOf('\r', wi + 2);
            string ws = (we > wi ? t.Substring(wi + 2, we - wi - 2) : t.Substring(wi + 2));
            double kg;
            if (!NumKg(ws, out kg)) { return null; }
            if ((st & 0x04) != 0 && kg > 0) { kg = -kg; }
            r.Kg = kg; r.Stable = ((st & 0x02) != 0);
            if (!r.Stable) { r.Err = "unstable"; }
            return r;
        }

        /// <summary>
        /// Finds the first "99" and reads the five characters starting three past it as whole
        /// grams, always stable: "99001250" gives 01250, which is 1.25 kg.
        /// </summary>
        internal static ScaleReading ParseTisa(byte[] b, int n)
        {
            string s = Encoding.ASCII.GetString(b, 0, n);
            int i = s.IndexOf("99", StringComparison.Ordinal);
            if (i < 0 || i + 8 > s.Length) { return null; }
            string ws = s.Substring(i + 3, 5);
            int g;
            if (!int.TryParse(ws, out g)) { return null; }
            return new ScaleReading() { Ok = true, Kg = Math.Round(g / 1000.0, 3), Stable = true };
        }
    }
}
