/*
 * Splits one scanned code off a multi-code product into a brand-new product, and keeps the split
 * log and the per-code share/exclusive settings that go with it. HandleCodeSplit checks its
 * arguments and the product index, then takes the merge, shop-write and index locks in that order
 * and works out both rows from one allocation snapshot. It then adopts them into live state,
 * saves, notifies, pushes them to peers and appends two log lines. The append-only split log feeds
 * the history listing, the set of new products whose stock is still pending, and the sold-rule cut
 * times, which are cached by file timestamp and length. The share helpers keep the set of
 * exclusive product ids as an immutable HashSet that is swapped whole under a gate, so static
 * readers never see it half-changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
  public sealed partial class HttpHost {
    // 扫码分拆一个零件：原码在本机另立新零件（进货价/名称/类别照抄，码换新的，收进来记账），
    // 原码从原零件划出；原零件下其余码完全不动。算库存与合并用同一份计算确定结果，所以回放/重试安全。
    private HttpRes HandleCodeSplit(HttpReq req, string user, string device, string kind) {
      string raw = BodyText(req != null ? req.Body : null);
      int oldId = ProdMergeIdOf(raw, "id");
      string code = (ShopTicketSync.JsonStr(raw, "code") ?? "").Trim();
      string newName = (ShopTicketSync.JsonStr(raw, "name") ?? "").Trim();
      string uid = (ShopTicketSync.JsonStr(raw, "uid") ?? "").Trim();
      // The uid is the replay key for _splitDone, so it is cut to 80 characters before any lookup
      // or storage. Two requests whose uids differ only after character 80 count as the same
      // split.
      if (uid.Length > 80) uid = uid.Substring(0, 80);
      if (oldId <= 0 || code.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"args\"}");
      if (!File.Exists(ShopFile())) return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
      // 调用方（客户端分拆 worker）早按 id 去 /api/db 取过父零件 —— 索引空了等于划不出来，宁可报争用让它回放，
      // 绝不能在 _prodList==null 时静默落档（会从一份空 live 重建出只剩原码的匿名零件）
      try { EnsureLiveTicketsLoaded(); } catch {}
      // A null or failed load leaves _prodIdxReady false, and the request is refused with 503
      // instead of writing rows built from an empty index.
      if (!_prodIdxReady) { try { EnsureProductIndex(); } catch {} }
      if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
      int newId;
      double shopMove, whMove;
      bool est;
      string fixesText = "", splitMemo = "";
      string[] leftov;
      bool multi;
      List<string> rowsOutJ, stocksOutJ;
      string ldL, ldN, stkL, stkN, fsN, prodN, adN;
      // _prodMergeLock serializes every split, so the uid check and the store at the end cannot
      // interleave. A second retry with the same uid waits here and then gets the cached reply.
      lock (_prodMergeLock) {
        SplitLoadLocked();
        if (uid.Length > 0) {
          // Only successful splits are cached, by the store near the end. A refused attempt
          // ("missing", "code", and so on) can be replayed with the same uid and is evaluated
          // again.
          string prevK; if (_splitDone.TryGetValue(uid, out prevK)) return Json(200, prevK);
        }
        // One UTC stamp is shared by both product rows, the stocktake rows and both log lines, so
        // they all sort as one event.
        string stampS = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        rowsOutJ = null; stocksOutJ = null; fixesText = ""; splitMemo = ""; ldL = ""; ldN = ""; stkL = ""; stkN = ""; fsN = ""; prodN = ""; adN = "";
        newId = 0; shopMove = 0; whMove = 0; est = false; leftov = null; multi = false;
        lock (_shopWriteLock) lock (_prodIdxLock) {
          ProdLite byIdP = null;
          if (_prodById != null) _prodById.TryGetValue(oldId.ToString(CultureInfo.InvariantCulture), out byIdP);
          List<string> finO = (byIdP != null ? CodeListOf(byIdP) : null);
          string finHitC = (finO != null ? CodeIn(finO, code) : null);
          // k3 means the product exists and has a single code. There is nothing left behind to
          // split from, so it is refused as "single".
          bool k3 = (byIdP != null && !byIdP.Gone && !CodeMulti(byIdP) && !CodeHasOthers(byIdP));
          // The checks run in order and the first one that fails names the error. A gone product
          // reports "missing" even if the code would also fail to match.
          if (byIdP == null || byIdP.Gone) splitMemo = "missing";
          else if (k3) splitMemo = "single";
          else if (finHitC == null) splitMemo = "code";
          else if (SameCode(finHitC, finO[0])) splitMemo = "main";
          if (splitMemo.Length == 0) {
            bool wasM = CodeMulti(byIdP);
            // A per-code allocation exists only for multi-code products. Otherwise an empty
            // CodeAlloc is used, so the moved shop and warehouse amounts both come out as 0.
            CodeAlloc ca0 = (wasM ? CodeAllocLocked(byIdP, true, byIdP.StockShop, byIdP.StockWh) : new CodeAlloc());
            if (ca0 == null) splitMemo = "off";
            else {
              // The allocation is normalized against the product totals before the moved code's
              // amounts are read from it.
              if (wasM) CodeNormLocked(byIdP, ca0, byIdP.StockShop, byIdP.StockWh, null, "untracked", true);
              double sC, wC;
              ca0.S.TryGetValue(finHitC, out sC); ca0.W.TryGetValue(finHitC, out wC);
              // Amounts are rounded and then clamped at zero. A drifted allocation of -2 for the
              // code moves 0, not a negative stock.
              sC = Math.Max(0, CodeR(sC)); wC = Math.Max(0, CodeR(wC));
              est = (ca0.Est != null && CodeIn(ca0.Est, finHitC) != null);
              string movedN = ""; ca0.N.TryGetValue(finHitC, out movedN);
              if (newName.Length == 0) newName = (movedN ?? "").Trim();
              // Name fallback order is the request name, then the per-code name, then the product
              // name or NameEs plus a space and the last four characters of the code. For example,
              // "Filter" with code 7501234567890 becomes "Filter 7890", and a code shorter than
              // four characters is used whole.
              if (newName.Length == 0) newName = (((byIdP.Name ?? "").Length > 0 ? byIdP.Name : byIdP.NameEs) ?? "") + " " + finHitC.Substring(Math.Max(0, finHitC.Length - 4));
              // 原零件本体只搬走这一个码；库存/码柜/估价从原想法子里丢掉
              ca0.S.Remove(finHitC); ca0.W.Remove(finHitC); ca0.N.Remove(finHitC);
              // The Est list is walked backwards so RemoveAt does not skip entries. It becomes
              // null when empty, which is what the est test above relies on.
              if (ca0.Est != null) { for (int e = ca0.Est.Count - 1; e >= 0; e--) if (SameCode(ca0.Est[e], finHitC)) ca0.Est.RemoveAt(e); if (ca0.Est.Count == 0) ca0.Est = null; }
              List<string> left0 = new List<string>();
              // Leftover codes skip index 0, the barcode, and drop every entry equal to the moved
              // code. multi is true when the old product still has extra codes.
              for (int c1 = 1; c1 < finO.Count; c1++) if (!SameCode(finO[c1], finHitC)) left0.Add(finO[c1]);
              leftov = left0.ToArray(); multi = leftov.Length > 0;
              shopMove = sC;
              whMove = wC;
              // 旧行：码移走成一个裸码主行，其余码原样
              StringBuilder oldB = new StringBuilder();
              oldB.Append("{\"importUpsert\":true,\"id\":").Append(byIdP.Id);
              if ((byIdP.Uid ?? "").Length > 0) oldB.Append(",\"uid\":").Append(JsonQuoteStr(byIdP.Uid));
              oldB.Append(",\"barcode\":").Append(JsonQuoteStr(byIdP.Barcode ?? ""));
              oldB.Append(",\"codes\":").Append(CodesJsonArray(leftov));
              // The old product loses exactly what moved, with a floor of zero. For example,
              // StockShop 10 and sC 3 gives 7, and StockShop 2 and sC 3 gives 0.
              double oShop = CodeR(Math.Max(0, byIdP.StockShop - sC));
              double oWh = CodeR(Math.Max(0, byIdP.StockWh - wC));
              oldB.Append(",\"stock\":").Append(NumInv(oShop)).Append(",\"stockShop\":").Append(NumInv(oShop));
              oldB.Append(",\"stockWarehouse\":").Append(NumInv(oWh));
              oldB.Append(",\"updatedAt\":").Append(JsonQuoteStr(stampS)).Append(",\"stockUpdatedAt\":").Append(JsonQuoteStr(stampS));
              oldB.Append('}');
              ldL = oldB.ToString();
              // 新行：发一段新 id，收下原码
              newId = AllocNextProductId();
              string newUid = "p-" + Guid.NewGuid().ToString("N");
              StringBuilder nb = new StringBuilder();
              nb.Append("{\"id\":").Append(newId);
              nb.Append(",\"uid\":").Append(JsonQuoteStr(newUid));
              nb.Append(",\"name\":").Append(JsonQuoteStr(newName));
              nb.Append(",\"nameEs\":").Append(JsonQuoteStr(newName));
              nb.Append(",\"nameZh\":\"\"");
              nb.Append(",\"barcode\":").Append(JsonQuoteStr(finHitC));
              nb.Append(",\"shortCode\":\"\"");
              nb.Append(",\"price\":").Append(NumInv(byIdP.Price));
              nb.Append(",\"cost\":").Append(NumInv(byIdP.Cost));
              nb.Append(",\"stock\":").Append(NumInv(sC)).Append(",\"stockShop\":").Append(NumInv(sC));
              nb.Append(",\"stockWarehouse\":").Append(NumInv(wC));
              nb.Append(",\"supplier\":").Append(JsonQuoteStr(byIdP.Supplier ?? ""));
              // An empty category is replaced by a fixed default, and a scanQty of zero or less
              // becomes 1.
              nb.Append(",\"category\":").Append(JsonQuoteStr((byIdP.Category ?? "").Length > 0 ? byIdP.Category : "未分配"));
              nb.Append(",\"subcategory\":").Append(JsonQuoteStr(byIdP.Sub ?? ""));
              nb.Append(",\"image\":\"\"");
              nb.Append(",\"scanQty\":").Append(byIdP.ScanQty > 0 ? byIdP.ScanQty : 1);
              nb.Append(",\"discount\":").Append(NumInv(byIdP.Discount));
              if (byIdP.NoDiscount) nb.Append(",\"noDiscount\":true");
              nb.Append(",\"shopBin\":").Append(JsonQuoteStr(byIdP.ShopBin ?? ""));
              nb.Append(",\"minStock\":").Append(NumInv(byIdP.MinStock));
              if (byIdP.HasMaxStock) nb.Append(",\"maxStock\":").Append(NumInv(byIdP.MaxStock));
              if (byIdP.PackQty > 1) nb.Append(",\"packQty\":").Append(byIdP.PackQty);
              // 估价码：新行带 stkPend
              if (est) nb.Append(",\"stkPend\":true");
              // 血缘：记下从哪个零件分出来
              nb.Append(",\"splitFrom\":").Append(byIdP.Id);
              nb.Append(",\"updatedAt\":").Append(JsonQuoteStr(stampS)).Append(",\"stockUpdatedAt\":").Append(JsonQuoteStr(stampS));
              nb.Append(",\"createdAt\":").Append(JsonQuoteStr(NewProductCreatedAt()));
              nb.Append('}');
              ldN = nb.ToString();
              // The stocktake row for the old product carries the reduced shop amount oShop.
              stkL = StocktakeLiveFromLite(byIdP, oShop, stampS);
              List<string> lites = new List<string>();
              lites.Add(ldL); lites.Add(ldN);
              List<string> sids0 = new List<string>();
              sids0.Add(stkL);
              // Both rows and the old stocktake row are applied to the in-memory index first. That
              // is why the new product can be looked up by newId just below.
              PatchProdLites(lites, sids0, null);
              // 原零件仓库存改成搬后的值
              byIdP.StockWh = oWh;
              // If the new lite cannot be found, stkN and prodN stay empty. The reply then carries
              // "product":null and only the old stocktake row is adopted.
              ProdLite newLite; if (_prodById != null && _prodById.TryGetValue(newId.ToString(CultureInfo.InvariantCulture), out newLite) && newLite != null) {
                newLite.StockWh = wC;
                stkN = StocktakeLiveFromLite(newLite, sC, stampS);
                prodN = ProdLiteObjectJson(newLite);
              }
              // The allocation is recomputed for the old product's reduced totals before the fix
              // note records what moved.
              CodeAllocLocked(byIdP, true, byIdP.StockShop, byIdP.StockWh);
              CodeFixNoteLocked(byIdP, "split", null, null, "code=" + finHitC + " newId=" + newId + " shop=" + NumInv(sC) + " wh=" + NumInv(wC) + " user=" + (user ?? ""));
              CodeSaveSoonLocked();
              fsN = ProdLiteObjectJson(byIdP);
              string gone = (byIdP.Name ?? "").Length > 0 ? byIdP.Name : (byIdP.NameEs ?? "");
              // The "from" log line records negative moves and the est flag. SplitPendPeekLoad and
              // SoldSplitCuts parse its side, est, id, newId, code and at fields, so those field
              // names must stay stable.
              fixesText = "{\"at\":" + JsonQuoteStr(stampS) + ",\"uid\":" + JsonQuoteStr(uid) + ",\"side\":\"from\",\"id\":" + byIdP.Id + ",\"name\":" + JsonQuoteStr(gone) + ",\"code\":" + JsonQuoteStr(finHitC) + ",\"newId\":" + newId + ",\"newName\":" + JsonQuoteStr(newName) + ",\"shop\":" + NumInv(-sC) + ",\"wh\":" + NumInv(-wC) + ",\"est\":" + (est ? "true" : "false") + ",\"user\":" + JsonQuoteStr(user ?? "") + ",\"device\":" + JsonQuoteStr(device ?? "") + ",\"kind\":" + JsonQuoteStr(kind ?? "") + "}";
              adN = "{\"at\":" + JsonQuoteStr(stampS) + ",\"uid\":" + JsonQuoteStr(uid) + ",\"side\":\"new\",\"id\":" + newId + ",\"name\":" + JsonQuoteStr(newName) + ",\"code\":" + JsonQuoteStr(finHitC) + ",\"fromId\":" + byIdP.Id + ",\"fromName\":" + JsonQuoteStr(gone) + ",\"shop\":" + NumInv(sC) + ",\"wh\":" + NumInv(wC) + ",\"user\":" + JsonQuoteStr(user ?? "") + "}";
            }
          }
        }
        // Refusals return HTTP 200 with ok:false and the reason, so the client can tell a business
        // refusal from a transport or index failure.
        if (splitMemo.Length > 0) return Json(200, "{\"ok\":false,\"error\":" + JsonQuoteStr(splitMemo) + "}");
        rowsOutJ = new List<string>();
        rowsOutJ.Add(ldL); rowsOutJ.Add(ldN);
        stocksOutJ = new List<string>();
        stocksOutJ.Add(stkL);
        if (stkN.Length > 0) stocksOutJ.Add(stkN);
        // The ref flag ensures the finally block exits _liveLock only if it was actually acquired.
        bool prS = false; try { Monitor.Enter(_liveLock, ref prS);
          AdoptLiveProductsLocked(rowsOutJ);
          AdoptLiveStocksLocked(stocksOutJ);
          _liveMemRev++;
          RebuildRecentSalesCacheLocked();
        } finally { if (prS) Monitor.Exit(_liveLock); }
        // The save happens after _liveLock is released but still inside _prodMergeLock, so the
        // next split sees the persisted state.
        SaveLiveTicketsOutside();
        try { ScheduleLiveMerge(true); } catch { }
        string payload = "{\"products\":[" + ldL + "," + ldN + "],\"stocks\":[" + stkL + (stkN.Length > 0 ? "," + stkN : "") + "]}";
        NotifyLiveIngest(payload);
        // Peer push runs on the thread pool and its failures are ignored. The HTTP reply does not
        // wait for peers.
        ThreadPool.QueueUserWorkItem(delegate { try { PushIngestToPeers(payload, ""); } catch { } });
        // The old product is looked up again under _prodIdxLock because the patch may have
        // replaced the lite. Code stock is pushed only when codes remain.
        try { ProdLite reixP; bool reixS = false; try { Monitor.Enter(_prodIdxLock, ref reixS); _prodById.TryGetValue(oldId.ToString(CultureInfo.InvariantCulture), out reixP); } finally { if (reixS) Monitor.Exit(_prodIdxLock); } if (reixP != null) { if (multi) CodeStockPushOne(reixP); } } catch { }
        // The log is appended only after live state changed. If the append fails, the split still
        // happened, but the history list, pending set and sold cuts will not see it.
        try { System.IO.Directory.CreateDirectory(StoreDir()); System.IO.File.AppendAllText(SplitLogFile(), fixesText + "\n" + adN + "\n", new UTF8Encoding(false)); } catch { }
        string resJ = "{\"ok\":true,\"uid\":" + JsonQuoteStr(uid) + ",\"fromId\":" + oldId + ",\"newId\":" + newId + ",\"code\":" + JsonQuoteStr(code) + ",\"shop\":" + NumInv(shopMove) + ",\"wh\":" + NumInv(whMove) + ",\"est\":" + (est ? "true" : "false") + ",\"multi\":" + (multi ? "true" : "false") + ",\"from\":" + (fsN.Length > 0 ? fsN : "null") + ",\"product\":" + (prodN.Length > 0 ? prodN : "null") + ",\"payload\":" + payload + "}";
        // The cached duplicate reply is short, with dup:true and ids only, and not the full
        // payload.
        if (uid.Length > 0) _splitDone[uid] = "{\"ok\":true,\"dup\":true,\"uid\":" + JsonQuoteStr(uid) + ",\"fromId\":" + oldId + ",\"newId\":" + newId + "}";
        if (est) SplitPendNote(newId);
        // The link result is spliced in by dropping the final '}' of resJ and appending the linked
        // field, so resJ must end with a closing brace here.
        if (newId > 0 && JsonFlagTrue(raw, "link")) { object jsL = null; try { jsL = StockLinkDoLink("{\"main\":" + oldId + ",\"child\":" + newId + "}", user, device); } catch { jsL = null; } resJ = resJ.Substring(0, resJ.Length - 1) + ",\"linked\":" + (jsL != null ? "true" : "false") + "}"; }
        try { BootLog.Mark("code split: " + oldId + " code " + code + " -> " + newId + " uid=" + uid); } catch { }
        return Json(200, resJ);
      }
    }

    /// <summary>
    /// On a slave hub the request is forwarded to the master. Any reply that does not start with
    /// '{' is replaced with the "master" error.
    /// </summary>
    private HttpRes SplitListRes(HttpReq req) {
      if (HubKind() == "slave") {
        string fromMaster = McsMasterFetch("GET", req.Path ?? "/api/codestock-splits", "", "");
        return Json(200, !string.IsNullOrEmpty(fromMaster) && fromMaster.TrimStart().StartsWith("{") ? fromMaster : "{\"ok\":false,\"error\":\"master\"}");
      }
      string idFilter = QueryVal(req.Path, "id") ?? "";
      StringBuilder sb = new StringBuilder("{\"ok\":true,\"items\":[");
      int count = 0;
      try {
        string logPath = SplitLogFile();
        if (File.Exists(logPath)) {
          string[] lines = File.ReadAllLines(logPath, Encoding.UTF8);
          // The file is read newest-first and stops at 50 non-empty lines. Every line is still
          // loaded into memory.
          for (int li = lines.Length - 1; li >= 0 && count < 50; li--) {
            string line = lines[li];
            if (string.IsNullOrEmpty(line)) continue;
            // The id filter compares the bare "id" field. That is the old product on "from" lines,
            // the new product on "new" lines and the cleared product on "pendoff" lines.
            if (idFilter.Length > 0 && ShopTicketSync.JsonBare(line, "id") != idFilter) continue;
            if (count > 0) sb.Append(',');
            sb.Append(line);
            count++;
          }
        }
      } catch { }
      sb.Append("]}");
      return Json(200, sb.ToString());
    }

    /// <summary>
    /// Clears the estimated-stock flag on a split product in the background. Id, uid and barcode
    /// are copied before queueing so later changes to p do not affect the written row.
    /// </summary>
    private void SplitPendClearSoon(ProdLite p) {
      if (p == null || p.Id <= 0) return;
      int id = p.Id;
      string uid = p.Uid ?? "";
      string bc = p.Barcode ?? "";
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          // SplitPendIs removes the id and logs "pendoff" atomically, so only one of several
          // concurrent calls for the same id writes the row.
          if (!SplitPendIs(id)) return;
          string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
          string row = "{\"importUpsert\":true,\"id\":" + id + (uid.Length > 0 ? ",\"uid\":" + JsonQuoteStr(uid) : "") + ",\"barcode\":" + JsonQuoteStr(bc) + ",\"stkPend\":false,\"updatedAt\":" + JsonQuoteStr(stamp) + "}";
          List<string> rows = new List<string>();
          rows.Add(row);
          lock (_liveLock) {
            AdoptLiveProductsLocked(rows);
            _liveMemRev++;
          }
          SaveLiveTicketsOutside();
          try { ScheduleLiveMerge(true); } catch { }
          string payload = "{\"products\":[" + row + "]}";
          NotifyLiveIngest(payload);
          try { PushIngestToPeers(payload, ""); } catch { }
          lock (_splitPendLock) {
            if (_splitPend != null) _splitPend.Remove(id);
          }
        } catch { }
      });
    }

    /// <summary>
    /// Checks pending status without consuming it and without writing to the log.
    /// </summary>
    private bool SplitPendPeek(int id) {
      lock (_splitPendLock) {
        if (_splitPend == null) SplitPendPeekLoad();
        return _splitPend.Contains(id);
      }
    }

    /// <summary>
    /// Consuming check: it returns true at most once per pending id and appends a "pendoff" line so
    /// a reload does not bring the id back.
    /// </summary>
    private bool SplitPendIs(int id) {
      lock (_splitPendLock) {
        if (_splitPend == null) SplitPendPeekLoad();
        if (!_splitPend.Contains(id)) return false;
        _splitPend.Remove(id);
        try { File.AppendAllText(SplitLogFile(), "{\"at\":" + JsonQuoteStr(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)) + ",\"side\":\"pendoff\",\"id\":" + id + "}\n", new UTF8Encoding(false)); } catch { }
        return true;
      }
    }

    private void SplitPendNote(int newId) {
      lock (_splitPendLock) {
        if (_splitPend == null) SplitPendPeekLoad();
        _splitPend.Add(newId);
      }
    }

    /// <summary>
    /// Rebuilds the pending set by replaying the log in file order. A "from" line with est:true
    /// adds newId, and a later "pendoff" line removes it. Callers hold _splitPendLock, and a
    /// missing file gives an empty set.
    /// </summary>
    private void SplitPendPeekLoad() {
      _splitPend = new HashSet<int>();
      try {
        string logPath = SplitLogFile();
        if (!File.Exists(logPath)) return;
        foreach (string line in File.ReadAllLines(logPath, Encoding.UTF8)) {
          int pid;
          if (line.IndexOf("\"side\":\"from\"", StringComparison.Ordinal) >= 0 && line.IndexOf("\"est\":true", StringComparison.Ordinal) >= 0 && int.TryParse(ShopTicketSync.JsonBare(line, "newId"), out pid)) _splitPend.Add(pid);
          else if (line.IndexOf("\"side\":\"pendoff\"", StringComparison.Ordinal) >= 0 && int.TryParse(ShopTicketSync.JsonBare(line, "id"), out pid)) _splitPend.Remove(pid);
        }
      } catch { }
    }

    /// <summary>
    /// Fills the rule's cut maps from "from" log lines. CutFrom maps codes that left self and are
    /// no longer in r.Codes, and CutNew maps codes that self received. Each map keeps the latest
    /// split time in Unix milliseconds, with keys compared ignoring case.
    /// </summary>
    internal void SoldSplitCuts(string self, SoldRule r) {
      if (string.IsNullOrEmpty(self) || r == null) return;
      List<string[]> cuts = null;
      try {
        string logPath = SplitLogFile();
        long ticks = -1, len = -1;
        if (File.Exists(logPath)) {
          FileInfo fi = new FileInfo(logPath);
          ticks = fi.LastWriteTimeUtc.Ticks;
          len = fi.Length;
        }
        lock (_splitCutLock) {
          // The parsed cuts are cached and reparsed only when the file's last-write ticks or
          // length change. A missing file uses -1 for both and yields an empty list.
          if (_splitCuts == null || ticks != _splitCutTicks || len != _splitCutLen) {
            List<string[]> fresh = new List<string[]>();
            if (ticks >= 0) {
              foreach (string line in File.ReadAllLines(logPath, Encoding.UTF8)) {
                if (line.IndexOf("\"side\":\"from\"", StringComparison.Ordinal) < 0) continue;
                DateTime at;
                if (!DateTime.TryParse(ShopTicketSync.JsonStr(line, "at") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at)) continue;
                // Milliseconds are counted from the Unix epoch in UTC. For example,
                // "1970-01-01T00:00:01.000Z" gives 1000.
                long ms = (long)(at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                fresh.Add(new string[] { ShopTicketSync.JsonBare(line, "id"), ShopTicketSync.JsonBare(line, "newId"), ShopTicketSync.JsonStr(line, "code") ?? "", ms.ToString(CultureInfo.InvariantCulture) });
              }
            }
            _splitCuts = fresh;
            _splitCutTicks = ticks;
            _splitCutLen = len;
          }
          cuts = _splitCuts;
        }
      } catch { cuts = null; }
      if (cuts == null) return;
      for (int i = 0; i < cuts.Count; i++) {
        string[] cut = cuts[i];
        long ms, prev;
        if (cut[2].Length == 0 || !long.TryParse(cut[3], out ms)) continue;
        if (cut[0] == self && !r.Codes.Contains(cut[2])) {
          if (r.CutFrom == null) r.CutFrom = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
          if (!r.CutFrom.TryGetValue(cut[2], out prev) || ms > prev) r.CutFrom[cut[2]] = ms;
        }
        if (cut[1] == self) {
          if (r.CutNew == null) r.CutNew = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
          if (!r.CutNew.TryGetValue(cut[2], out prev) || ms > prev) r.CutNew[cut[2]] = ms;
        }
      }
    }

    private string CodeSplitFile() {
      return Path.Combine(StoreDir(), "codestock-split.json");
    }

    /// <summary>
    /// A product counts as shared unless its id is in _codeSplitIds, the set of exclusive ids. An
    /// id of 0 or less is never shared.
    /// </summary>
    private static bool CodeShared(ProdLite p) {
      HashSet<int> s = _codeSplitIds;
      return p != null && p.Id > 0 && !s.Contains(p.Id);
    }

    /// <summary>
    /// Counts as multi-code only when it is not gone and its parsed code list has more than one
    /// entry.
    /// </summary>
    private static bool CodeHasOthers(ProdLite p) {
      return p != null && !p.Gone && p.Id > 0 && p.Codes != null && p.Codes.Length > 0 && CodeListOf(p).Count > 1;
    }

    /// <summary>
    /// Copy-on-write swap, so CodeShared can read the set without a lock. It returns false and
    /// writes nothing when the product is already in the requested state.
    /// </summary>
    private bool CodeShareSetLocked(ProdLite p, bool on, string why) {
      if (p == null || p.Id <= 0) return false;
      HashSet<int> nx;
      lock (_codeShareGate) {
        HashSet<int> s = _codeSplitIds;
        // Example: on=true with the id absent means the product is already shared, so nothing
        // changes.
        if (s.Contains(p.Id) == !on) return false;
        nx = new HashSet<int>(s);
        if (on) nx.Remove(p.Id); else nx.Add(p.Id);
        _codeSplitIds = nx;
      }
      try { CodeFixNoteLocked(p, on ? "share-on" : "share-off", null, null, why ?? ""); } catch { }
      CodeShareSaveSoon();
      return true;
    }

    /// <summary>
    /// A product that has just become multi-code gets shared by default on a master hub. A slave
    /// waits for the master's list instead.
    /// </summary>
    private void CodeShareDefaultLocked(ProdLite p, bool wasMulti) {
      if (wasMulti || p == null || p.Id <= 0 || !_codeAllocOn) return;
      if (!CodeHasOthers(p)) return;
      if (HubKind() == "slave") return; // 默认依主机；从机空集是「主机没发」
      _codeMergeIntoId = 0;
      if (!CodeShared(p)) CodeShareSetLocked(p, true, "default");
    }

    private void CodeShareNoteMergeLocked(ProdLite into) {
      if (into == null) return;
      _codeMergeIntoId = into.Id;
      _codeMergeIntoAt = DateTime.UtcNow.Ticks;
    }


    /// <summary>
    /// On a master, a row changes sharing only when it also carries codeShareSet. On a slave, any
    /// codeShare field is applied. Returns true only when a master turned a shared product
    /// exclusive.
    /// </summary>
    private bool CodeShareFromRowLocked(ProdLite cur, string obj) {
      if (cur == null || string.IsNullOrEmpty(obj) || obj.IndexOf("\"codeShare\"", StringComparison.Ordinal) < 0) return false;
      bool slave = HubKind() == "slave";
      if (!slave && !JsonFlagTrue(obj, "codeShareSet")) return false;
      bool on = JsonFlagTrue(obj, "codeShare");
      bool was = CodeShared(cur);
      if (!CodeShareSetLocked(cur, on, slave ? "host-row" : "set")) return false;
      return !slave && was && !on;
    }

    private void CodeShareAdoptPullLocked(Dictionary<string, object> j) {
      if (j == null || _prodList == null) return;
      // The newer "split" list names exclusive ids, and the older "share" list names shared ids.
      // "split" wins when both are present.
      List<object> d = j.ContainsKey("split") ? (WsGet(j, "split") as List<object>) : null; // split=独占
      List<object> l = d ?? (j.ContainsKey("share") ? (WsGet(j, "share") as List<object>) : null); // 老主机：share=共享
      if (l == null) return;
      HashSet<int> o = new HashSet<int>();
      for (int i = 0; i < l.Count; i++) { try { int id = Convert.ToInt32(l[i], CultureInfo.InvariantCulture); if (id > 0) o.Add(id); } catch { } }
      for (int i = 0; i < _prodList.Count; i++) {
        ProdLite p = _prodList[i]; if (!CodeHasOthers(p)) continue;
        // Multi-code products missing from the list become shared under "split" and exclusive
        // under "share".
        bool wantShared = d != null ? !o.Contains(p.Id) : o.Contains(p.Id);
        CodeShareSetLocked(p, wantShared, "host-pull");
      }
    }

    /// <summary>
    /// Lists multi-code ids as shared or exclusive. Both fragments start with a comma so the caller
    /// can append them inside an existing object, giving for example ,"share":[5],"split":[7].
    /// </summary>
    private string CodeShareListJsonLocked() {
      StringBuilder s = new StringBuilder(",\"share\":[");
      StringBuilder o = new StringBuilder(",\"split\":[");
      bool f1 = true, f2 = true;
      if (_prodList != null) for (int i = 0; i < _prodList.Count; i++) {
        ProdLite p = _prodList[i];
        if (p == null || !CodeHasOthers(p)) continue;
        if (CodeShared(p)) { if (!f1) s.Append(','); f1 = false; s.Append(p.Id.ToString(CultureInfo.InvariantCulture)); }
        else { if (!f2) o.Append(','); f2 = false; o.Append(p.Id.ToString(CultureInfo.InvariantCulture)); }
      }
      return s.Append(']').ToString() + o.Append(']');
    }
  }
}
