/*
 * Voids a recorded purchase, undoes its latest fix, and tags raw purchase rows with void or fix
 * status. PoVoidOp builds one PvRow per item with PvRows and summarises them with PvPlanJson for a
 * preview. On confirmation it pushes the reversing stock and cost/price changes through PvIngest
 * into the in-process ingest handler. Only then does it rewrite the purchase record, append a void
 * entry and write a line to purchase-voids.jsonl. PvIdxLoadLocked and PoFixIdxLoadLocked lazily
 * build lookups from those side logs under _purchaseLogLock, and PvMarkList and PoFixMarkList use
 * them to extend row JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace SyraLor {
 public sealed partial class HttpHost {
  // -- Pirkimo panaikinimas (2026-07-12) kai krauta ne ta --

  struct PvRow {
   /// <summary>
   /// One purchase line as planned for voiding. Because it is a struct, PvRows fills a local copy
   /// and then adds it, and the foreach loops in later methods only read copies.
   /// </summary>
   public int I;         // rows[] indeksas (stock-add Id taip pat panaudojamas nuo jo)
   public string Bc, Name;
   public int PId;
   public string PUid;
   public bool Found, IsNew, Wh;
   public double Qty;    // zenklas kaip rows[].qty: >0 priemimas, <0 isdavimas
   public double ItemCost, ItemPrice, FinalPrice, OldCost, OldPrice, NowCost, NowPrice;
   /// <summary>
   /// Current stock: the shop figure from PfItem, replaced by the warehouse figure when Wh is set
   /// and the product is in the index.
   /// </summary>
   public double Now;
   public double After;  // po void turi likti
   public double Taken;  // po kiek faktiskai keisis
   /// <summary>
   /// The part of Qty that current stock cannot cover. For example, Now 3 and Qty 5 give After 0,
   /// Taken 3 and Short 2.
   /// </summary>
   public double Short;
   /// <summary>
   /// Each status is one of missing, new, noold, same, later, changed or ok. Only ok lets SetCost
   /// or SetPrice take the caller's wish.
   /// </summary>
   public string CostSt, PriceSt, Later;
   public bool SetCost, SetPrice;
  }

  /// <summary>
  /// Null becomes NaN. A string is trimmed, loses the euro sign, has its comma turned into a dot
  /// and is parsed invariantly, so " 1,50€" gives 1.5, while an empty or unparsable string gives
  /// NaN. Any other object goes to WsD.
  /// </summary>
  static double PvNum(object v) {
   if (v == null) return double.NaN;
   if (v is string) {
    string s = ((string)v).Trim().Replace("\u20ac", "").Replace(',', '.');
    double z; return (s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out z)) ? z : double.NaN;
   }
   return WsD(v);
  }
  /// <summary>
  /// True when both values are within just over half a cent of each other; a NaN on either side is
  /// never treated as the same.
  /// </summary>
  static bool PvSame(double a, double b) { return !double.IsNaN(a) && !double.IsNaN(b) && Math.Abs(a - b) < 0.0051; }
  /// <summary>
  /// Pairs the record's items with PoFixItems by index and stops at the shorter list. A
  /// non-dictionary item yields a placeholder row with empty strings and zero quantity, which the
  /// plan, the ingest and the void entry all skip.
  /// </summary>
  List<PvRow> PvRows(string file, Dictionary<string, object> rec, string uid, string id, bool wantCost, bool wantPrice) {
   List<object> items = WsArr(WsGet(rec, "items"));
   List<PfItem> pf = PoFixItems(file, rec, uid, id);
   List<PvRow> list = new List<PvRow>();
   // Held for the whole pass so every _prodById lookup sees the same product index.
   lock (_prodIdxLock) {
    for (int i = 0; i < items.Count && i < pf.Count; i++) {
     Dictionary<string, object> m = items[i] as Dictionary<string, object>;
     PfItem f = pf[i];
     PvRow r = new PvRow(); r.I = i;
     if (m == null) { r.Bc = ""; r.Name = ""; r.Later = ""; r.PUid = ""; list.Add(r); continue; }
     r.Bc = f.Bc; r.Name = f.Name; r.Found = f.Found; r.PId = f.PId; r.PUid = f.PUid; r.Later = f.Later ?? "";
     r.Qty = Math.Round(WsNum(m, "qty"), 3);
     r.IsNew = WsBool(m, "isNew") || WsNum(m, "isNew") > 0;
     r.Wh = WsBool(m, "wh") || WsNum(m, "wh") > 0;
     r.ItemCost = PvNum(WsGet(m, "cost")); r.OldCost = PvNum(WsGet(m, "oldCost"));
     r.ItemPrice = PvNum(WsGet(m, "price")); r.FinalPrice = PvNum(WsGet(m, "finalPrice")); r.OldPrice = PvNum(WsGet(m, "oldPrice"));
     r.NowCost = f.NowCost; r.Now = f.NowStock;
     ProdLite pr;
     // Price and warehouse stock come only from the product index. If the product is absent there,
     // NowPrice stays 0 and Now keeps the shop stock.
     if (f.Found && _prodById != null && _prodById.TryGetValue(f.PId.ToString(CultureInfo.InvariantCulture), out pr) && pr != null) {
      r.NowPrice = pr.Price;
      if (r.Wh) r.Now = pr.StockWh;
     }
     // With Now 10 and Qty 4 this gives After 6 and Taken 4. An issue row with Qty -2 gives After
     // 12 and Taken -2. Rows with no quantity, or unfound rows, keep After equal to Now.
     if (Math.Abs(r.Qty) > CodeEps && r.Found) {
      double raw = r.Now - r.Qty;
      r.After = raw > 0 ? raw : 0;
      r.Short = raw < 0 ? (-raw) : 0;
      r.Taken = Math.Round(r.Now - r.After, 3);
     } else { r.After = r.Now; r.Taken = 0; }
     // The first matching branch wins. same means the cost is already back at the old value, later
     // means a later fix exists, and changed means the current cost no longer equals what this
     // purchase set.
     if (!r.Found) r.CostSt = "missing";
     else if (r.IsNew) r.CostSt = "new";
     else if (double.IsNaN(r.OldCost)) r.CostSt = "noold";
     else if (PvSame(r.OldCost, r.NowCost)) r.CostSt = "same";
     else if (r.Later.Length > 0) r.CostSt = "later";
     else if (!double.IsNaN(r.ItemCost) && !PvSame(r.ItemCost, r.NowCost)) r.CostSt = "changed";
     else { r.CostSt = "ok"; r.SetCost = wantCost; }
     // The final price, when present, outranks the plain item price as the value the purchase set.
     double newPrice = !double.IsNaN(r.FinalPrice) ? r.FinalPrice : r.ItemPrice;
     if (!r.Found) r.PriceSt = "missing";
     else if (r.IsNew) r.PriceSt = "new";
     else if (double.IsNaN(r.OldPrice) || !(r.OldPrice > 0)) r.PriceSt = "noold";
     else if (PvSame(r.OldPrice, r.NowPrice)) r.PriceSt = "same";
     else if (r.Later.Length > 0) r.PriceSt = "later";
     else if (newPrice > 0 && !PvSame(newPrice, r.NowPrice)) r.PriceSt = "changed";
     else { r.PriceSt = "ok"; r.SetPrice = wantPrice; }
     list.Add(r);
    }
   }
   return list;
  }
  /// <summary>
  /// Returns a JSON fragment without outer braces, so callers splice it into their own objects;
  /// PoVoidOp wraps it in braces to parse it.
  /// </summary>
  static string PvPlanJson(List<PvRow> list, bool wantCost, bool wantPrice) {
   StringBuilder sb = new StringBuilder();
   double pcs = 0, shortQ = 0, qtyIn = 0;
   int shortN = 0, newN = 0, missN = 0, costN = 0, costSkip = 0, priceN = 0, priceSkip = 0;
   sb.Append("\"rows\":[");
   bool first = true;
   foreach (PvRow r in list) {
    // Skips placeholder rows that have no barcode, no name and no quantity.
    if (r.Bc.Length == 0 && r.Name.Length == 0 && Math.Abs(r.Qty) < CodeEps) continue;
    if (!first) sb.Append(',');
    first = false;
    // qtyIn sums the signed purchase quantities, while pcs sums only what would actually change.
    qtyIn += r.Qty;
    pcs += r.Taken;
    if (r.Short > CodeEps) { shortQ += r.Short; shortN++; }
    if (r.IsNew) newN++;
    if (!r.Found) missN++;
    // Rows blocked by later or changed count as skipped. Rows that are missing, new, noold or same
    // count in neither total.
    if (r.CostSt == "ok") costN++; else if (r.CostSt == "later" || r.CostSt == "changed") costSkip++;
    if (r.PriceSt == "ok") priceN++; else if (r.PriceSt == "later" || r.PriceSt == "changed") priceSkip++;
    sb.Append("{\"i\":").Append(r.I).Append(",\"bc\":").Append(JsonQuote(r.Bc)).Append(",\"name\":").Append(JsonQuote(r.Name))
      .Append(",\"pid\":").Append(r.PId).Append(",\"found\":").Append(r.Found ? "true" : "false")
      .Append(",\"qty\":").Append(NumInv(r.Qty))
      .Append(",\"now\":").Append(NumInv(r.Now)).Append(",\"after\":").Append(NumInv(r.After))
      .Append(",\"take\":").Append(NumInv(r.Taken));
    if (r.Short > CodeEps) sb.Append(",\"short\":").Append(NumInv(Math.Round(r.Short, 3)));
    if (r.IsNew) sb.Append(",\"isNew\":true");
    if (r.Wh) sb.Append(",\"wh\":true");
    sb.Append(",\"cst\":").Append(JsonQuote(r.CostSt)).Append(",\"nowCost\":").Append(PaNum(r.NowCost));
    if (!double.IsNaN(r.OldCost)) sb.Append(",\"oldCost\":").Append(PaNum(r.OldCost));
    sb.Append(",\"pst\":").Append(JsonQuote(r.PriceSt)).Append(",\"nowPrice\":").Append(PaMoney(r.NowPrice));
    if (!double.IsNaN(r.OldPrice)) sb.Append(",\"oldPrice\":").Append(PaMoney(r.OldPrice));
    if (r.Later.Length > 0) sb.Append(",\"later\":").Append(JsonQuote(r.Later));
    sb.Append('}');
   }
   sb.Append("],\"qtyIn\":").Append(NumInv(Math.Round(qtyIn, 3))).Append(",\"pcs\":").Append(NumInv(Math.Round(pcs, 3)))
     .Append(",\"short\":").Append(NumInv(Math.Round(shortQ, 3))).Append(",\"shortN\":").Append(shortN)
     .Append(",\"newN\":").Append(newN).Append(",\"missN\":").Append(missN)
     .Append(",\"costN\":").Append(costN).Append(",\"costSkip\":").Append(costSkip)
     .Append(",\"priceN\":").Append(priceN).Append(",\"priceSkip\":").Append(priceSkip)
     .Append(",\"cost\":").Append(wantCost ? "true" : "false")
     .Append(",\"price\":").Append(wantPrice ? "true" : "false");
   return sb.ToString();
  }
  /// <summary>
  /// With doIt false, returns the preview plan plus whether the caller is the owner. With doIt
  /// true, a caller who is not the owner must give the chain owner password. Ingest runs first, so
  /// a failed ingest leaves the record unvoided.
  /// </summary>
  HttpRes PoVoidOp(HttpReq req, Dictionary<string, object> body, string file, Dictionary<string, object> rec, string uid, string id, int rev, string by, bool doIt) {
   // Refuses to void a void entry itself or a record that already carries voidAt.
   if (WsStr(rec, "kind") == "void") return Json(200, "{\"ok\":false,\"error\":\"is_void\"}");
   if (WsStr(rec, "voidAt").Length > 0) return Json(200, "{\"ok\":false,\"error\":\"voided\",\"voidAt\":" + JsonQuote(WsStr(rec, "voidAt")) + ",\"voidBy\":" + JsonQuote(WsStr(rec, "voidBy")) + "}");
   // Restoring cost defaults to on when the body omits "cost"; restoring price happens only when
   // asked for explicitly.
   bool wantCost = WsGet(body, "cost") == null || WsBool(body, "cost");
   bool wantPrice = WsBool(body, "price");
   bool direct = string.Equals(by, CsOwnerName(), StringComparison.OrdinalIgnoreCase);
   List<PvRow> list = PvRows(file, rec, uid, id, wantCost, wantPrice);
   string plan = PvPlanJson(list, wantCost, wantPrice);
   if (!doIt) return Json(200, "{\"ok\":true,\"rev\":" + rev + ",\"owner\":" + (direct ? "true" : "false") + "," + plan + "}");
   if (!direct && !ChainOwnerPasswordOk(WsStr(body, "password"))) return Json(200, "{\"ok\":false,\"error\":\"bad_password\"}");
   // Falls back to "po-id-" plus the id when the purchase has no uid; this key also names the void
   // entry and the index entries.
   string key = uid.Length > 0 ? uid : ("po-id-" + id);
   string why = WsStr(body, "why").Trim();
   // Caps the reason at 200 characters before it is stored in the record, the void entry and the
   // side log.
   if (why.Length > 200) why = why.Substring(0, 200);
   string reply;
   if (!PvIngest(list, key, out reply)) return Json(200, "{\"ok\":false,\"error\":\"ingest\"}");
   string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
   string rv = "pv-" + PoFixSafe(key);
   Dictionary<string, object> vo = new Dictionary<string, object>(StringComparer.Ordinal);
   vo["at"] = at; vo["by"] = by; vo["rv"] = rv; vo["rev"] = (double)(rev + 1);
   if (why.Length > 0) vo["why"] = why;
   // Stores the plan as a parsed object so the record holds real JSON, not a string.
   vo["plan"] = WsParse("{" + plan + "}");
   rec["voided"] = vo; rec["voidAt"] = at; rec["voidBy"] = by; rec["rev"] = (double)(rev + 1);
   StringBuilder vb = new StringBuilder(); WsWrite(vb, rec);
   byte[] recBytes = Encoding.UTF8.GetBytes(vb.ToString());
   bool recWritten;
   lock (_purchaseLogLock) { recWritten = PurchaseLog.Replace(file, recBytes, uid, id); }
   // A failed rewrite is only logged. The void goes on, and recWrite in the response and the side
   // log reports it.
   if (!recWritten) { try { BootLog.Mark("[host] purchase void write FAILED " + key); } catch { } }
   StringBuilder pv = new StringBuilder();
   // Unix milliseconds serve as the void entry's id and as the id handed to PurchaseLog.Append.
   long pvMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
   pv.Append("{\"id\":").Append(pvMs.ToString(CultureInfo.InvariantCulture))
     .Append(",\"uid\":").Append(JsonQuote(rv))
     .Append(",\"source\":\"excel\",\"kind\":\"void\",\"dest\":").Append(JsonQuote(WsStr(rec, "dest").Length > 0 ? WsStr(rec, "dest") : "shop"));
   if (WsStr(rec, "from").Length > 0) pv.Append(",\"from\":").Append(JsonQuote(WsStr(rec, "from")));
   pv.Append(",\"supplier\":").Append(JsonQuote(WsStr(rec, "supplier"))).Append(",\"voidOf\":").Append(JsonQuote(key)).Append(",\"voidOfAt\":").Append(JsonQuote(WsStr(rec, "created_at")))
     .Append(",\"by\":").Append(JsonQuote(by)).Append(",\"devKind\":\"host\"");
   if (why.Length > 0) pv.Append(",\"why\":").Append(JsonQuote(why));
   pv.Append(",\"created_at\":").Append(JsonQuote(at)).Append(",\"items\":[");
   bool pvFirst = true;
   foreach (PvRow r in list) {
    // Lists rows with a nonzero Taken or Qty. qty is the negated Taken, what stock actually loses,
    // and want is the negated full quantity.
    if (Math.Abs(r.Taken) < CodeEps && Math.Abs(r.Qty) < CodeEps) continue;
    if (!pvFirst) pv.Append(',');
    pvFirst = false;
    pv.Append("{\"product_id\":").Append(r.PId).Append(",\"barcode\":").Append(JsonQuote(r.Bc)).Append(",\"name\":").Append(JsonQuote(r.Name))
      .Append(",\"qty\":").Append(NumInv(-Math.Round(r.Taken, 3))).Append(",\"want\":").Append(NumInv(-r.Qty));
    if (r.Short > CodeEps) pv.Append(",\"short\":").Append(NumInv(Math.Round(r.Short, 3)));
    if (!double.IsNaN(r.ItemCost)) pv.Append(",\"cost\":").Append(PaNum(r.ItemCost));
    pv.Append(",\"price\":").Append(PaMoney(r.NowPrice));
    // Restore targets appear only on rows whose cost or price restore was approved in PvRows.
    if (r.SetCost) pv.Append(",\"costBack\":").Append(PaNum(r.OldCost));
    if (r.SetPrice) pv.Append(",\"priceBack\":").Append(PaMoney(r.OldPrice));
    if (r.IsNew) pv.Append(",\"isNew\":1");
    if (r.Wh) pv.Append(",\"wh\":1");
    pv.Append('}');
   }
   pv.Append("]}");
   bool appended;
   { byte[] pvBytes = Encoding.UTF8.GetBytes(pv.ToString());
     lock (_purchaseLogLock) PurchaseLog.Append(file, pvBytes, rv, pvMs.ToString(CultureInfo.InvariantCulture), out appended); }
   try {
    string line = "{\"uid\":" + JsonQuote(key) + ",\"rv\":" + JsonQuote(rv) + ",\"at\":" + JsonQuote(at) +
     ",\"by\":" + JsonQuote(by) + ",\"why\":" + JsonQuote(why) + ",\"recWrite\":" + (recWritten ? "true" : "false") + "," + plan + "}\n";
    // This line is what PvIdxLoadLocked replays after a restart; write errors are swallowed.
    File.AppendAllText(Path.Combine(Path.GetDirectoryName(file), "purchase-voids.jsonl"), line, new UTF8Encoding(false));
   } catch { }
   lock (_purchaseLogLock) {
    // Loads first, so an index not yet built picks up the file, which already holds this void,
    // before the two entries are added.
    PvIdxLoadLocked(file);
    // "o" marks the voided purchase with time and author; "r" marks the void entry with the key it
    // voids and that purchase's created_at.
    _pvIdx[key] = "o\x01" + at + "\x01" + by;
    _pvIdx[rv] = "r\x01" + key + "\x01" + WsStr(rec, "created_at");
   }
   // Best-effort follow-ups: any failure here is ignored and does not undo the void.
   try { lock (_stkImportLock) { StkPoRememberLocked(key, "void", "void", by); StkPoRememberLocked(rv, "void", "void", by); } } catch { }
   try { PvChainMark(key, WsS(WsGet(rec, "id"))); } catch { }
   try { BootLog.Mark("[host] purchase void " + key + " by=" + by + " rec=" + recWritten); } catch { }
   StringBuilder sb = new StringBuilder();
   sb.Append("{\"ok\":true,\"rev\":").Append(rev + 1).Append(",\"rv\":").Append(JsonQuote(rv)).Append(",\"recWrite\":").Append(recWritten ? "true" : "false")
     .Append(",").Append(plan).Append(",\"purchase\":").Append(vb).Append('}');
   return Json(200, sb.ToString());
  }
  /// <summary>
  /// Builds one importUpsert entry for each found product with a positive id that has a stock
  /// change or an approved restore. The request goes to HandleIngest in-process as a loopback pc
  /// request. Success means code 200 with no "ok":false in the body, and it returns true without a
  /// call when nothing needs sending.
  /// </summary>
  bool PvIngest(List<PvRow> list, string key, out string reply) {
   reply = "";
   string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
   string safe = PoFixSafe(key);
   StringBuilder body = new StringBuilder();
   body.Append("{\"importUpsert\":true,\"products\":[");
   int n = 0;
   foreach (PvRow r in list) {
    if (!r.Found || r.PId <= 0) continue;
    bool stk = Math.Abs(r.Qty) > CodeEps;
    if (!stk && !r.SetCost && !r.SetPrice) continue;
    if (n++ > 0) body.Append(',');
    body.Append("{\"importUpsert\":true,\"id\":").Append(r.PId);
    if (r.Bc.Length > 0) body.Append(",\"barcode\":").Append(JsonQuote(r.Bc));
    if (r.PUid.Length > 0) body.Append(",\"uid\":").Append(JsonQuote(r.PUid));
    if (r.SetCost || r.SetPrice) {
     if (r.SetCost) body.Append(",\"cost\":").Append(PaNum(r.OldCost));
     // Price is always sent when cost or price is set. With only cost approved, the current price
     // is resent and noPal is added.
     body.Append(",\"price\":").Append(PaMoney(r.SetPrice ? r.OldPrice : r.NowPrice)).Append(",\"priceHand\":true");
     if (!r.SetPrice) body.Append(",\"noPal\":true");
    }
    if (stk) {
     // Reverses the full purchase quantity, not Taken. The stockAddId is built from the purchase
     // key and row index, so it stays the same for a given purchase and row.
     body.Append(",\"stockAdd\":").Append(NumInv(-r.Qty))
         .Append(",\"stockAddId\":").Append(JsonQuote("povoid-" + safe + "-" + r.I));
     if (r.Wh) body.Append(",\"stockAddWh\":true");
    }
    body.Append(",\"updatedAt\":").Append(JsonQuote(now)).Append('}');
   }
   body.Append("]}");
   if (n == 0) return true;
   HttpReq q = new HttpReq();
   q.Method = "POST"; q.Path = "/api/ingest";
   q.Body = Encoding.UTF8.GetBytes(body.ToString());
   q.RemoteIp = System.Net.IPAddress.Loopback; q.DeviceKind = "pc";
   HttpRes res = null;
   // An exception from the handler counts as a failed ingest.
   try { res = HandleIngest(q); } catch { res = null; }
   string s = (res != null && res.Body != null) ? Encoding.UTF8.GetString(res.Body) : "";
   reply = s;
   bool ok = res != null && res.Code == 200 && s.IndexOf("\"ok\":false", StringComparison.Ordinal) < 0;
   try { BootLog.Mark("[host] purchase void ingest " + safe + " rows=" + n + " ok=" + ok); } catch { }
   return ok;
  }
  // --- Pv zymejimas paciame pirkimo faile ir po restarto (2026-07-13) ---
  void PvIdxLoadLocked(string file) {
   // A null index means it is not loaded yet; once built, later calls do nothing. Lines are
   // replayed in file order, so later lines overwrite earlier ones, and "r" entries from the file
   // carry an empty created_at.
   if (_pvIdx != null) return;
   _pvIdx = new Dictionary<string, string>(StringComparer.Ordinal);
   try {
    string vf = Path.Combine(Path.GetDirectoryName(file), "purchase-voids.jsonl");
    if (!File.Exists(vf)) return;
    foreach (string ln in File.ReadAllLines(vf, Encoding.UTF8)) {
     string o = ShopTicketSync.JsonStr(ln, "uid") ?? "", r = ShopTicketSync.JsonStr(ln, "rv") ?? "";
     if (o.Length == 0) continue;
     _pvIdx[o] = "o\x01" + (ShopTicketSync.JsonStr(ln, "at") ?? "") + "\x01" + (ShopTicketSync.JsonStr(ln, "by") ?? "");
     if (r.Length > 0) _pvIdx[r] = "r\x01" + o + "\x01";
    }
   } catch { }
  }
  /// <summary>
  /// Copies the index under the lock and then edits the rows outside it, in place, returning the
  /// same list. Rows without a uid, with an unknown uid, or not ending in "}" stay unchanged.
  /// </summary>
  List<string> PvMarkList(List<string> rows) {
   if (rows == null || rows.Count == 0) return rows;
   Dictionary<string, string> snap;
   lock (_purchaseLogLock) {
    PvIdxLoadLocked(PurchasesStoreFile());
    if (_pvIdx.Count == 0) return rows;
    snap = new Dictionary<string, string>(_pvIdx, StringComparer.Ordinal);
   }
   for (int k = 0; k < rows.Count; k++) {
    string ln = rows[k];
    string u = ShopTicketSync.JsonStr(ln, "uid") ?? "";
    string v;
    if (u.Length == 0 || !snap.TryGetValue(u, out v) || !ln.EndsWith("}", StringComparison.Ordinal)) continue;
    string[] pp = v.Split('\x01');
    // A row whose uid is {"uid":"A",...} with an "o" entry gains voidAt and voidBy before its
    // closing brace; an "r" entry instead adds kind void and voidOf.
    rows[k] = pp[0] == "o"
     ? ln.Substring(0, ln.Length - 1) + ",\"voidAt\":" + JsonQuote(pp.Length > 1 ? pp[1] : "") + ",\"voidBy\":" + JsonQuote(pp.Length > 2 ? pp[2] : "") + "}"
     : ln.Substring(0, ln.Length - 1) + ",\"kind\":\"void\",\"voidOf\":" + JsonQuote(pp.Length > 1 ? pp[1] : "") + "}";
   }
   return rows;
  }
  /// <summary>
  /// Reverses only the last entry in fixes, and only if every touched item passes. The set ops,
  /// which move a cost from one value to another, are checked in pass 0 and the stock ops in pass
  /// 1. Each item index gets one planned entry that collects both kinds of change.
  /// </summary>
  HttpRes PoFixUndo(string file, Dictionary<string, object> rec, string uid, string id, int rev, string by) {
   List<object> fx = WsGet(rec, "fixes") as List<object>;
   Dictionary<string, object> last = (fx != null && fx.Count > 0) ? (fx[fx.Count - 1] as Dictionary<string, object>) : null;
   if (last == null) return Json(200, "{\"ok\":false,\"error\":\"no_fix\"}");
   string fid = WsStr(last, "at");
   Dictionary<string, object> plan = WsGet(last, "plan") as Dictionary<string, object>;
   List<object> setA = WsArr(plan != null ? WsGet(plan, "set") : null);
   List<object> stkA = WsArr(plan != null ? WsGet(plan, "stock") : null);
   List<PfItem> cur = PoFixItems(file, rec, uid, id);
   Dictionary<string, string> later = PoFixLaterMap(file, uid, id, fid);   // visa fiksacijos istorija is po jos
   Dictionary<int, PfItem> planned = new Dictionary<int, PfItem>();      // i -> kas bus atstatoma
   StringBuilder bad = new StringBuilder();
   Action<PfItem, string, string> addBad = (f, why, extra) => {
    if (bad.Length > 0) bad.Append(',');
    bad.Append(PoFixItemJson(f, ",\"why\":" + JsonQuote(why) + extra));
   };
   for (int pass = 0; pass < 2; pass++) {
    List<object> arr = pass == 0 ? setA : stkA;
    for (int k = 0; k < arr.Count; k++) {
     Dictionary<string, object> op = arr[k] as Dictionary<string, object>;
     // An op that is not a dictionary, or whose index is out of range, is skipped without
     // blocking.
     int i = op != null ? (int)WsNum(op, "i") : -1;
     if (i < 0 || i >= cur.Count) continue;
     PfItem f = cur[i];
     if (!f.Found) { addBad(f, "missing", ""); continue; }
     string lb;
     // A later fix is detected by product id under "i:" or by lowercase barcode under "b:".
     if (later.TryGetValue("i:" + f.PId.ToString(CultureInfo.InvariantCulture), out lb)
      || later.TryGetValue("b:" + f.Bc.ToLowerInvariant(), out lb)) { addBad(f, "later", ",\"later\":" + JsonQuote(lb ?? "")); continue; }
     PfItem pl;
     if (!planned.TryGetValue(i, out pl)) { pl = f; planned[i] = pl; }
     if (pass == 0) {
      double to = WsNum(op, "to");
      // The cost must still equal the fix's "to" value within 0.00001, or the undo is blocked; on
      // a match, the cost returns to "from".
      if (Math.Abs(f.NowCost - to) > 0.00001) { addBad(f, "changed", ",\"nowCost\":" + PaNum(f.NowCost)); }
      else { pl.SetCost = true; pl.CostChanged = true; pl.NewCost = WsNum(op, "from"); }
     } else {
      // The undo removes the quantity the fix added, so an add of 5 becomes NewQty -5.
      pl.QtyChanged = true; pl.OldQty = 0;
      pl.NewQty = -WsNum(op, "add");              // fix'as prideda add, atstatymas ji nuima
     }
    }
   }
   if (bad.Length > 0)                            // viskas arba nieko
    return Json(200, "{\"ok\":false,\"error\":\"undo_blocked\",\"items\":[" + bad.ToString() + "]}");
   int nrev = rev + 1;
   string reply;
   // The ingest is tagged "u" plus the new revision, so each undo sends its own tag.
   if (!PoFixIngest(new List<PfItem>(planned.Values), uid, id, "u" + nrev, true, out reply))
    return Json(200, "{\"ok\":false,\"error\":\"ingest\"}");
   // pirmyn: paskutinio fix'o buvusios cost/price (jos issaugotos sukurimo metu).
   rec["items"] = WsGet(last, "was");
   fx.RemoveAt(fx.Count - 1);
   rec["rev"] = (double)nrev;
   // fixedAt and fixedBy fall back to the previous fix; with none left, the fix fields and the
   // empty list are removed.
   Dictionary<string, object> prev = fx.Count > 0 ? (fx[fx.Count - 1] as Dictionary<string, object>) : null;
   if (prev != null) { rec["fixedAt"] = WsStr(prev, "at"); rec["fixedBy"] = WsStr(prev, "by"); }
   else { rec.Remove("fixedAt"); rec.Remove("fixedBy"); rec.Remove("fixes"); }
   string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
   StringBuilder jb = new StringBuilder(); WsWrite(jb, plan);
   // Passes the count of fixes left, which PoFixIdxLoadLocked later reads as "left".
   return PoFixSave(file, rec, uid, id, nrev, "undo", at, by, fx.Count, jb.ToString());
  }
  /// <summary>
  /// Replays purchase-fixes.jsonl in order. A positive left stores the latest at and by, while zero
  /// or an unparsable value drops the uid, so lines with left 2 and then left 0 leave no entry.
  /// </summary>
  void PoFixIdxLoadLocked(string file) {
   if (_poFixIdx != null) return;
   _poFixIdx = new Dictionary<string, string>(StringComparer.Ordinal);
   try {
    string ff = Path.Combine(Path.GetDirectoryName(file), "purchase-fixes.jsonl");
    if (!File.Exists(ff)) return;
    foreach (string ln in File.ReadAllLines(ff, Encoding.UTF8)) {
     string u = ShopTicketSync.JsonStr(ln, "uid") ?? "";
     if (u.Length == 0) continue;
     int left; int.TryParse(ShopTicketSync.JsonBare(ln, "left"), out left);
     if (left > 0) _poFixIdx[u] = (ShopTicketSync.JsonStr(ln, "at") ?? "") + "\x01" + (ShopTicketSync.JsonStr(ln, "by") ?? "");
     else _poFixIdx.Remove(u);
    }
   } catch { }
  }
  /// <summary>
  /// Works like PvMarkList but splits the value at the first separator; without one, fixedBy is
  /// empty.
  /// </summary>
  List<string> PoFixMarkList(List<string> rows) {
   if (rows == null || rows.Count == 0) return rows;
   Dictionary<string, string> snap;
   lock (_purchaseLogLock) {
    PoFixIdxLoadLocked(PurchasesStoreFile());
    if (_poFixIdx.Count == 0) return rows;
    snap = new Dictionary<string, string>(_poFixIdx, StringComparer.Ordinal);
   }
   for (int k = 0; k < rows.Count; k++) {
    string ln = rows[k];
    string u = ShopTicketSync.JsonStr(ln, "uid") ?? "";
    string v;
    if (u.Length == 0 || !snap.TryGetValue(u, out v) || !ln.EndsWith("}", StringComparison.Ordinal)) continue;
    int sep = v.IndexOf('\x01');
    rows[k] = ln.Substring(0, ln.Length - 1) + ",\"fixedAt\":" + JsonQuote(sep >= 0 ? v.Substring(0, sep) : v) + ",\"fixedBy\":" + JsonQuote(sep >= 0 ? v.Substring(sep + 1) : "") + "}";
   }
   return rows;
  }
 }
}
