/*
 * Turns spreadsheet bytes into CSV text for a single sheet. FromBytes sends OLE files to XlsCsv
 * and zips holding ODF content to OdsCsv, and reads other zips as xlsx. For xlsx, the shared
 * strings are loaded first, and then the chosen worksheet is streamed with an XmlReader. Each cell
 * is placed by the column letters of its reference: string cells are resolved through the shared
 * list, and other values go through FormatNumberCell. Only rows passing RowHasProductText are
 * written, with CRLF line ends, and with keepRows, blank lines keep output lines aligned to sheet
 * row numbers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace SyraLor {
  // Convierte la primera hoja (xl/worksheets/sheet1.xml + xl/sharedStrings.xml) a CSV.
  // Los numeros en notacion cientifica (p. ej. 8.41E+12) se reescriben en cifras
  // completas para que los codigos de barras no pierdan digitos.
  public static class XlsxCsv {
    /// <summary>
    /// By default, rows that are skipped or missing are not padded with blank lines.
    /// </summary>
    public static string FromBytes(byte[] bytes) { return FromBytes(bytes, false); }

    public static string FromBytes(byte[] bytes, bool keepRows) {
      // Fewer than 4 bytes yields "". Bytes that are neither OLE nor zip make ZipArchive throw,
      // and that exception is not caught here.
      if (bytes == null || bytes.Length < 4) return "";
      if (XlsCsv.IsOle(bytes)) return XlsCsv.FromBytes(bytes, keepRows);
      using (MemoryStream ms = new MemoryStream(bytes, false))
      using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
        // ODS: hoja ODF guardada con extension .xlsx
        if (OdsCsv.IsOds(zip)) return OdsCsv.FromZip(zip, keepRows);
        List<string> ss = ReadShared(zip);
        ZipArchiveEntry sheet = FindSheet(zip);
        if (sheet == null) return "";
        return ReadSheet(sheet, ss, keepRows);
      }
    }

    /// <summary>
    /// Appends empty lines until linesOut reaches target, the 0-based index of the next row, so
    /// that row lands on line target+1. For example, linesOut 2 and target 5 adds three lines. When
    /// the gap exceeds 200000, nothing is padded and the row is written directly.
    /// </summary>
    internal static void PadRows(StringBuilder csv, ref int linesOut, int target) {
      if (target - linesOut > 200000) return;   // salvaguarda vs xlsx corruptos
      while (linesOut < target) { csv.Append("\r\n"); linesOut++; }
    }

    /// <summary>
    /// Names are compared in lower case with backslashes normalized. A path ending in /sheet1.xml
    /// is preferred; otherwise the first worksheet entry in archive order is used.
    /// </summary>
    static ZipArchiveEntry FindSheet(ZipArchive zip) {
      ZipArchiveEntry s1 = null, first = null;
      foreach (ZipArchiveEntry e in zip.Entries) {
        string n = (e.FullName ?? "").Replace('\\', '/').ToLowerInvariant();
        if (n.IndexOf("xl/worksheets/sheet") >= 0 && n.EndsWith(".xml")) {
          if (n.EndsWith("/sheet1.xml")) s1 = e;
          if (first == null) first = e;
        }
      }
      return s1 ?? first;
    }

    static List<string> ReadShared(ZipArchive zip) {
      List<string> ss = new List<string>();
      // The exact entry name is tried first, then a case-insensitive scan that also accepts
      // backslash separators.
      ZipArchiveEntry ent = zip.GetEntry("xl/sharedStrings.xml");
      if (ent == null) {
        foreach (ZipArchiveEntry e in zip.Entries) {
          string n = (e.FullName ?? "").Replace('\\', '/');
          if (n.Equals("xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase)) { ent = e; break; }
        }
      }
      // Without shared strings the list stays empty, and every "s" cell then keeps its raw index
      // text.
      if (ent == null) return ss;
      using (var st = ent.Open())
      using (var rd = XmlReader.Create(st, new XmlReaderSettings() {
        IgnoreComments = true, IgnoreWhitespace = true }))
      {
        // Holds the text of the open <si>, or null when none is open. Each <si> must add exactly
        // one entry, even an empty one, so cell indices match list positions.
        StringBuilder cur = null;
        while (rd.Read()) {
          if (rd.NodeType == XmlNodeType.Element) {
            string local = rd.LocalName;
            if (local == "si") {
              // A previous <si> that was never closed is flushed before a new one starts.
              if (cur != null) ss.Add(cur.ToString());
              cur = new StringBuilder();
              // <si/> vacio
              if (rd.IsEmptyElement) { ss.Add(""); cur = null; }
            } else if (local == "rPh" || local == "phoneticPr") {
              // Phonetic elements are skipped whole so their own <t> text is not appended.
              if (!rd.IsEmptyElement) rd.Skip();
            } else if ((local == "t" || local == "v") && cur != null) {
              // ReadElementContentAsString leaves the reader on the node after </t>, which is why
              // the checks below look at the current node.
              if (!rd.IsEmptyElement) cur.Append(rd.ReadElementContentAsString());
              // Phonetic runs right after the text are skipped here, since the outer Read would
              // step into them.
              while (rd.NodeType == XmlNodeType.Element &&
                     (rd.LocalName == "rPh" || rd.LocalName == "phoneticPr")) rd.Skip();
              // If that node is </si>, the outer Read would move past it unseen, so the entry is
              // closed here.
              if (rd.NodeType == XmlNodeType.EndElement && rd.LocalName == "si") {
                ss.Add(cur.ToString()); cur = null;
              }
            }
          } else if (rd.NodeType == XmlNodeType.EndElement && rd.LocalName == "si") {
            if (cur != null) { ss.Add(cur.ToString()); cur = null; }
          }
        }
        // An <si> still open at the end of the stream is kept.
        if (cur != null) ss.Add(cur.ToString());
      }
      return ss;
    }

    static string ReadSheet(ZipArchiveEntry sheet, List<string> ss, bool keepRows) {
      StringBuilder csv = new StringBuilder();
      // curRow0 is the 0-based sheet row of the current <row>; linesOut counts the lines written
      // so far.
      int curRow0 = -1;
      int linesOut = 0;
      using (var st = sheet.Open())
      using (var rd = XmlReader.Create(st)) {
        List<string> row = null;
        int rowMaxCol = -1;
        string cellR = "", cellT = "";
        while (rd.Read()) {
          if (rd.NodeType == XmlNodeType.Element) {
            string local = rd.LocalName;
            if (local == "row") {
              // respetar el indice r para no perder vacios
              int r;
              // The r attribute is 1-based. If it is missing or invalid, the previous row plus one
              // is used; for example, rows r=1 then r=4 give curRow0 0 then 3.
              if (int.TryParse((rd.GetAttribute("r") ?? ""),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out r) && r > 0)
                curRow0 = r - 1;
              else curRow0++;
              row = new List<string>();
              rowMaxCol = -1;
            } else if (local == "c" && row != null) {
              // Reference and type are kept until this cell's <v> or inline <t> child is read.
              cellR = rd.GetAttribute("r") ?? "";
              cellT = rd.GetAttribute("t") ?? "";
            } else if ((local == "v" || local == "t") && row != null) {
              string v = rd.ReadElementContentAsString();
              // An inline string's phonetic runs follow its text; the outer Read would step into them.
              while (rd.NodeType == XmlNodeType.Element &&
                     (rd.LocalName == "rPh" || rd.LocalName == "phoneticPr")) rd.Skip();
              // Unparsable or out-of-range shared indices keep the raw text.
              if (cellT == "s") {
                int idx;
                if (int.TryParse(v, out idx) && idx >= 0 && idx < ss.Count)
                  v = ss[idx];
              } else {
                v = FormatNumberCell(v, cellT);
              }
              // ColIndex("C5") is 2, so the row is padded with "" to keep gaps as empty fields. A
              // reference with no letters gives -1, and that value is dropped.
              int col = ColIndex(cellR);
              while (row.Count <= col) row.Add("");
              if (col >= 0) row[col] = v;
              if (col > rowMaxCol) rowMaxCol = col;
            }
          } else if (rd.NodeType == XmlNodeType.EndElement && rd.LocalName == "row" && row != null) {
            // Solo se emiten filas con texto de producto; las vacias o con
            // numeros sueltos se omiten.
            if (RowHasProductText(row)) {
              // Filtered-out rows were never written, so padding also fills their lines.
              if (keepRows) PadRows(csv, ref linesOut, curRow0);
              linesOut++;
              // Each row is written up to its last filled column, so field counts can differ
              // between lines.
              for (int i = 0; i < row.Count; i++) {
                if (i > 0) csv.Append(',');
                csv.Append(CsvEsc(row[i]));
              }
              csv.Append("\r\n");
            }
            row = null;
          }
        }
      }
      return csv.ToString();
    }

    // Fila con producto: alguna celda con letras o con un codigo de al menos 6 digitos.
    internal static bool RowHasProductText(List<string> row) {
      // Only ASCII letters, any character above 127, or at least 6 digits within one cell qualify.
      // For example, "12345" alone doesn't, but "1234567" or "Caja" does, and digits in different
      // cells are not added together.
      if (row == null) return false;
      for (int i = 0; i < row.Count; i++) {
        string v = row[i];
        if (string.IsNullOrEmpty(v)) continue;
        int digits = 0;
        for (int j = 0; j < v.Length; j++) {
          char c = v[j];
          if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c > 127) return true;
          if (c >= '0' && c <= '9') digits++;
        }
        if (digits >= 6) return true;     // codigo/EAN en texto
      }
      return false;
    }

    internal static string FormatNumberCell(string val, string cellType) {
      // Text, boolean and error types, and values without E, e or '.', are returned unchanged. For
      // example, "8.41E+12" parses to 8410000000000 and is written as that integer, while "12.5"
      // goes to Num15.
      if (string.IsNullOrEmpty(val)) return val;
      if (cellType == "s" || cellType == "inlineStr" || cellType == "str" ||
          cellType == "b" || cellType == "e") return val;
      if (val.IndexOf('E') < 0 && val.IndexOf('e') < 0 && val.IndexOf('.') < 0)
        return val;
      double x;
      if (!double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out x))
        return val;
      if (double.IsNaN(x) || double.IsInfinity(x)) return val;
      // enteros grandes (codigos de barras): cifras completas sin decimales
      double r = Math.Round(x);
      // The integer form is used only within 1e-6 of a whole number and between 1e6 and 1e16 in
      // magnitude. A smaller value like "1234.0" goes to Num15 and gives "1234".
      if (Math.Abs(x - r) <= 1e-6 && Math.Abs(r) >= 1e6 && Math.Abs(r) < 1e16)
        return ((long)r).ToString(CultureInfo.InvariantCulture);
      return Num15(x, val);
    }

    // Reescribe n con 15 cifras significativas sin exponente; fuera de rango
    // devuelve val sin tocar.
    static string Num15(double n, string val) {
      // Trace: 12.35 formats as 1.23500000000000E+001, so exp is 1, and the digits split as "12"
      // and "3500000000000", trimmed to "12.35". For 0.00123 with exp -3, "0." plus two zeros plus
      // the digits trims to "0.00123". Since |n| < 1e15, exp is at most 14, so the substring stays
      // within the 15 digits.
      double an = Math.Abs(n);
      if (an < 1e-6 || an >= 1e15) return val;     // fuera del rango fijo mejor no tocar
      string e = n.ToString("E14", CultureInfo.InvariantCulture); // "1.23500000000000E+001"
      int i = e.IndexOf('E');
      int exp = int.Parse(e.Substring(i + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
      string dig = e.Substring(0, i).Replace("-", "").Replace(".", ""); // 15 digitos+ceros
      string s;
      if (exp < 0) s = "0." + new string('0', -exp - 1) + dig;
      else s = dig.Substring(0, exp + 1) + "." + dig.Substring(exp + 1);
      s = s.TrimEnd('0').TrimEnd('.');
      // A value that trims to nothing or to "0" is returned as "0", never "-0".
      if (s == "" || s == "0") return "0";
      return (n < 0 ? "-" : "") + s;
    }

    /// <summary>
    /// The letters are read in bijective base 26, and the digits stop the scan: "AB12" gives 1*26+2
    /// = 28, returned as 27. No letters, or more than 16384 columns, gives -1.
    /// </summary>
    static int ColIndex(string r) {
      if (string.IsNullOrEmpty(r)) return -1;
      int col = 0;
      for (int i = 0; i < r.Length; i++) {
        char c = r[i];
        if (c >= 'A' && c <= 'Z') col = col * 26 + (c - 'A' + 1);
        else if (c >= 'a' && c <= 'z') col = col * 26 + (c - 'a' + 1);
        else break;
        // Una hoja xlsx tiene como maximo 16384 columnas (A..XFD).
        if (col > 16384) return -1;
      }
      return col - 1;
    }

    /// <summary>
    /// A semicolon also triggers quoting, even though the separator written is a comma. Inner
    /// quotes are doubled: a"b becomes "a""b".
    /// </summary>
    internal static string CsvEsc(string s) {
      if (s == null) s = "";
      if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r', ';' }) < 0) return s;
      return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
  }
}
