/*
 * Holds the direct-printing settings as a flat map of string values, starting from defaults and
 * overlaid by validated values taken from a JSON text. Load builds a default instance and applies
 * a file's contents through Apply, which accepts only known keys whose values pass Valid. ToJson
 * and Save write every key back, and TargetOf turns one prefix's connection keys into a
 * PrinterDirect.Target. Keys and Defaults are parallel arrays, so construction and serialization
 * both depend on their order and length matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// إعدادات الطباعة المباشرة. مجموعتان مستقلتان تماماً:
    ///  • الفواتير (بادئة t): عبر تعريف الطابعة أو مباشرة إلى المنفذ.
    ///  • الليبلات (بادئة l): بنفس مسار الفواتير أو TSPL خام.
    /// المنفذ صريح: طابعة ويندوز (اسم)، أو TCP IP:port، أو COM مع سرعة.
    /// </summary>
    public sealed class DirectPrintCfg
    {
        // القيم محفوظة كنصوص فقط.
        private readonly Dictionary<string, string> _v =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public DirectPrintCfg()
        {
            // Seeds every key with its default by index, so an instance never has an absent key;
            // Keys and Defaults must stay the same length (25 each).
            for (int i = 0; i < Keys.Length; i++) _v[Keys[i]] = Defaults[i];
        }

        /// <summary>
        /// Returns an empty string for an unknown key or a null value instead of throwing, so
        /// TargetOf and the mode properties can compare or parse without null checks.
        /// </summary>
        public string this[string key] { get { string v; return _v.TryGetValue(key, out v) ? (v ?? "") : ""; } }
        public bool TicketDirect { get { return this["tMode"] == "direct"; } }
        public bool LabelTspl { get { return this["lMode"] == "tspl"; } }

        public static DirectPrintCfg Load(string file)
        {
            DirectPrintCfg c = new DirectPrintCfg();
            // A missing file, or any exception while reading or applying, leaves the defaults plus
            // any values applied before the failure.
            try { if (File.Exists(file)) c.Apply(File.ReadAllText(file, Encoding.UTF8), false); }
            catch { }
            return c;
        }

        /// <summary>يقبل قيماً جزئية؛ المفاتيح الغائبة والقيم غير الصالحة تُترك كما هي.</summary>
        public void Apply(string json, bool strict)
        {
            if (string.IsNullOrEmpty(json)) return;
            for (int i = 0; i < Keys.Length; i++)
            {
                string k = Keys[i];
                // Keys whose quoted name does not appear in the text are skipped, so an absent key
                // keeps its current value rather than taking whatever JsonStr yields for it.
                if (json.IndexOf("\"" + k + "\"", StringComparison.Ordinal) < 0) continue;
                string v = PrinterBridge.JsonStr(json, k).Trim();
                // Values are trimmed before checking; a value that fails Valid is dropped silently
                // and the previous value stays.
                if (Valid(k, v)) _v[k] = v;
            }
        }

        private static bool OneOf(string v, params string[] ok)
        {
            for (int i = 0; i < ok.Length; i++) if (v == ok[i]) return true;
            return false;
        }

        /// <summary>
        /// Per-key whitelist; unknown keys return false. The integer cases for tFeed, lHeight and
        /// lOffY also demand the canonical invariant form, so "05" or "+5" parse as 5 but are
        /// rejected because they differ from "5".
        /// </summary>
        private static bool Valid(string k, string v)
        {
            int n; double d;
            switch (k)
            {
                case "tMode": return OneOf(v, "driver", "direct");
                case "lMode": return OneOf(v, "same", "tspl");
                case "tConn": case "lConn": return OneOf(v, "queue", "tcp", "com");
                case "tQueue": case "lQueue": return v.Length <= 260;
                case "tIp": case "lIp": return v.Length <= 255 && v.IndexOf(' ') < 0;
                // Ports must lie between 1 and 65535.
                case "tPort": case "lPort": return int.TryParse(v, out n) && n > 0 && n < 65536;
                // Accepts names from "COM1" up to 12 characters, with the prefix matched
                // case-insensitively.
                case "tCom": case "lCom": return v.Length >= 4 && v.Length <= 12
                    && v.StartsWith("COM", StringComparison.OrdinalIgnoreCase);
                case "tBaud": case "lBaud": return OneOf(v, "2400", "4800", "9600", "19200", "38400", "57600", "115200");
                case "tWidth": return OneOf(v, "58", "80");
                case "tCut": case "lInvert": return OneOf(v, "0", "1");
                case "lDir": return OneOf(v, "0", "1");
                case "lDpi": return OneOf(v, "203", "300");
                case "tFeed": return int.TryParse(v, out n) && n >= 0 && n <= 30
                    && v == n.ToString(CultureInfo.InvariantCulture);
                case "lHeight": return int.TryParse(v, out n) && n >= 60 && n <= 400
                    && v == n.ToString(CultureInfo.InvariantCulture);
                case "lOffY": return int.TryParse(v, out n) && n >= -40 && n <= 40
                    && v == n.ToString(CultureInfo.InvariantCulture);
                case "lLayout": return OneOf(v, "lr", "a", "b", "c");
                case "lArrow": return OneOf(v, "none", "up", "down");
                // The gap is a decimal in invariant culture from 0 to 10: "2.5" passes, while
                // "2,5" fails to parse because thousands separators are not allowed by
                // NumberStyles.Float.
                case "lGap": return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    && d >= 0 && d <= 10;
                default: return false;
            }
        }

        public string ToJson()
        {
            // Emits every key in Keys order, each value passed through JsonQuote, giving an object
            // like {"tMode":...,"tConn":...}.
            StringBuilder sb = new StringBuilder("{");
            for (int i = 0; i < Keys.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(Keys[i]).Append("\":")
                  .Append(PrinterBridge.JsonQuote(this[Keys[i]]));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>حفظ عبر ملف مؤقّت ثم استبدال، ونسخ عند تعذّر الاستبدال أو غياب الملف.</summary>
        public void Save(string file)
        {
            string tmp = file + ".tmp";
            // The JSON goes to a ".tmp" sibling first, so an interrupted write does not truncate
            // the existing settings file.
            File.WriteAllText(tmp, ToJson(), Encoding.UTF8);
            if (File.Exists(file))
            {
                // If Replace throws, execution falls through to an overwriting copy, after which
                // the temporary file is deleted on a best-effort basis.
                try { File.Replace(tmp, file, null); return; }
                catch { }
            }
            File.Copy(tmp, file, true);
            try { File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// Builds the connection target for prefix "t" (tickets) or "l" (labels); Port and Baud
        /// fall back to 9100 and 9600 when their text does not parse.
        /// </summary>
        public PrinterDirect.Target TargetOf(string prefix)
        {
            int p; int b;
            return new PrinterDirect.Target
            {
                Conn = this[prefix + "Conn"],
                Queue = this[prefix + "Queue"],
                Ip = this[prefix + "Ip"],
                Port = int.TryParse(this[prefix + "Port"], out p) ? p : 9100,
                Com = this[prefix + "Com"],
                Baud = int.TryParse(this[prefix + "Baud"], out b) ? b : 9600
            };
        }

        // ترتيب المفاتيح يطابق ترتيب القيم الافتراضية.
        public static readonly string[] Keys = {
            "tMode", "tConn", "tQueue", "tIp", "tPort", "tCom", "tBaud", "tWidth", "tCut",
            "lMode", "lConn", "lQueue", "lIp", "lPort", "lCom", "lBaud", "lDpi", "lGap",
            "lInvert", "lDir", "tFeed", "lHeight", "lOffY", "lLayout", "lArrow"
        };
        private static readonly string[] Defaults = {
            "driver", "queue", "", "", "9100", "COM1", "9600", "80", "1",
            "same", "queue", "", "", "9100", "COM2", "9600", "203", "2", "0", "1", "0", "155", "0", "lr", "none"
        };
    }
}
