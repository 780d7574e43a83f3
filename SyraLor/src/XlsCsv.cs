using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace SyraLor {
  // Convierte la primera hoja de un .xls binario (Excel 97-2003, contenedor OLE) a CSV con las
  // mismas reglas que XlsxCsv: solo filas con texto de producto, codigos en cifras completas.
  // La lectura del formato BIFF la hace ExcelDataReader.
  public static class XlsCsv {
    static readonly byte[] OleSig = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    public static bool IsOle(byte[] bytes) {
      if (bytes == null || bytes.Length < OleSig.Length) return false;
      for (int i = 0; i < OleSig.Length; i++) if (bytes[i] != OleSig[i]) return false;
      return true;
    }

    public static string FromBytes(byte[] bytes, bool keepRows) {
      if (!IsOle(bytes)) return "";
      StringBuilder csv = new StringBuilder();
      int linesOut = 0;
      try {
        using (MemoryStream ms = new MemoryStream(bytes, false))
        using (IExcelDataReader rd = ExcelReaderFactory.CreateBinaryReader(ms)) {
          int row0 = -1;
          // Solo la primera hoja, como sheet1 en xlsx.
          while (rd.Read()) {
            row0++;
            List<string> row = new List<string>(rd.FieldCount);
            for (int i = 0; i < rd.FieldCount; i++) row.Add(CellText(rd.GetValue(i)));
            if (!XlsxCsv.RowHasProductText(row)) continue;
            if (keepRows) XlsxCsv.PadRows(csv, ref linesOut, row0);
            linesOut++;
            // Trailing empty cells are not written, as in xlsx where they have no <c>.
            int last = row.Count - 1;
            while (last > 0 && row[last].Length == 0) last--;
            for (int i = 0; i <= last; i++) {
              if (i > 0) csv.Append(',');
              csv.Append(XlsxCsv.CsvEsc(row[i]));
            }
            csv.Append("\r\n");
          }
        }
      } catch {
        // A damaged or password-protected file gives what was read so far.
      }
      return csv.ToString();
    }

    static string CellText(object v) {
      if (v == null || v is DBNull) return "";
      if (v is string) return (string)v;
      if (v is bool) return (bool)v ? "1" : "0";
      if (v is DateTime) {
        DateTime d = (DateTime)v;
        return d.TimeOfDay == TimeSpan.Zero
          ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
          : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      }
      if (v is double || v is float || v is int || v is long || v is decimal) {
        double x = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        // The same number rules as xlsx: 8.41E+12 comes out as 8410000000000.
        return XlsxCsv.FormatNumberCell(x.ToString("R", CultureInfo.InvariantCulture), "n");
      }
      return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    }
  }
}
