/*
 * Turns product records in a JSON product file into ProdLite index entries, keeps that index and
 * its revision string current, patches stock and discount values in the file in place, and renders
 * products back to JSON. ParseProdSpans records each product's byte offset and length.
 * NoteSpanFile records the file's size and last write time. The in-place patchers work only while
 * the file still has exactly that size and time, then locate bytes through the index under
 * _prodIdxLock. Incoming change lists go through PatchProdLites, which bumps the revision once per
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor {
  public sealed partial class HttpHost {

    /// <summary>
    /// Builds the revision string as index ticks, a dash, then index byte count, e.g. ticks 5 and
    /// 1200 give "5-1200". It reads shared fields without locking, so the caller is expected to
    /// hold _prodIdxLock.
    /// </summary>
    string ProdIdxRevLocked() {
      return _prodIdxTicks.ToString(CultureInfo.InvariantCulture) + "-" + _prodIdxBytes.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts the wanted value bare or in double quotes after trimming, so "\"5-1200\"" matches
    /// "5-1200". An empty or null value on either side never matches.
    /// </summary>
    static bool ProdIdxRevMatch(string want, string rev) {
      if (string.IsNullOrEmpty(want) || string.IsNullOrEmpty(rev)) return false;
      want = want.Trim();
      if (want.Length >= 2 && want[0] == '"' && want[want.Length - 1] == '"') want = want.Substring(1, want.Length - 2);
      return string.Equals(want, rev, StringComparison.Ordinal);
    }

    void TouchProdIdxRevLocked() {
      // Keeps the ticks strictly increasing. If the clock has not moved past the last value, or
      // has gone back, it uses last + 1, so every touch yields a new revision even within one
      // tick.
      long t = DateTime.UtcNow.Ticks;
      if (t <= _prodIdxTicks) t = _prodIdxTicks + 1;
      _prodIdxTicks = t;
    }

    void TouchProdIdxRev() {
      lock (_prodIdxLock) { TouchProdIdxRevLocked(); }
    }

    void PatchProdLites(List<string> products, List<string> stocks, List<string> sales) {
      PatchProdLites(products, stocks, sales, false);
    }

    void PatchProdLites(List<string> products, List<string> stocks, List<string> sales, bool keepNewerStock) {
      // Decided before any work from whether any list has rows. Non-empty input therefore bumps
      // the revision even if no entry actually changed.
      bool changed = (products != null && products.Count > 0)
        || (stocks != null && stocks.Count > 0)
        || (sales != null && sales.Count > 0);
      if (products != null) {
        for (int i = 0; i < products.Count; i++) {
          // Rows flagged as deleted leave the index and every other row is upserted.
          // keepNewerStock is passed through to the upsert.
          if (ProdLiteIsDeleted(products[i])) RemoveProdLiteFromObj(products[i]);
          else UpsertProdLiteFromObj(products[i], keepNewerStock);
        }
      }
      // Stays null when there are no stock rows. Otherwise it collects each stock row's barcode
      // and id, case-insensitively, and is handed to ZsApplySale with every sale.
      HashSet<string> skip = null;
      if (stocks != null) {
        for (int i = 0; i < stocks.Count; i++) {
          UpsertProdLiteFromObj(stocks[i], keepNewerStock);
          if (skip == null) skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          string row = stocks[i];
          string bc = PrinterBridge.JsonStr(row, "barcode");
          string id = ShopTicketSync.JsonBare(row, "id");
          // Stock rows may carry the product key as "id" or as "product_id"; "id" wins when both
          // exist.
          if (id.Length == 0) id = ShopTicketSync.JsonBare(row, "product_id");
          AddProdLiteSkipKey(skip, bc, id);
        }
      }
      // Sales are applied only when HubKind() is not "slave", and only after the stock rows, so
      // the skip set is complete by then.
      if (sales != null && HubKind() != "slave") {
        for (int i = 0; i < sales.Count; i++) ZsApplySale(sales[i], skip);
      }
      if (changed) TouchProdIdxRev();
    }

    // 大文件多线程解析（每批 256 条）
    static ProdLite[] ParseProdSpans(byte[] data, List<int> starts, List<int> ends) {
      // starts and ends are parallel lists of inclusive byte offsets, one pair per JSON object.
      // Worker count is ProcessorCount - 1, capped at 4, so 8 cores give 4 workers. With fewer
      // than 2 workers or fewer than 2000 spans, parsing stays on the calling thread.
      int n = starts.Count;
      ProdLite[] res = new ProdLite[n];
      int workers = Environment.ProcessorCount - 1;
      if (workers > 4) workers = 4;
      if (workers < 2 || n < 2000) {
        for (int i = 0; i < n; i++) res[i] = ParseProdSpan(data, starts[i], ends[i]);
        return res;
      }
      int[] st = starts.ToArray();
      int[] en = ends.ToArray();
      // Shared cursor for claiming blocks of 256 spans. Interlocked.Add returns the new value, so
      // the first claim gives 255 - 256 + 1 = 0 (spans 0..255) and the next gives 256..511. Each
      // index is written by exactly one thread, so res needs no lock.
      int next = -1;
      Exception fail = null;
      Thread[] threads = new Thread[workers];
      ThreadStart work = () => {
        try {
          while (true) {
            int from = Interlocked.Add(ref next, 256) - 256 + 1;
            // A thread stops once its claimed start is past the end; the last block is cut short
            // by Math.Min.
            if (from >= n) break;
            int to = Math.Min(n, from + 256);
            for (int k = from; k < to; k++) res[k] = ParseProdSpan(data, st[k], en[k]);
          }
        } catch (Exception ex) {
          // Keeps the last exception seen by any worker. The other workers keep going, and the
          // exception is rethrown on the caller's thread only after every thread has joined.
          fail = ex;
        }
      };
      for (int t = 0; t < workers; t++) {
        threads[t] = new Thread(work);
        // Background threads do not keep the process alive, and lower priority leaves the CPU to
        // request handling while a large file is parsed.
        threads[t].IsBackground = true;
        threads[t].Priority = ThreadPriority.BelowNormal;
        threads[t].Name = "TORRELOR-PROD-PARSE";
        threads[t].Start();
      }
      for (int t = 0; t < workers; t++) threads[t].Join();
      if (fail != null) throw fail;
      return res;
    }

    static ProdLite ParseProdSpan(byte[] data, int start, int end) {
      // end is inclusive, hence the + 1. Any object whose text contains a "ticket_number" key is
      // not treated as a product and yields null.
      string obj = Encoding.UTF8.GetString(data, start, end - start + 1);
      if (obj.IndexOf("\"ticket_number\"", StringComparison.OrdinalIgnoreCase) >= 0) return null;
      ProdLite p = ParseProdLite(obj);
      if (p == null) return null;
      // FileOff and FileLen are what TryPatchAbsStocks and TryPatchDiscountSpan later use to find
      // these exact bytes in the file.
      p.FileOff = start;
      p.FileLen = end - start + 1;
      return p;
    }

    static ProdLite ParseProdLite(string obj) {
      if (string.IsNullOrEmpty(obj)) return null;
      ProdLite p = new ProdLite();
      int id;
      // A missing or non-numeric id leaves Id at 0.
      int.TryParse(ShopTicketSync.JsonBare(obj, "id"), out id);
      p.Id = id;
      p.Barcode = PrinterBridge.JsonStr(obj, "barcode");
      p.Name = PrinterBridge.JsonStr(obj, "name");
      // The display name falls back from "name" to "name_es" to "name_zh". NameZh and NameEs below
      // each accept the camelCase or the underscore key.
      if (p.Name.Length == 0) p.Name = PrinterBridge.JsonStr(obj, "name_es");
      if (p.Name.Length == 0) p.Name = PrinterBridge.JsonStr(obj, "name_zh");
      p.NameZh = PrinterBridge.JsonStr(obj, "nameZh");
      if (p.NameZh.Length == 0) p.NameZh = PrinterBridge.JsonStr(obj, "name_zh");
      p.NameEs = PrinterBridge.JsonStr(obj, "nameEs");
      if (p.NameEs.Length == 0) p.NameEs = PrinterBridge.JsonStr(obj, "name_es");
      p.ShortCode = PrinterBridge.JsonStr(obj, "shortCode");
      p.Uid = PrinterBridge.JsonStr(obj, "uid");
      p.Supplier = PrinterBridge.JsonStr(obj, "supplier");
      p.Category = PrinterBridge.JsonStr(obj, "category");
      p.Sub = PrinterBridge.JsonStr(obj, "subcategory");
      p.Image = PrinterBridge.JsonStr(obj, "image");
      // Inline data URIs are dropped when the image value starts with "data:image"; other image
      // values are kept.
      if (p.Image.IndexOf("data:image", StringComparison.OrdinalIgnoreCase) == 0) p.Image = "";
      p.Price = ParseNum(JsonNumber(obj, "price"));
      p.Cost = ParseNum(JsonNumber(obj, "cost"));
      string shop = JsonNumber(obj, "stockShop");
      string stock = JsonNumber(obj, "stock");
      // Shop stock is read from "stockShop", or from the plain "stock" key when stockShop has no
      // numeric value.
      p.StockShop = ParseNum(shop.Length > 0 ? shop : stock);
      p.StockWh = ParseNum(JsonNumber(obj, "stockWarehouse"));
      p.StockUpdatedAt = PrinterBridge.JsonStr(obj, "stockUpdatedAt");
      p.MinStock = ParseNum(JsonNumber(obj, "minStock"));
      p.ShopBin = PrinterBridge.JsonStr(obj, "shopBin");
      p.WhBin = PrinterBridge.JsonStr(obj, "warehouseBin");
      string max = JsonNumber(obj, "maxStock");
      // maxStock has three outcomes. A number sets HasMaxStock. A present key without a number,
      // such as null, forces 0 and false. A missing key leaves the ProdLite defaults.
      if (max.Length > 0) {
        p.MaxStock = ParseNum(max);
        p.HasMaxStock = true;
      } else if (JsonHasField(obj, "maxStock")) {
        p.MaxStock = 0d;
        p.HasMaxStock = false;
      }
      p.PackQty = ParsePackQty(JsonNumber(obj, "packQty"));
      p.Discount = ParseNum(JsonNumber(obj, "discount"));
      int scanQty;
      int.TryParse(JsonNumber(obj, "scanQty"), out scanQty);
      p.ScanQty = scanQty;
      string noDisc = ShopTicketSync.JsonBare(obj, "noDiscount");
      p.NoDiscount = noDisc == "true" || noDisc == "1";
      p.CreatedAt = PrinterBridge.JsonStr(obj, "createdAt");
      p.DupBarcode = JsonFlagTrue(obj, "dupBarcode");
      p.Codes = ParseCodesJson(obj, p.Barcode);
      p.NetQty = ParseNum(JsonNumber(obj, "netQty"));
      p.NetUnit = PrinterBridge.JsonStr(obj, "netUnit");
      // Net quantity and unit are kept only as a pair with a positive quantity. A NaN quantity
      // also fails !(>0), so both reset to 0 and "".
      if (!(p.NetQty > 0d) || p.NetUnit.Length == 0) {
        p.NetQty = 0d;
        p.NetUnit = "";
      }
      p.Zones = ZnParse(obj);
      // An object with no barcode, no positive id and no name is rejected as not a product.
      if (p.Barcode.Length == 0 && p.Id <= 0 && p.Name.Length == 0) return null;
      return p;
    }

    void NoteSpanFile(string file) {
      // Records the file's size and write time that the in-place patchers compare against. If the
      // file cannot be read, _spanBytes becomes -1, which no real file length equals, so in-place
      // patching stays off until the next successful note. A quick save is scheduled either way.
      try {
        FileInfo fi = new FileInfo(file);
        fi.Refresh();
        _spanBytes = fi.Length;
        _spanTicks = fi.LastWriteTimeUtc.Ticks;
      } catch {
        _spanBytes = -1;
      }
      ScheduleProdQuickSave();
    }

    static void AddSpanExtra(List<KeyValuePair<string, long[]>> extras, byte[] data, int start, int end) {
      // All entries share one long[] { start, end } array with an inclusive end. The "" key marks
      // the span itself. Barcode and shortCode keys are lower-cased with "b:" and "s:" prefixes,
      // and ids go under "i:" unless the id is "0".
      long[] span = new long[] { start, end };
      extras.Add(new KeyValuePair<string, long[]>("", span));
      string bc = QuickByteStr(data, start, end, "barcode");
      if (bc.Length > 0) extras.Add(new KeyValuePair<string, long[]>("b:" + bc.ToLowerInvariant(), span));
      string sc = QuickByteStr(data, start, end, "shortCode");
      if (sc.Length > 0) extras.Add(new KeyValuePair<string, long[]>("s:" + sc.ToLowerInvariant(), span));
      string id = QuickByteBare(data, start, end, "id");
      if (id.Length > 0 && id != "0") extras.Add(new KeyValuePair<string, long[]>("i:" + id, span));
      AddSpanExtraCodes(extras, data, start, end, span);
    }

    ProdLite FindSpanProd(string barcode, string id) {
      // Looks up by id first and falls back to barcode. The id "0" is ignored, and either
      // dictionary may still be null.
      lock (_prodIdxLock) {
        ProdLite p = null;
        if (!string.IsNullOrEmpty(id) && id != "0" && _prodById != null) _prodById.TryGetValue(id, out p);
        if (p == null && !string.IsNullOrEmpty(barcode) && _prodByBc != null) _prodByBc.TryGetValue(barcode, out p);
        return p;
      }
    }

    // 原地改写库存：全部校验通过才写盘
    bool TryPatchAbsStocks(string file, List<string> stocks) {
      // This is all-or-nothing. Every row is located, read, patched and verified in memory first,
      // and any failure returns false before a byte is written. The file must still have the size
      // and write time recorded by NoteSpanFile, otherwise the stored offsets cannot be relied on.
      if (!_prodIdxReady || stocks == null || stocks.Count == 0) return false;
      FileInfo fi;
      try { fi = new FileInfo(file); } catch { return false; }
      if (fi.Length != _spanBytes || fi.LastWriteTimeUtc.Ticks != _spanTicks) return false;
      // Offsets are held as int, so files larger than int.MaxValue are refused.
      if (fi.Length > int.MaxValue) return false;
      int n = stocks.Count;
      int[] offs = new int[n];
      byte[][] patched = new byte[n][];
      FileStream fs = null;
      try {
        // FileShare.Read lets other readers open the file but blocks other writers while it is
        // patched.
        fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        for (int i = 0; i < n; i++) {
          string row = stocks[i];
          if (string.IsNullOrEmpty(row)) return false;
          string id = ShopTicketSync.JsonBare(row, "id");
          // The id may be written bare or as a quoted string.
          if (id.Length == 0) id = ShopTicketSync.JsonStr(row, "id");
          string bc = PrinterBridge.JsonStr(row, "barcode");
          string shop = ShopTicketSync.JsonBare(row, "stockShop");
          if (shop.Length == 0) shop = ShopTicketSync.JsonBare(row, "stock");
          string wh = ShopTicketSync.JsonBare(row, "stockWarehouse");
          ProdLite p = FindSpanProd(bc, id);
          // A span under 2 bytes cannot hold even "{}". A span that runs past the current file
          // length means the offsets are stale.
          if (p == null || p.FileOff < 0 || p.FileLen < 2) return false;
          if ((long)p.FileOff + (long)p.FileLen > fi.Length) return false;
          byte[] buf = new byte[p.FileLen];
          fs.Position = p.FileOff;
          int got = 0;
          while (got < buf.Length) {
            int r = fs.Read(buf, got, buf.Length - got);
            if (r <= 0) return false;
            got += r;
          }
          if (buf[0] != '{') return false;
          // Confirms the bytes at the stored offset still belong to this product before anything
          // is changed.
          if (!SpanIsProduct(buf, p)) return false;
          byte[] nb = ShopTicketSync.PatchObjectAbsStock(buf, shop, wh);
          // The patched object must keep the exact byte length, so the offsets of every other
          // product in the file stay valid.
          if (nb == null || nb.Length != buf.Length) return false;
          string check = ReadSpanNumber(nb, "stockShop");
          if (check.Length == 0) check = ReadSpanNumber(nb, "stock");
          // Verification compares text. The shop value read back from the patched bytes must equal
          // the requested string exactly, so "5" and "5.0" count as different.
          if (check != shop) return false;
          offs[i] = p.FileOff;
          patched[i] = nb;
        }
        // Writes happen only after all rows have passed.
        for (int i = 0; i < n; i++) {
          fs.Position = offs[i];
          fs.Write(patched[i], 0, patched[i].Length);
        }
        fs.Flush();
      } catch {
        return false;
      } finally {
        if (fs != null) fs.Close();
      }
      // A failure here is ignored and the patch still reports success.
      try { NoteSpanFileInPlace(file); } catch { }
      return true;
    }

    string TryPatchDiscountSpan(string file, string barcode, string discountS) {
      // Returns the patched object's JSON text, or null when nothing was written. Unlike the stock
      // patch, the lookup is by barcode only.
      if (!_prodIdxReady || string.IsNullOrEmpty(barcode)) return null;
      FileInfo fi;
      try { fi = new FileInfo(file); } catch { return null; }
      if (fi.Length != _spanBytes || fi.LastWriteTimeUtc.Ticks != _spanTicks) return null;
      ProdLite p = FindSpanProd(barcode, "");
      if (p == null || p.FileOff < 0 || p.FileLen < 2) return null;
      if ((long)p.FileOff + (long)p.FileLen > fi.Length) return null;
      FileStream fs = null;
      try {
        fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        byte[] buf = new byte[p.FileLen];
        fs.Position = p.FileOff;
        int got = 0;
        while (got < buf.Length) {
          int r = fs.Read(buf, got, buf.Length - got);
          if (r <= 0) return null;
          got += r;
        }
        if (buf[0] != '{') return null;
        if (!SpanIsProduct(buf, p)) return null;
        string obj = Encoding.UTF8.GetString(buf);
        string noDisc = ShopTicketSync.JsonBare(obj, "noDiscount");
        // A product flagged noDiscount always gets discount "0", whatever was requested.
        if (noDisc == "true" || noDisc == "1") discountS = "0";
        int endIdx = buf.Length - 1;
        // endIdx starts at the object's last byte and is carried by ref through both patch calls,
        // so the second call sees where the object ends after the first one.
        byte[] nb = ShopTicketSync.PatchObjectNumber(buf, "discount", discountS, ref endIdx);
        string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        nb = ShopTicketSync.PatchObjectString(nb, "updatedAt", now, ref endIdx);
        // As with stock, the object must keep its byte length and the discount must read back as
        // exactly the requested text.
        if (nb == null || nb.Length != buf.Length) return null;
        string check = ReadSpanNumber(nb, "discount");
        if (check != discountS) return null;
        fs.Position = p.FileOff;
        fs.Write(nb, 0, nb.Length);
        fs.Flush();
        // The stream is closed before NoteSpanFileInPlace reads the file's new state. Setting fs
        // to null keeps the finally block from closing it a second time.
        fs.Close();
        fs = null;
        try { NoteSpanFileInPlace(file); } catch { }
        return Encoding.UTF8.GetString(nb);
      } catch {
        return null;
      } finally {
        if (fs != null) fs.Close();
      }
    }

    static bool SpanIsProduct(byte[] obj, ProdLite p) {
      // Callers have already checked the opening '{'; here the span must also end with '}'. A
      // positive Id must match the span's id text exactly. Otherwise the barcode is compared
      // case-insensitively, and a span with neither id nor barcode fails.
      if (obj == null || p == null || obj.Length < 2 || obj[obj.Length - 1] != '}') return false;
      string id = QuickByteBare(obj, 0, obj.Length - 1, "id");
      if (p.Id > 0) return id == p.Id.ToString(CultureInfo.InvariantCulture);
      string bc = QuickByteStr(obj, 0, obj.Length - 1, "barcode");
      if (bc.Length > 0) return string.Equals(bc, p.Barcode ?? "", StringComparison.OrdinalIgnoreCase);
      return false;
    }

    static string ReadSpanNumber(byte[] d, string key) {
      if (d == null) return "";
      // The key is lower-cased before QuickKeyValStart searches the bytes.
      int i = QuickKeyValStart(d, 0, d.Length, key.ToLowerInvariant());
      if (i < 0) return "";
      int start = i;
      // Reads an optional minus sign, then digits and dots, so "stock":-3.5, gives "-3.5". A value
      // with no digits, such as null or a quoted string, gives "".
      if (d[i] == '-') i++;
      int digits = i;
      while (i < d.Length && ((d[i] >= '0' && d[i] <= '9') || d[i] == '.')) i++;
      if (i == digits) return "";
      return Encoding.ASCII.GetString(d, start, i - start);
    }

    static string NumInv(double n) {
      // Values within 1e-7 of a whole number print as integers, so 5.00000001 gives "5". Other
      // values use SmQty.Num when SmQty.On; otherwise they get up to two decimals, so 1.236 gives
      // "1.24" and 2.5 gives "2.5".
      if (Math.Abs(n - Math.Truncate(n)) < 1e-07) return ((long)n).ToString(CultureInfo.InvariantCulture);
      if (SmQty.On) return SmQty.Num(n);
      return n.ToString("0.##", CultureInfo.InvariantCulture);
    }

    List<string> UnionLiveStockRows(List<string> recent, List<string> live) {
      List<string> rows = new List<string>();
      if (recent != null) {
        for (int i = 0; i < recent.Count; i++) {
          if (!string.IsNullOrEmpty(recent[i])) rows.Add(recent[i]);
        }
      }
      // With no live rows, the non-empty recent rows still go through the same index-stock and
      // code-stamp steps as the merged result.
      if (live == null || live.Count == 0) return CodeStockStampRows(RowsWithIndexStock(rows));
      LiveKeyIndex idx = new LiveKeyIndex();
      LiveKeyRebuild(idx, rows);
      bool replaced = false;
      // Walks live rows from last to first. A row that LiveKeyFind matches replaces the existing
      // row in place, so among live rows for one product the earliest ends up kept. For live [A1,
      // B, A2], A2 is added, B is added, then A1 replaces A2.
      for (int i = live.Count - 1; i >= 0; i--) {
        string row = live[i];
        if (string.IsNullOrEmpty(row)) continue;
        int at = LiveKeyFind(idx, rows, row);
        if (at < 0) {
          rows.Add(row);
          LiveKeyAdd(idx, row);
        } else {
          LiveKeyRemove(idx, rows[at]);
          rows[at] = row;
          LiveKeyAdd(idx, row);
          replaced = true;
        }
      }
      // A replacement can leave two rows that LiveKeyFind matches to each other. This pass keeps
      // the first of each, in order.
      if (replaced) {
        List<string> uniq = new List<string>(rows.Count);
        LiveKeyIndex uidx = new LiveKeyIndex();
        uidx.Dirty = false;
        for (int i = 0; i < rows.Count; i++) {
          if (LiveKeyFind(uidx, uniq, rows[i]) < 0) {
            uniq.Add(rows[i]);
            LiveKeyAdd(uidx, rows[i]);
          }
        }
        rows = uniq;
      }
      return CodeStockStampRows(RowsWithIndexStock(rows));
    }

    string ProdLiteStockPatchJson(ProdLite p) {
      // Minimal stock object with "stock" and "stockShop" both set to the shop quantity, e.g.
      // {"id":7,"barcode":"123","stock":4,"stockShop":4,"stockWarehouse":0}.
      if (p == null) return "";
      StringBuilder sb = new StringBuilder();
      sb.Append("{\"id\":").Append(p.Id);
      sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode));
      sb.Append(",\"stock\":").Append(NumInv(p.StockShop));
      sb.Append(",\"stockShop\":").Append(NumInv(p.StockShop));
      sb.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
      sb.Append('}');
      return sb.ToString();
    }

    static bool StockQtyDiffers(string row, double shop) {
      // A row with no numeric shop stock always counts as different. Otherwise values closer than
      // 1e-7 are treated as equal.
      string s = JsonNumber(row, "stockShop");
      if (s.Length == 0) s = JsonNumber(row, "stock");
      if (s.Length == 0) return true;
      return Math.Abs(ParseNum(s) - shop) >= 1e-07;
    }

    // 售出商品的最新库存补进 stocks（新增最多 200 条）
    void AppendSaleItemStocks(List<string> stocks, string salesJson) {
      // Mutates stocks in place. A malformed sales payload, or a malformed single sale, is skipped
      // without error. Each item is looked up by barcode and by product_id, falling back to id.
      if (stocks == null || string.IsNullOrEmpty(salesJson)) return;
      List<string> sales;
      try {
        sales = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(salesJson), "sales");
      } catch {
        return;
      }
      if (sales == null || sales.Count == 0) return;
      int added = 0;
      for (int s = 0; s < sales.Count; s++) {
        List<string> items;
        try {
          items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sales[s]), "items");
        } catch {
          continue;
        }
        if (items == null) continue;
        for (int i = 0; i < items.Count; i++) {
          string item = items[i];
          string bc = PrinterBridge.JsonStr(item, "barcode");
          string id = ShopTicketSync.JsonBare(item, "product_id");
          if (id.Length == 0) id = ShopTicketSync.JsonBare(item, "id");
          if (bc.Length == 0 && (id.Length == 0 || id == "0")) continue;
          ProdLite p;
          // Matching is a linear scan of stocks for each item, so cost grows with items times
          // stock rows.
          lock (_prodIdxLock) { p = FindProdLiteLocked(bc, id); }
          if (p == null) continue;
          string patch = ProdLiteStockPatchJson(p);
          int at = -1;
          for (int k = 0; k < stocks.Count; k++) {
            if (SameLiveProduct(stocks[k], patch)) { at = k; break; }
          }
          // An existing row is replaced only when its shop quantity differs. Later rows for the
          // same product are removed, so one row per product remains.
          if (at >= 0) {
            if (StockQtyDiffers(stocks[at], p.StockShop)) stocks[at] = patch;
            for (int k = stocks.Count - 1; k > at; k--) {
              if (SameLiveProduct(stocks[k], patch)) stocks.RemoveAt(k);
            }
          } else if (added < 200) {
            stocks.Add(patch);
            added++;
          }
        }
      }
    }

    string ProdLiteObjectJson(ProdLite p) {
      // Writes the full product object. maxStock, packQty, the net pair, warehouseBin, image,
      // shortCode, a non-zero discount, noDiscount, scanQty above 1 and createdAt are written only
      // when set. nameEs falls back to Name.
      if (p == null) return "{}";
      StringBuilder sb = new StringBuilder();
      sb.Append("{\"id\":").Append(p.Id);
      sb.Append(",\"name\":").Append(PrinterBridge.JsonQuote(p.Name));
      sb.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(p.NameZh));
      sb.Append(",\"nameEs\":").Append(PrinterBridge.JsonQuote(p.NameEs.Length > 0 ? p.NameEs : p.Name));
      sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode));
      sb.Append(",\"price\":").Append(NumInv(p.Price));
      sb.Append(",\"cost\":").Append(NumInv(p.Cost));
      sb.Append(",\"stock\":").Append(NumInv(p.StockShop));
      sb.Append(",\"stockShop\":").Append(NumInv(p.StockShop));
      sb.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
      sb.Append(",\"minStock\":").Append(NumInv(p.MinStock));
      if (p.HasMaxStock) sb.Append(",\"maxStock\":").Append(NumInv(p.MaxStock));
      if (p.PackQty > 0) sb.Append(",\"packQty\":").Append(p.PackQty.ToString(CultureInfo.InvariantCulture));
      if (p.NetQty > 0d && !string.IsNullOrEmpty(p.NetUnit)) {
        sb.Append(",\"netQty\":").Append(NumInv(p.NetQty)).Append(",\"netUnit\":").Append(PrinterBridge.JsonQuote(p.NetUnit));
      }
      sb.Append(",\"shopBin\":").Append(PrinterBridge.JsonQuote(p.ShopBin ?? ""));
      if (!string.IsNullOrEmpty(p.WhBin)) sb.Append(",\"warehouseBin\":").Append(PrinterBridge.JsonQuote(p.WhBin));
      sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(p.Uid));
      sb.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(p.Supplier));
      sb.Append(",\"category\":").Append(PrinterBridge.JsonQuote(p.Category));
      sb.Append(",\"subcategory\":").Append(PrinterBridge.JsonQuote(p.Sub));
      if (p.Image.Length > 0) sb.Append(",\"image\":").Append(PrinterBridge.JsonQuote(p.Image));
      if (p.ShortCode.Length > 0) sb.Append(",\"shortCode\":").Append(PrinterBridge.JsonQuote(p.ShortCode));
      if (p.Discount != 0d) sb.Append(",\"discount\":").Append(NumInv(p.Discount));
      if (p.NoDiscount) sb.Append(",\"noDiscount\":true");
      if (p.ScanQty > 1) sb.Append(",\"scanQty\":").Append(p.ScanQty);
      if (p.CreatedAt != null && p.CreatedAt.Length > 0) sb.Append(",\"createdAt\":").Append(PrinterBridge.JsonQuote(p.CreatedAt));
      sb.Append(ProdCodesJsonPart(p));
      sb.Append(ZnJsonPart(p));
      sb.Append(CodeStockJsonPart(p));
      // dupBarcode comes from the current InDupGroup result, not from the DupBarcode value parsed
      // from the file.
      if (InDupGroup(p)) sb.Append(",\"dupBarcode\":true");
      sb.Append('}');
      return sb.ToString();
    }

    string ProdLiteApiJson(ProdLite p, bool wrapOk) {
      // p must not be null, since it is read straight away. The name prefers NameEs, then Name,
      // then NameZh. Unlike the full object, discount is always written here.
      string name = p.NameEs.Length > 0 ? p.NameEs : p.Name;
      if (name.Length == 0) name = p.NameZh;
      StringBuilder sb = new StringBuilder();
      // With wrapOk the response also carries "ok":true, LbJsonPart and BcGroupMatchesJson. The
      // nested "product" repeats the full object, so several fields appear twice.
      if (wrapOk) sb.Append("{\"ok\":true");
      else sb.Append('{');
      if (wrapOk) sb.Append(',');
      sb.Append("\"name\":").Append(PrinterBridge.JsonQuote(name));
      sb.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(p.NameZh));
      sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode));
      if (p.ShortCode != null && p.ShortCode.Length > 0) sb.Append(",\"shortCode\":").Append(PrinterBridge.JsonQuote(p.ShortCode));
      sb.Append(",\"price\":").Append(NumInv(p.Price));
      sb.Append(",\"cost\":").Append(NumInv(p.Cost));
      sb.Append(",\"stock\":").Append(NumInv(p.StockShop));
      sb.Append(",\"stockShop\":").Append(NumInv(p.StockShop));
      sb.Append(",\"minStock\":").Append(NumInv(p.MinStock));
      if (p.HasMaxStock) sb.Append(",\"maxStock\":").Append(NumInv(p.MaxStock));
      if (p.PackQty > 0) sb.Append(",\"packQty\":").Append(p.PackQty.ToString(CultureInfo.InvariantCulture));
      sb.Append(",\"shopBin\":").Append(PrinterBridge.JsonQuote(p.ShopBin ?? ""));
      sb.Append(",\"id\":").Append(p.Id);
      sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(p.Uid));
      sb.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(p.Supplier));
      sb.Append(",\"discount\":").Append(NumInv(p.Discount));
      if (p.NoDiscount) sb.Append(",\"noDiscount\":true");
      if (p.NetQty > 0d && !string.IsNullOrEmpty(p.NetUnit)) {
        sb.Append(",\"netQty\":").Append(NumInv(p.NetQty)).Append(",\"netUnit\":").Append(PrinterBridge.JsonQuote(p.NetUnit));
      }
      if (wrapOk) sb.Append(LbJsonPart(p));
      sb.Append(",\"product\":").Append(ProdLiteObjectJson(p));
      if (wrapOk) sb.Append(BcGroupMatchesJson(p));
      sb.Append('}');
      return sb.ToString();
    }
  }
}
