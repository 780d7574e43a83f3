/*
 * Turns the first sheet of an OpenDocument spreadsheet zip into CSV text. IsOds decides whether
 * FromZip applies: from the mimetype entry, or, when there is none, from content.xml being present
 * with no xl/ entries. FromZip streams content.xml with one XmlReader and gathers each row's
 * cells. CellValue reads one cell through to its end, and Repeat turns repeat attributes into
 * counts. A row with a filled cell that XlsxCsv.RowHasProductText accepts is escaped with
 * XlsxCsv.CsvEsc and written once per row repeat, up to MaxRepeat copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace SyraLor {
  // Convierte la primera hoja de un ODS (content.xml de OpenDocument) a CSV con las mismas
  // reglas que XlsxCsv. Las filas y celdas repetidas (number-*-repeated) se expanden; las vacias
  // del final de hoja no se escriben.
  public static class OdsCsv {
    /// <summary>
    /// The trimmed mimetype text only has to start with this value for IsOds to accept the zip.
    /// </summary>
    const string OdsMime = "application/vnd.oasis.opendocument.spreadsheet";
    const string TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    const string OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    /// <summary>A filled cell or row repeated more than this is cut (guards against damaged files).</summary>
    const int MaxRepeat = 1024;

    public static bool IsOds(ZipArchive zip) {
      if (zip == null) return false;
      // Any error while reading the zip makes IsOds answer false instead of throwing.
      try {
        ZipArchiveEntry m = zip.GetEntry("mimetype");
        if (m != null) {
          using (StreamReader r = new StreamReader(m.Open(), Encoding.ASCII))
            return r.ReadToEnd().Trim().StartsWith(OdsMime, StringComparison.Ordinal);
        }
        // Sin mimetype: content.xml sin ninguna hoja de xlsx.
        if (zip.GetEntry("content.xml") == null) return false;
        // A zip holding any xl/ path, written with either slash, is taken as xlsx and not ODS.
        foreach (ZipArchiveEntry e in zip.Entries)
          if ((e.FullName ?? "").Replace('\\', '/').StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
      } catch { return false; }
    }

    /// <summary>
    /// Unlike IsOds, this method has no null check on zip, so a null zip throws on the first line;
    /// a zip without content.xml gives "".
    /// </summary>
    public static string FromZip(ZipArchive zip, bool keepRows) {
      ZipArchiveEntry content = zip.GetEntry("content.xml");
      if (content == null) return "";
      StringBuilder csv = new StringBuilder();
      // linesOut counts CSV lines written and is passed by ref to PadRows. row0 is the zero-based
      // sheet index of the current row and grows by every row's repeat count, whether or not the
      // row is written.
      int linesOut = 0, row0 = 0;
      using (Stream st = content.Open())
      using (XmlReader rd = XmlReader.Create(st, new XmlReaderSettings() { IgnoreComments = true, DtdProcessing = DtdProcessing.Ignore })) {
        int tables = 0;
        List<string> row = null;
        int rowRepeat = 1;
        while (rd.Read()) {
          if (rd.NodeType == XmlNodeType.Element && rd.NamespaceURI == TableNs) {
            string local = rd.LocalName;
            if (local == "table") {
              // Solo la primera hoja.
              if (++tables > 1) break;
            } else if (local == "table-row") {
              // A self-closing table-row has no end-tag event, so row0 is advanced here and row is
              // cleared; for example, an empty row repeated 5 times moves row0 by 5. Cells are
              // collected only while row is non-null.
              row = new List<string>();
              rowRepeat = Repeat(rd.GetAttribute("number-rows-repeated", TableNs));
              if (rd.IsEmptyElement) { row0 += rowRepeat; row = null; }
            } else if ((local == "table-cell" || local == "covered-table-cell") && row != null) {
              int rep = Repeat(rd.GetAttribute("number-columns-repeated", TableNs));
              string v = CellValue(rd);
              // Blank cells keep their repeat count, so later filled cells land in the right
              // column, but the row never grows past 16384 entries. A filled value is added at
              // most MaxRepeat times.
              if (v.Length == 0) { for (int i = 0; i < rep && row.Count < 16384; i++) row.Add(""); }
              else for (int i = 0; i < Math.Min(rep, MaxRepeat); i++) row.Add(v);
            }
          } else if (rd.NodeType == XmlNodeType.EndElement && rd.NamespaceURI == TableNs && rd.LocalName == "table-row" && row != null) {
            // Trailing blanks are dropped, so a row of only blanks (last = -1) writes nothing but
            // still advances row0.
            int last = row.Count - 1;
            while (last >= 0 && row[last].Length == 0) last--;
            if (last >= 0 && XlsxCsv.RowHasProductText(row)) {
              for (int k = 0; k < Math.Min(rowRepeat, MaxRepeat); k++) {
                // With keepRows, PadRows receives the sheet index row0 + k of each copy before
                // that line is counted.
                if (keepRows) XlsxCsv.PadRows(csv, ref linesOut, row0 + k);
                linesOut++;
                for (int i = 0; i <= last; i++) {
                  if (i > 0) csv.Append(',');
                  csv.Append(XlsxCsv.CsvEsc(row[i]));
                }
                csv.Append("\r\n");
              }
            }
            row0 += rowRepeat;
            row = null;
          }
        }
      }
      return csv.ToString();
    }

    static int Repeat(string s) {
      int n;
      // "3" gives 3; null, "", "0", "-2" and non-numbers give 1, so a count is never below one.
      return int.TryParse(s ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 1 ? n : 1;
    }

    // Valor de la celda en la posicion del lector; lo deja al final de la celda.
    static string CellValue(XmlReader rd) {
      // Typed cells take their value from office attributes. Numbers go through
      // XlsxCsv.FormatNumberCell, dates and times keep the raw attribute text, and a boolean is 1
      // only for "true", otherwise 0.
      string type = rd.GetAttribute("value-type", OfficeNs) ?? "";
      string val = null;
      if (type == "float" || type == "percentage" || type == "currency")
        val = XlsxCsv.FormatNumberCell(rd.GetAttribute("value", OfficeNs) ?? "", "n");
      else if (type == "date") val = rd.GetAttribute("date-value", OfficeNs) ?? "";
      else if (type == "time") val = rd.GetAttribute("time-value", OfficeNs) ?? "";
      else if (type == "boolean") val = (rd.GetAttribute("boolean-value", OfficeNs) ?? "") == "true" ? "1" : "0";
      // A self-closing cell has no children, so the reader stays where it is and only the typed
      // value, or "", is returned.
      if (rd.IsEmptyElement) return val ?? "";
      // El texto visible: parrafos <text:p> unidos por salto de linea, con <text:s>, <text:tab>.
      StringBuilder text = new StringBuilder();
      // depth is the cell's own depth. The loop stops on the cell's end tag, which sits at that
      // depth, and leaves the reader there for FromZip's next Read. annDepth is -1 outside an
      // annotation.
      int depth = rd.Depth, paras = 0, annDepth = -1;
      while (rd.Read() && rd.Depth > depth) {
        // Las notas (office:annotation) no son parte del valor.
        if (annDepth >= 0) { if (rd.Depth > annDepth) continue; annDepth = -1; }
        if (rd.NodeType == XmlNodeType.Element) {
          if (rd.LocalName == "annotation") { if (!rd.IsEmptyElement) annDepth = rd.Depth; }
          else if (rd.LocalName == "p" && rd.Depth == depth + 1) { if (paras++ > 0) text.Append('\n'); }
          else if (rd.LocalName == "s") { int c = Repeat(rd.GetAttribute("c", "urn:oasis:names:tc:opendocument:xmlns:text:1.0")); text.Append(' ', Math.Min(c, 64)); }
          else if (rd.LocalName == "tab") text.Append('\t');
          else if (rd.LocalName == "line-break") text.Append('\n');
        } else if ((rd.NodeType == XmlNodeType.Text || rd.NodeType == XmlNodeType.SignificantWhitespace || rd.NodeType == XmlNodeType.Whitespace)
            && rd.Depth > depth + 1) {
          // Only text deeper than the cell's direct children is taken, that is text inside a
          // paragraph; whitespace between paragraphs is skipped.
          text.Append(rd.Value);
        }
      }
      // A typed value wins over the visible text, so a float cell gives the formatted number even
      // when its shown text differs.
      return val ?? text.ToString();
    }
  }
}
