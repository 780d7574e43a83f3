/*
 * Merges a shop's uploaded ticket snapshot with the copy on disk, and totals one day's sales by
 * payment method. MergeIncomingWithDisk unwraps both snapshots and keeps the disk when the upload
 * looks truncated. Otherwise it splices in disk sales and invoices that the upload lacks, through
 * InsertSales and InsertInvoices, and dedupes them by uid or invoice number with QuotedValueSet
 * and InQuotedSet. The codes helpers carry or realign a ticket's "codes" array between two
 * versions of that ticket. On the day-cash path, SumDayCashFile feeds each matching sale to
 * AddSalePayParts, which adds it into a shared DayCashSum and a caller-owned have map of seen
 * keys; DayCashJson then serialises the totals. Most scans walk raw byte arrays under loop guards
 * instead of parsing the whole file.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace SyraLor {
  public static partial class ShopTicketSync {
    /// <summary>
    /// Returns the raw text of the first "codes" key whose value is an array, from bracket to
    /// bracket inclusive, or null. An occurrence not followed by a colon is a string value, not a
    /// key, so the search resumes after it. A "codes" key whose value is not an array returns null
    /// at once instead of searching on.
    /// </summary>
    static string CodesRawOf(string obj) {
      if (string.IsNullOrEmpty(obj)) return null;
      int pos = 0;
      while (pos < obj.Length) {
        int k = obj.IndexOf("\"codes\"", pos, StringComparison.Ordinal);
        if (k < 0) return null;
        // 7 is the length of the quoted token "codes", so q2 starts just past its closing quote.
        int q2 = k + 7;
        while (q2 < obj.Length && (obj[q2] == ' ' || obj[q2] == '\t' || obj[q2] == '\r' || obj[q2] == '\n')) q2++;
        if (q2 >= obj.Length || obj[q2] != ':') { pos = k + 7; continue; }
        q2++;
        while (q2 < obj.Length && (obj[q2] == ' ' || obj[q2] == '\t' || obj[q2] == '\r' || obj[q2] == '\n')) q2++;
        if (q2 >= obj.Length || obj[q2] != '[') return null;
        int end = SkipJsonValueStr(obj, q2);
        // The array is accepted only if SkipJsonValueStr moved forward and stopped just after a
        // ']'; anything else counts as no codes.
        if (end <= q2 || obj[end - 1] != ']') return null;
        return obj.Substring(q2, end - q2);
      }
      return null;
    }
    // El disco (TPV principal) puede traer "codes" y el incoming no (alta en tienda): conservarlos al fusionar/insertar tickets del disco.
    internal static string CarryDiskCodes(string diskObj, string obj) {
      // If obj already has codes it is returned unchanged. Otherwise the disk's raw array is
      // inserted before obj's last closing brace. Example: {"uid":"a"} with disk codes [1] becomes
      // {"uid":"a","codes":[1]}. For {} no comma is added, because the trimmed prefix ends with
      // '{'.
      if (string.IsNullOrEmpty(diskObj) || string.IsNullOrEmpty(obj)) return obj;
      if (HttpHost.HasCodesField(obj)) return obj;
      string rawDisk = CodesRawOf(diskObj);
      if (rawDisk == null) return obj;
      int cl = obj.LastIndexOf('}');
      if (cl < 0) return obj;
      string pre = obj.Substring(0, cl).TrimEnd();
      return pre + (pre.EndsWith("{") ? "" : ",") + "\"codes\":" + rawDisk + obj.Substring(cl);
    }
    // Inserta "codes" del incoming si el objeto tenía "codes" distintos (o ninguno) respecto a la rebanada del incoming.
    // Necesario para que un ticket que cambia de color en tienda se actualice en main aunque se haya fusionado con una
    // versión vieja del disco (que tenía el color anterior).
    static void GapAlignCodes(StringBuilder sb, ref bool any, string slice, string incoming) {
      // sb holds a comma-separated field list built by the caller, and any records whether a field
      // is already in it, so a comma goes only between fields. Codes are parsed with the slice's
      // barcode and compared in order. If both lists have the same length and every entry is
      // ordinal-equal, nothing is written. If either parse returns null, the incoming codes are
      // written anyway.
      if (!HttpHost.HasCodesField(incoming)) return;
      string b = JsonStr(slice, "barcode");
      string[] ci = HttpHost.ParseCodesJson(incoming, b);
      string[] cs = HttpHost.ParseCodesJson(slice, b);
      if (cs != null && ci != null && cs.Length == ci.Length) {
        bool same = true;
        for (int q = 0; q < ci.Length; q++) if (!string.Equals(ci[q], cs[q], StringComparison.Ordinal)) { same = false; break; }
        if (same) return;
      }
      if (any) sb.Append(',');
      any = true;
      sb.Append("\"codes\":").Append(HttpHost.CodesJsonArray(ci));
    }
    /// <summary>
    /// Puts invoice objects the file lacks at the front of its "invoices" array. Each invoice is
    /// keyed by invoice_number, falling back to uid; entries with neither are dropped. An invoice
    /// counts as present if its number appears as a quoted invoice_number value in the file, or if
    /// ContainsUid finds its uid. The same array is returned when nothing is missing or no invoices
    /// array is found.
    /// </summary>
    public static byte[] InsertInvoices(byte[] file, List<string> invJsons) {
      if (file == null || invJsons == null || invJsons.Count == 0) return file;
      List<string> missing = new List<string>();
      for (int i = 0; i < invJsons.Count; i++) {
        string j = invJsons[i]; if (string.IsNullOrEmpty(j)) continue;
        string k = JsonStr(j, "invoice_number"); if (k.Length == 0) k = JsonStr(j, "uid"); if (k.Length == 0) continue;
        if (ContainsQuotedValue(file, "invoice_number", k)) continue;
        string u = JsonStr(j, "uid"); if (u.Length > 0 && ContainsUid(file, u)) continue;
        missing.Add(j);
      }
      if (missing.Count == 0) return file;
      int open = FindArrayOpen(file, "invoices");
      // Fallback search for the compact literal "invoices":[. Its length is 12, so ki + 11 is the
      // index of the '['.
      if (open < 0) { int ki = IndexOf(file, "\"invoices\":[", 0); if (ki >= 0) open = ki + 11; }
      if (open < 0) return file;
      int after = SkipWs(file, open + 1);
      StringBuilder sb = new StringBuilder();
      for (int m = 0; m < missing.Count; m++) { if (m > 0) sb.Append(','); sb.Append(missing[m]); }
      // New objects go before the first existing element. A comma follows them only when the array
      // already starts with an object, so [] becomes [{...}] with no stray comma.
      if (after < file.Length && file[after] == (byte)'{') sb.Append(',');
      byte[] ins = Encoding.UTF8.GetBytes(sb.ToString()); return Splice(file, after, ins);
    }
    /// <summary>
    /// Returns the snapshot to keep, given a shop upload and the current disk copy. Inputs under 30
    /// bytes count as empty. A short upload is returned without unwrapping, and a short disk lets
    /// the unwrapped upload win. Otherwise the upload is the base, and disk sales and invoices
    /// missing from it are added, so records that exist only on disk survive an upload.
    /// </summary>
    public static byte[] MergeIncomingWithDisk(byte[] incoming, byte[] disk) {
      if (incoming == null || incoming.Length < 30) return incoming;
      incoming = UnwrapShopEnvelope(incoming);
      if (disk == null || disk.Length < 30) return incoming;
      disk = UnwrapShopEnvelope(disk);
      // Un incoming diminuto frente a un disco grande = probablemente corrupto; no pisar el disco.
      if (disk.Length > 40000 && incoming.Length < 3000) return disk;
      if (IncomingProductsTooThin(incoming, disk)) return disk;
      List<string> ds = ObjectsInArray(disk, "sales");
      if (ds.Count > 0) {
        // The uid set is built once, before any insertion. Disk sales are therefore matched
        // against the upload as received, and seenDisk catches repeats within the disk itself.
        HashSet<string> iu = QuotedValueSet(incoming, "uid");
        List<string> mis = new List<string>();
        HashSet<string> seenDisk = new HashSet<string>(StringComparer.Ordinal);
        for (int si = 0; si < ds.Count; si++) {
          string u = JsonStr(ds[si], "uid");
          if (u.Length == 0 || InQuotedSet(iu, incoming, "uid", u)) continue;
          if (!seenDisk.Add(u)) continue; // evitar doble inserción de la misma venta del disco
          mis.Add(ds[si]);
        }
        if (mis.Count > 0) incoming = InsertSales(incoming, mis);
      }
      List<string> di = ObjectsInArray(disk, "invoices");
      if (di.Count > 0) {
        // These sets are rebuilt after the sales were inserted. The uid set covers every "uid"
        // anywhere in the document, so an invoice whose uid equals any sale's uid is also treated
        // as present.
        HashSet<string> invSet = QuotedValueSet(incoming, "invoice_number");
        HashSet<string> invUid = QuotedValueSet(incoming, "uid");
        List<string> misI = new List<string>();
        for (int ii = 0; ii < di.Count; ii++) {
          string n = JsonStr(di[ii], "invoice_number"); if (n.Length == 0) n = JsonStr(di[ii], "uid"); if (n.Length == 0) continue;
          if (InQuotedSet(invSet, incoming, "invoice_number", n)) continue;
          string u = JsonStr(di[ii], "uid"); if (u.Length > 0 && InQuotedSet(invUid, incoming, "uid", u)) continue;
          misI.Add(di[ii]);
        }
        if (misI.Count > 0) incoming = InsertInvoices(incoming, misI);
      }
      return incoming;
    }
    // Ventas del publish que no están en el disco ni en knownUids (ya aceptadas para el disco en ProcessOne).
    public static List<string> SalesMissingFromFile(byte[] file, List<string> saleJsons, HashSet<string> knownUids) {
      List<string> miss = new List<string>();
      if (saleJsons == null || saleJsons.Count == 0) return miss;
      HashSet<string> fileUids = null;
      if (knownUids == null && file != null) fileUids = QuotedValueSet(file, "uid");
      HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
      for (int i = 0; i < saleJsons.Count; i++) {
        string j = saleJsons[i]; if (string.IsNullOrEmpty(j)) continue;
        string u = JsonStr(j, "uid"); if (u.Length == 0) continue;
        if (!seen.Add(u)) continue;
        bool known = (knownUids != null && knownUids.Contains(u)) ||
                     (fileUids != null && InQuotedSet(fileUids, file, "uid", u));
        if (!known) miss.Add(j);
      }
      return miss;
    }
    // Conjunto de valores de pares "key":"valor" en file. Lee bytes crudos (evita copiar el JSON a string de .NET:
    // un tickets.json de decenas de MB pondría un único buffer >85000 bytes y eso produce LOH fragmentado / cuelgue
    // en el siguiente snapshot). Los uid son ASCII; values con escapes se tratan a parte.
    static HashSet<string> QuotedValueSet(byte[] data, string key) {
      HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
      if (data == null) return set;
      byte[] pat = Encoding.UTF8.GetBytes("\"" + key + "\"");
      int pos = 0;
      while (true) {
        pos = IndexOfBytes(data, pat, pos);
        if (pos < 0) return set;
        int p = SkipWs(data, pos + pat.Length);
        // A match with no colon after it is a string value that equals the key text, not a key, so
        // it is skipped.
        if (p >= data.Length || data[p] != (byte)':') { pos++; continue; }
        int q = SkipWs(data, p + 1);
        if (q >= data.Length || data[q] != (byte)'"') { pos++; continue; }
        int vs = q + 1, e = vs;
        while (e < data.Length && data[e] != (byte)'"') e++;
        // A value with no closing quote before the end of the data is not added.
        if (e < data.Length) set.Add(RawByteKey(data, vs, e - vs));
        pos++;
      }
    }
    /// <summary>
    /// Looks up value in a set that QuotedValueSet built over the same data and key. A value
    /// containing a quote or backslash goes to ContainsQuotedValue over the data, because the set
    /// stops at the first raw quote and keeps escapes undecoded. Other values are UTF-8 encoded and
    /// widened one char per byte to match RawByteKey entries; for example, "é" becomes the two
    /// chars 0xC3 and 0xA9.
    /// </summary>
    static bool InQuotedSet(HashSet<string> set, byte[] data, string key, string value) {
      if (string.IsNullOrEmpty(value)) return false;
      if (value.IndexOf('"') >= 0 || value.IndexOf('\\') >= 0) return ContainsQuotedValue(data, key, value);
      byte[] vb = Encoding.UTF8.GetBytes(value); return set.Contains(RawByteKey(vb, 0, vb.Length));
    }
    // Todos los bytes del rango como chars 0..255: no necesitan valer en UTF-8 y así marcan también escapes
    // "\uXXXX" o secuencias UTF-8 cruzadas, que de otro modo chocarían con el UTF-8 del snapshot. Sin copiar a string.
    static string RawByteKey(byte[] d, int from, int len) {
      // One char per byte, so the string's length equals len, and equal byte ranges always give
      // equal strings.
      char[] c = new char[len];
      for (int i = 0; i < len; i++) c[i] = (char)d[from + i];
      return new string(c);
    }
    /// <summary>
    /// Counts top-level objects in the array under key, jumping from each '{' to its matching brace
    /// with MatchObject and skipping commas. It stops at ']', at any element that is not an object,
    /// at an unmatched object, or after 400,000 iterations, so [{},1,{}] counts 1.
    /// </summary>
    public static int CountArrayObjects(byte[] json, string key) {
      int n = 0;
      if (json == null || string.IsNullOrEmpty(key)) return 0;
      int open = FindArrayOpen(json, key); if (open < 0) return 0;
      int pos = SkipWs(json, open + 1); int guard = 0;
      while (pos < json.Length && guard < 400000) {
        guard++; pos = SkipWs(json, pos);
        if (pos >= json.Length || json[pos] == (byte)']') break;
        if (json[pos] == (byte)',') { pos++; continue; }
        if (json[pos] != (byte)'{') break;
        int end = MatchObject(json, pos); if (end < 0) break;
        n++; pos = end + 1;
      }
      return n;
    }
    // IDs declarados por tickets retenidos ("id" seguido de "created_at"), no el índice del array.
    public static List<string> HeldIdList(byte[] json) {
      List<string> ids = new List<string>();
      if (json == null || json.Length < 2) return ids;
      string s;
      try { s = Encoding.UTF8.GetString(json); } catch { return ids; }
      System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(s, "\"id\"\\s*:\\s*(\\d+)\\s*,\\s*\"created_at\"");
      HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
      for (int i = 0; i < mc.Count; i++) {
        string id = mc[i].Groups[1].Value;
        if (id.Length == 0) continue;
        if (seen.Add(id)) ids.Add(id);
      }
      return ids;
    }
    /// <summary>
    /// True only when every incoming id is in disk. A null or empty list on either side gives
    /// false, so an empty incoming list never counts as a subset.
    /// </summary>
    public static bool HeldIdsAreSubset(List<string> incoming, List<string> disk) {
      if (incoming == null || incoming.Count == 0 || disk == null || disk.Count == 0) return false;
      HashSet<string> d = new HashSet<string>(disk, StringComparer.Ordinal);
      for (int i = 0; i < incoming.Count; i++) if (!d.Contains(incoming[i])) return false;
      return true;
    }
    /// <summary>
    /// Counts tickets by declared ids first. If there are none, a root array is counted directly,
    /// and otherwise the objects in a "tickets" array. Example: [{"a":1},{"a":2}] has no
    /// id/created_at pairs and counts 2.
    /// </summary>
    public static int CountHeldTickets(byte[] json) {
      if (json == null || json.Length < 2) return 0;
      int byId = HeldIdList(json).Count;
      if (byId > 0) return byId;
      int rootO = SkipWs(json, 0);
      if (rootO < json.Length && json[rootO] == (byte)'[') return CountObjectsInArrayAt(json, rootO);
      return CountArrayObjects(json, "tickets");
    }
    /// <summary>
    /// Same loop as CountArrayObjects, but it starts from a known bracket position; it returns 0
    /// unless open points at a '['.
    /// </summary>
    static int CountObjectsInArrayAt(byte[] json, int open) {
      int n = 0;
      if (json == null || open < 0 || open >= json.Length || json[open] != (byte)'[') return 0;
      int pos = SkipWs(json, open + 1); int guard = 0;
      while (pos < json.Length && guard < 400000) {
        guard++; pos = SkipWs(json, pos);
        if (pos >= json.Length || json[pos] == (byte)']') break;
        if (json[pos] == (byte)',') { pos++; continue; }
        if (json[pos] != (byte)'{') break;
        int end = MatchObject(json, pos); if (end < 0) break;
        n++; pos = end + 1;
      }
      return n;
    }
    /// <summary>
    /// Returns the index just past the closing quote of the string that starts at i, honouring
    /// backslash escapes. Example: for the bytes "a\"b" starting at 0, it returns 6. If i is not a
    /// quote, i is returned unchanged, and an unterminated string returns d.Length.
    /// </summary>
    static int SkipJsonString(byte[] d, int i) {
      if (i >= d.Length || d[i] != (byte)'"') return i;
      bool esc = false;
      for (int j = i + 1; j < d.Length; j++) {
        if (esc) { esc = false; continue; }
        if (d[j] == (byte)'\\') { esc = true; continue; }
        if (d[j] == (byte)'"') return j + 1;
      }
      return d.Length;
    }
    /// <summary>
    /// True when some occurrence of the key is followed by a colon and a string value with at least
    /// one byte before its closing quote. An empty string or a value that is not a string does not
    /// count, and the search goes on to later occurrences.
    /// </summary>
    public static bool HasNonEmptyQuoted(byte[] data, string key) {
      if (data == null || string.IsNullOrEmpty(key)) return false;
      byte[] pat = Encoding.ASCII.GetBytes("\"" + key + "\""); int pos = 0;
      while (true) {
        pos = IndexOfBytes(data, pat, pos); if (pos < 0) return false;
        int p = SkipWs(data, pos + pat.Length);
        if (p < data.Length && data[p] == (byte)':') {
          p = SkipWs(data, p + 1);
          if (p < data.Length && data[p] == (byte)'"' && p + 1 < data.Length && data[p + 1] != (byte)'"') return true;
        }
        pos += pat.Length;
      }
    }
    /// <summary>
    /// Filters a posted batch down to sales whose uid is not in the file, keeping the first of each
    /// uid. Unlike SalesMissingFromFile, it calls ContainsUid for each sale instead of building a
    /// uid set.
    /// </summary>
    public static List<string> FreshSales(byte[] file, List<string> saleJsons) {
      List<string> fresh = new List<string>();
      if (saleJsons == null) return fresh;
      HashSet<string> addedUids = new HashSet<string>(StringComparer.Ordinal);
      for (int i = 0; i < saleJsons.Count; i++) {
        string j = saleJsons[i];
        if (string.IsNullOrEmpty(j)) continue;
        string u = JsonStr(j, "uid");
        if (u.Length == 0) continue;
        if (addedUids.Contains(u)) continue; // dup within the POST batch
        if (file != null && ContainsUid(file, u)) continue; // already in the file
        addedUids.Add(u);
        fresh.Add(j);
      }
      return fresh;
    }
    // Últimas entradas de "sales" (disco), en orden de fichero. max 40.
    public static string RecentSalesJson(byte[] file, int max, long afterMs) {
      // A max below 1 becomes 40 here. RecentSalesList and RecentSalesJsonFromList each apply the
      // same 1 to 200 clamp, and the latter also applies the afterMs filter.
      return RecentSalesJsonFromList(RecentSalesList(file, max < 1 ? 40 : max), max, afterMs);
    }
    // Misma lógica que RecentSalesList: leer al revés evita escanear 30k objetos hasta llegar al final.
    public static int FindSalesArrayOpen(byte[] file) {
      int o = FindArrayOpenFromEnd(file, "sales");
      if (o >= 0) return o;
      return FindArrayOpen(file, "sales");
    }
    /// <summary>
    /// Returns up to max sale objects (clamped to 1..200, default 40) as UTF-8 strings, in file
    /// order from the first element of the array FindSalesArrayOpen returns. The 400-step guard
    /// counts commas and objects together; 200 objects with 199 commas still fit in 399 steps.
    /// </summary>
    public static List<string> RecentSalesList(byte[] file, int max) {
      List<string> outs = new List<string>();
      if (file == null) return outs;
      if (max < 1) max = 40;
      if (max > 200) max = 200;
      int open = FindSalesArrayOpen(file);
      if (open < 0) return outs;
      int pos = SkipWs(file, open + 1);
      int guard = 0;
      while (pos < file.Length && outs.Count < max && guard < 400) {
        guard++;
        pos = SkipWs(file, pos);
        if (pos >= file.Length || file[pos] == (byte)']') break;
        if (file[pos] == (byte)',') { pos++; continue; }
        if (file[pos] != (byte)'{') break;
        int end = MatchObject(file, pos);
        if (end < 0) break;
        outs.Add(Encoding.UTF8.GetString(file, pos, end - pos + 1));
        pos = end + 1;
      }
      return outs;
    }
    /// <summary>
    /// Wraps the sales as {"ok":true,"sales":[...],"n":count}. A sale is skipped only when afterMs
    /// and its created_ms are both positive and created_ms is smaller. A sale without a parsable
    /// created_ms gets cm 0 and is always kept. Example: with afterMs 1000, a sale at 999 is
    /// skipped and one at 1000 is kept.
    /// </summary>
    public static string RecentSalesJsonFromList(List<string> sales, int max, long afterMs) {
      if (max < 1) max = 40;
      if (max > 200) max = 200;
      if (afterMs > 4102444800000L) afterMs = 0L; // 2099-12-31
      StringBuilder r = new StringBuilder();
      r.Append("{\"ok\":true,\"sales\":[");
      int n = 0;
      if (sales != null) {
        for (int i = 0; i < sales.Count && n < max; i++) {
          string s = sales[i];
          if (string.IsNullOrEmpty(s)) continue;
          long cm = 0L;
          long.TryParse(JsonBare(s, "created_ms"), out cm);
          if (afterMs > 0 && cm > 0 && cm < afterMs) continue;
          if (n > 0) r.Append(',');
          r.Append(s);
          n++;
        }
      }
      r.Append("],\"n\":").Append(n).Append('}');
      return r.ToString();
    }
    // Suma las ventas de un día civil dentro de pos/tickets.json (tras 3000 ventas anteriores seguidas dejamos de buscar).
    public static void SumDayCashFile(byte[] file, string ymd, ShopTicketSync.DayCashSum o, Dictionary<string, bool> have) {
      if (file == null || o == null || string.IsNullOrEmpty(ymd)) return;
      int open = FindSalesArrayOpen(file);
      if (open < 0) return;
      int pos = SkipWs(file, open + 1);
      int guard = 0;
      int olderStreak = 0;
      while (pos < file.Length && guard < 400000) {
        guard++;
        pos = SkipWs(file, pos);
        if (pos >= file.Length) break;
        if (file[pos] == (byte)']') break;
        if (file[pos] == (byte)',') { pos++; continue; }
        if (file[pos] != (byte)'{') break;
        int end = MatchObject(file, pos);
        if (end < 0) break;
        string ca = JsonStrRange(file, pos, end, "created_at");
        if (ca.Length == 0) ca = JsonStrRange(file, pos, end, "createdAt");
        string day = ca.Length >= 10 ? ca.Substring(0, 10) : "";
        if (day == ymd) {
          olderStreak = 0;
          // Only matching sales are decoded to a string; all others are read in place from the
          // bytes.
          string sj = Encoding.UTF8.GetString(file, pos, end - pos + 1);
          AddSalePayParts(o, sj, have);
        } else if (day.Length == 10 && string.CompareOrdinal(day, ymd) < 0) {
          olderStreak++;
          if (olderStreak > 3000) break;
        }
        pos = end + 1;
      }
    }

    /// <summary>
    /// The cheap substring check skips JsonStr for sales with no channel field at all; the
    /// comparison with "web" ignores case.
    /// </summary>
    public static bool IsWebSale(string json) {
      if (string.IsNullOrEmpty(json) || json.IndexOf("\"channel\"", StringComparison.Ordinal) < 0) return false;
      return string.Equals(JsonStr(json, "channel"), "web", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits rest using the sale's "pay_parts" array. The array that follows the first "pay_parts"
    /// text is bounded by bracket depth, ignoring brackets inside strings, then parsed with
    /// MiniJson. Absolute amt values add to card for "Tarjeta", to bizum for any method containing
    /// "BIZUM", and to cash for "Efectivo". A part that is not an object, or any other method,
    /// fails the whole split. After rounding, the three must sum to rest within 0.02, or all
    /// outputs are reset to zero. Example: 10 Efectivo plus 5.5 Tarjeta succeeds for rest 15.5 and
    /// fails for rest 16.
    /// </summary>
    internal static bool SalePayPartsOf(string json, double rest, out double cash, out double card, out double bizum) {
      cash = card = bizum = 0;
      if (string.IsNullOrEmpty(json)) return false;
      int k = json.IndexOf("\"pay_parts\"", StringComparison.Ordinal);
      if (k < 0) return false;
      int a = json.IndexOf('[', k); if (a < 0) return false;
      int depth = 0, e = -1; bool inStr = false;
      for (int i = a; i < json.Length; i++) {
        char c = json[i];
        // A backslash skips the next char, so an escaped quote does not end the string.
        if (inStr) { if (c == '\\') { i++; continue; } if (c == '"') inStr = false; continue; }
        if (c == '"') { inStr = true; continue; }
        if (c == '[') { depth++; continue; }
        if (c == ']') { depth--; if (depth == 0) { e = i; break; } continue; }
      }
      if (e < 0) return false;
      List<object> parts;
      try { parts = MiniJson.Parse(json.Substring(a, e - a + 1)) as List<object>; } catch { return false; }
      if (parts == null || parts.Count == 0) return false;
      foreach (object o in parts) {
        Dictionary<string, object> p = o as Dictionary<string, object>;
        if (p == null) return false;
        string m = MiniJson.Str(p, "m");
        object amt = MiniJson.Get(p, "amt");
        double v = amt is double ? Math.Abs((double)amt) : 0;
        if (string.Equals(m, "Tarjeta", StringComparison.OrdinalIgnoreCase)) card += v;
        else if (m.IndexOf("BIZUM", StringComparison.OrdinalIgnoreCase) >= 0) bizum += v;
        else if (string.Equals(m, "Efectivo", StringComparison.OrdinalIgnoreCase)) cash += v;
        else return false;
      }
      cash = RoundMoney(cash); card = RoundMoney(card); bizum = RoundMoney(bizum);
      if (Math.Abs(cash + card + bizum - rest) > 0.02) { cash = card = bizum = 0; return false; }
      return true;
    }

    /// <summary>
    /// Adds one sale into o. The sale's identity is its uid, else ticket_number, else the bare id.
    /// A key already in have makes the call a no-op, and only the first 120 keys are listed in
    /// o.Keys. A doc_type of "return" sets sign to -1 so that its amounts subtract, and total is
    /// always taken as an absolute value.
    /// </summary>
    public static void AddSalePayParts(ShopTicketSync.DayCashSum o, string json, Dictionary<string, bool> have) {
      if (o == null || string.IsNullOrEmpty(json)) return;
      string uid = JsonStr(json, "uid");
      if (uid.Length == 0) uid = JsonStr(json, "ticket_number");
      if (uid.Length == 0) uid = JsonBare(json, "id");
      if (uid.Length > 0 && have != null) {
        if (have.ContainsKey(uid)) return; // duplicado (p.ej. publish + remota)
        have[uid] = true;
      }
      if (uid.Length > 0 && o.Keys != null && o.Keys.Count < 120) o.Keys.Add(uid);
      string catE = JsonStr(json, "created_at");
      if (catE.Length == 0) catE = JsonStr(json, "createdAt");
      if (catE.Length > 0) { if (string.CompareOrdinal(catE, o.LastAt ?? "") > 0) o.LastAt = catE; }
      // Keys and LastAt are updated before this point, so web sales and sales claimed by
      // WhPendTake still register there but add nothing to the totals or counts.
      if (IsWebSale(json)) return;
      string docType = JsonStr(json, "doc_type"); if (docType.Length == 0) docType = JsonStr(json, "docType");
      int sign = string.Equals(docType, "return", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
      double total = Math.Abs(ParseMoney(JsonBare(json, "total")));
      string pay = JsonStr(json, "payment_method"); if (pay.Length == 0) pay = JsonStr(json, "paymentMethod");
      // When o.WhPendTake returns true it has claimed the sale, and nothing further is added.
      if (o.WhPendTake(pay, sign, total, json)) return;
      // A sale with a vale_issue that is not a return is a voucher sale. Its rest is the full
      // total, and it is tallied under ValeSold instead of turnover.
      bool vale = !string.Equals(docType, "return", StringComparison.OrdinalIgnoreCase) &&
                  JsonStr(json, "vale_issue").Length > 0;
      double vu = Math.Abs(ParseMoney(JsonBare(json, "voucher_used")));
      if (vu <= 0) vu = Math.Abs(ParseMoney(JsonBare(json, "voucherUsed")));
      if (!vale) {
        // For ordinary sales, paying with "Vale" and no voucher_used figure means the voucher
        // covered the whole total. Voucher use is capped at total; for example, total 20 with
        // voucher_used 25 gives vu 20 and rest 0.
        if (string.Equals(pay, "Vale", StringComparison.OrdinalIgnoreCase) && vu <= 0) vu = total;
        if (vu > total) vu = total;
      }
      double rest = vale ? total : RoundMoney(total - vu);
      double cash = 0, card = 0, bizum = 0, credit = 0;
      // The method flags are substring tests, so a combined label can set several of them. The
      // branches below take the first case that applies, trying pay_parts first unless the sale is
      // on credit.
      bool isCredit = pay.IndexOf("Credito", StringComparison.OrdinalIgnoreCase) >= 0;
      bool hasCash = pay.IndexOf("Efectivo", StringComparison.OrdinalIgnoreCase) >= 0;
      bool hasCard = pay.IndexOf("Tarjeta", StringComparison.OrdinalIgnoreCase) >= 0;
      bool hasBizum = pay.IndexOf("BIZUM", StringComparison.OrdinalIgnoreCase) >= 0;
      double sc, sd, sb;
      if (!isCredit && SalePayPartsOf(json, rest, out sc, out sd, out sb)) {
        cash = sc; card = sd; bizum = sb;
      } else if (isCredit) {
        credit = rest;
      } else if (hasCash && hasCard) {
        double paid = Math.Abs(ParseMoney(JsonBare(json, "paid_amount")));
        if (paid <= 0) paid = Math.Abs(ParseMoney(JsonBare(json, "paidAmount")));
        if (paid > rest) paid = rest;
        string sCardPart = JsonBare(json, "paid_card");
        if (sCardPart.Length == 0) sCardPart = JsonBare(json, "paidCard");
        cash = paid;
        if (sCardPart.Length > 0) {
          double c = Math.Abs(ParseMoney(sCardPart));
          if (c > 0.001) { card = c < rest ? c : rest; if (RoundMoney(cash + card) > rest + 0.001) cash = Math.Max(0, RoundMoney(rest - card)); }
          else card = Math.Max(0, RoundMoney(rest - cash));
        } else {
          card = Math.Max(0, RoundMoney(rest - cash));
        }
      } else if (hasCash && hasBizum) {
        double paid = Math.Abs(ParseMoney(JsonBare(json, "paid_amount")));
        if (paid <= 0) paid = Math.Abs(ParseMoney(JsonBare(json, "paidAmount")));
        if (paid > rest) paid = rest;
        cash = paid;
        bizum = Math.Max(0, RoundMoney(rest - cash));
      } else if (hasCard) {
        card = rest;
      } else if (hasBizum) {
        bizum = rest;
      } else if (!string.Equals(pay, "Vale", StringComparison.OrdinalIgnoreCase)) {
        cash = rest;
      }
      // Venta de vale: no cuenta como facturación del turno.
      if (vale) {
        o.ValeSold += total; o.NValeSold++;
      } else { o.N++; o.Turnover += sign * total; }
      // Voucher sales always have sign +1, because vale excludes returns.
      o.Cash += sign * cash; o.Card += sign * card; o.Bizum += sign * bizum;
      o.Voucher += sign * vu;
      o.Credit += sign * credit;
      if (Math.Abs(credit) > 0.001) o.NCredit++;
      bool retFlag = string.Equals(docType, "return", StringComparison.OrdinalIgnoreCase);
      double rMix, rAmt;
      // A sale counts as a return when SaleMixParts parses a mix or doc_type is "return". The
      // amount is the parsed rAmt, or else total.
      bool rParsed = SaleMixParts(json, out rMix, out rAmt);
      if (rParsed || retFlag) {
        o.NReturn++;
        o.ReturnAmt += rParsed ? rAmt : total;
      }
      if (Math.Abs(cash) > 0.001) o.NCash++;
      o.SlvCashTake(sign * cash, json);
      if (Math.Abs(card) > 0.001) o.NCard++;
      if (Math.Abs(bizum) > 0.001) o.NBizum++;
      if (Math.Abs(vu) > 0.001) o.NVoucher++;
    }
    /// <summary>
    /// Serialises a DayCashSum as a flat JSON object, with money fields as two-decimal invariant
    /// strings; a null sum is serialised as a fresh empty DayCashSum. WhPendJson appends between
    /// nValeSold and lastAt, so anything it writes needs its own leading comma.
    /// </summary>
    public static string DayCashJson(ShopTicketSync.DayCashSum o, string ymd) {
      if (o == null) o = new ShopTicketSync.DayCashSum();
      if (ymd == null) ymd = "";
      StringBuilder r = new StringBuilder(256);
      r.Append("{\"ok\":true,\"date\":").Append(JsonQuotePlain(ymd));
      r.Append(",\"n\":").Append(o.N);
      r.Append(",\"turnover\":").Append(MoneyStr(o.Turnover));
      r.Append(",\"cash\":").Append(MoneyStr(o.Cash));
      r.Append(",\"card\":").Append(MoneyStr(o.Card));
      r.Append(",\"bizum\":").Append(MoneyStr(o.Bizum));
      r.Append(",\"voucher\":").Append(MoneyStr(o.Voucher));
      r.Append(",\"nCash\":").Append(o.NCash);
      r.Append(",\"nCard\":").Append(o.NCard);
      r.Append(",\"nBizum\":").Append(o.NBizum);
      r.Append(",\"nVoucher\":").Append(o.NVoucher);
      r.Append(",\"nReturn\":").Append(o.NReturn);
      r.Append(",\"returnAmt\":").Append(MoneyStr(o.ReturnAmt));
      r.Append(",\"credit\":").Append(MoneyStr(o.Credit));
      r.Append(",\"nCredit\":").Append(o.NCredit);
      r.Append(",\"valeSold\":").Append(MoneyStr(o.ValeSold));
      r.Append(",\"nValeSold\":").Append(o.NValeSold);
      o.WhPendJson(r);
      r.Append(",\"lastAt\":").Append(JsonQuotePlain(o.LastAt ?? ""));
      r.Append(",\"keys\":[");
      if (o.Keys != null)
        for (int i = 0; i < o.Keys.Count; i++) {
          if (i > 0) r.Append(',');
          r.Append(JsonQuotePlain(o.Keys[i]));
        }
      r.Append("]}");
      return r.ToString();
    }
    /// <summary>
    /// Rounds to cents with halves away from zero, so 0.125 becomes 0.13 and -0.125 becomes -0.13.
    /// </summary>
    static double RoundMoney(double n) { return Math.Round(n, 2, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Parses with NumberStyles.Any in the invariant culture, so "1,234.5" reads as 1234.5. A
    /// failed parse, NaN or infinity all give 0.
    /// </summary>
    static double ParseMoney(string s) {
      if (string.IsNullOrEmpty(s)) return 0;
      double v;
      if (double.TryParse(s, System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out v)) {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
        return v;
      }
      return 0;
    }
    static string MoneyStr(double n) {
      return RoundMoney(n).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Escapes only backslash, double quote, \n, \r and \t; other characters are copied as they
    /// are. Null gives an empty quoted string.
    /// </summary>
    static string JsonQuotePlain(string s) {
      if (s == null) return "\"\"";
      StringBuilder b = new StringBuilder("\"");
      for (int i = 0; i < s.Length; i++) {
        char c = s[i];
        if (c == '\\' || c == '"') { b.Append('\\').Append(c); continue; }
        if (c == '\n') { b.Append("\\n"); continue; }
        if (c == '\r') { b.Append("\\r"); continue; }
        if (c == '\t') { b.Append("\\t"); continue; }
        b.Append(c);
      }
      return b.Append('"').ToString();
    }
    /// <summary>
    /// Counts the objects in the key array by identity: the uid, else the ticket number from
    /// SaleTopKeys. The "u:" and "h:" prefixes keep the two kinds of key from colliding, and
    /// objects with neither count once each. Example: two objects with uid "a" plus one with no
    /// keys count 2.
    /// </summary>
    public static int CountDistinctSales(byte[] json, string key) {
      if (json == null || string.IsNullOrEmpty(key)) return 0;
      int open = FindArrayOpen(json, key); if (open < 0) return 0;
      HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
      int unk = 0;
      int pos = SkipWs(json, open + 1);
      int guard = 0;
      while (pos < json.Length && guard < 400000) {
        guard++;
        pos = SkipWs(json, pos);
        if (pos >= json.Length || json[pos] == (byte)']') break;
        if (json[pos] == (byte)',') { pos++; continue; }
        if (json[pos] != (byte)'{') break;
        string uid, tnum;
        int end = SaleTopKeys(json, pos, out uid, out tnum);
        if (end < 0) break;
        if (uid.Length > 0) seen.Add("u:" + uid);
        else if (tnum.Length > 0) seen.Add("h:" + tnum);
        else unk++;
        pos = end + 1;
      }
      return seen.Count + unk;
    }
  }
}
