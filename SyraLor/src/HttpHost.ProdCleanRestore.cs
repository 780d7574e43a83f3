using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
  public sealed partial class HttpHost
  {
    // ================= pcclean backend =================
    private HttpHost.HttpRes PcRestore(HttpHost.HttpReq req)
    {
      // The body carries the batch name "b", an "all" flag and an "ids" array. Failures come back
      // as HTTP 200 with ok:false and an error code, so clients must check ok rather than the
      // status.
      string body = BodyText(req.Body);
      HttpHost.PcBatch b = PcFindBatch(ShopTicketSync.JsonStr(body, "b"));
      if (b == null) return Json(200, "{\"ok\":false,\"error\":\"batch\"}");
      // A batch whose remaining keep days work out to 0 counts as expired, and nothing is restored
      // from it.
      if (PcDaysLeft(b, PcKeepDays()) == 0) return Json(200, "{\"ok\":false,\"error\":\"expired\"}");
      // Restore depends on the in-memory product index for live-id and barcode checks. If the
      // index isn't built yet, the build is started and the client gets not_ready so it can retry.
      if (!_prodIdxReady) { PlKickProdIndex(); return Json(200, "{\"ok\":false,\"error\":\"not_ready\"}"); }
      // "all" is read bare with quotes trimmed, so true, 1, "true" and "1" all select every row.
      // Any other value restricts the restore to the ids array.
      string presel=ShopTicketSync.JsonBare(body,"all").Trim('"'); bool all=presel=="true"||presel=="1";
      HashSet<int> want=PcIntArray(body,"ids");
      System.Collections.Generic.List<string> outCur=new System.Collections.Generic.List<string>(); List<int> outIds=new List<int>();
      // clash holds at most 200 conflict entries as JSON, while ck counts all of them.
      // batchBarcodes catches rows within this same restore that share a barcode, compared
      // case-insensitively.
      var clash=new System.Text.StringBuilder(); int ck=0; var batchBarcodes=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      // 补了空 createdAt 的 id（索引里的日期也要清空）
      System.Collections.Generic.List<int> blankDateIds=new System.Collections.Generic.List<int>();
      // id 还在线的（不重插，只记 restore）
      System.Collections.Generic.List<int> ghostIds=new System.Collections.Generic.List<int>();
      // A line is skipped, and never counts toward want, when it has no positive id, is already
      // restored, isn't selected, or has no "p" snapshot.
      foreach (string line in PcBatchLines(b)) {
        int id = 0; int.TryParse(ShopTicketSync.JsonBare(line,"id"), out id); if (id<=0 || b.Restored.Contains(id)) continue;
        if (!all && !want.Contains(id)) continue;
        string pj = LsSubObject(line, "p");
        if (string.IsNullOrEmpty(pj)) continue;          // 没存快照 → 跳过
        // Reinserting a product whose id is still live would duplicate it, so such ids are only
        // collected and recorded as restored in step C.
        bool idLive = PcIdLive(id);
        if (idLive) { ghostIds.Add(id); continue; }
        string live = ShopTicketSync.JsonStr(pj, "barcode").Trim();
        // A row clashes when PcBcTaken reports its barcode as taken or an earlier row of this
        // restore already claimed it. For example, if rows 5 and 9 both carry ABC, row 5 is kept
        // and row 9 is reported.
        if (PcBcTaken(live) || (live.Length>0 && !batchBarcodes.Add(live))) {
          if (ck<200) {
            if (ck>0) clash.Append(',');
            clash.Append("{\"id\":").Append(id).Append(",\"barcode\":").Append(JsonQuote(live)).Append(",\"name\":").Append(JsonQuote(ShopTicketSync.JsonStr(pj,"name"))).Append('}');
          }
          ck++;
          continue;
        }
        // 没存 createdAt → 补空日期
        if (!JsonHasField(pj, "createdAt")) { int pb0=pj.IndexOf('{'); if(pb0>=0){ string pTail=pj.Substring(pb0+1).TrimStart(); pj=pj.Substring(0,pb0+1)+"\"createdAt\":\"\""+(pTail.StartsWith("}")?"":",") + pTail; blankDateIds.Add(id); } }
        // outCur and outIds stay index-aligned, which the slice loop relies on to log exactly the
        // ids it ingested.
        outCur.Add(pj); outIds.Add(id);
      }
      // A) 分批 ingest（2000/批）；只记 ingested 的 id
      int done=0;
      // With 4500 rows the slices are [0,2000), [2000,4000) and [4000,4500). The first failed
      // slice stops the loop, so done ends at the last successful slice and later rows are neither
      // ingested nor logged.
      for (int q=0; q<outCur.Count; q+=2000) {
        int en=Math.Min(outCur.Count, q+2000);
        List<string> sub=outCur.GetRange(q,en-q);
        string body2="{\"importUpsert\":true,\"products\":[" + string.Join(",", sub.ToArray()) + "]}";
        if (!PcIngest(body2, req)) break;   // 这批插失败 → 不复活这批
        // The live-ingest notification gets the same products without the importUpsert flag. Its
        // exceptions are swallowed so they can't abort the restore.
        try { NotifyLiveIngest("{\"products\":[" + string.Join(",", sub.ToArray()) + "]}"); } catch {}  // in-place链路通知
        StringBuilder sb = new StringBuilder(); for (int i=q;i<en;i++){ if(i>q) sb.Append(','); sb.Append(outIds[i]); }
        // The restore record lists only this slice's ids, with local invariant time and the
        // trimmed user name.
        string user=(req.UserName??"").Trim(); string rb="{\"t\":\"restore\",\"b\":"+JsonQuote(b.B)+",\"ids\":["+sb+"],\"at\":"+JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture))+",\"user\":"+JsonQuote(user)+"}";
        PcAppendIndex(rb);
        done=en;
      }
      // B) 补了空日期的行：索引里的 CreatedAt 也清空
      if (blankDateIds.Count>0) {
        // Rows that got a blank createdAt also have CreatedAt emptied in the in-memory index under
        // _prodIdxLock, keyed by the id's invariant string. Ids missing from the index are
        // skipped.
        lock(_prodIdxLock){ if(_prodById!=null) for(int gi=0;gi<blankDateIds.Count;gi++){ HttpHost.ProdLite gp; if(_prodById.TryGetValue(blankDateIds[gi].ToString(CultureInfo.InvariantCulture), out gp) && gp!=null) gp.CreatedAt=""; } }
      }
      // C) id 还在线的：只记 restore（不重插）
      if (ghostIds.Count>0) {
        StringBuilder gsb = new StringBuilder(); for (int i=0;i<ghostIds.Count;i++){ if(i>0) gsb.Append(',');
          gsb.Append(ghostIds[i]); }
        // Live ids get a restore record flagged live:true and no ingest. This record is written
        // even if an ingest slice failed.
        PcAppendIndex("{\"t\":\"restore\",\"b\":"+JsonQuote(b.B)+",\"ids\":["+gsb+"],\"live\":true}");
      }
      lock(_pcLock){ _pcLast = null; }                   // 删除状态变了 → 角标立刻刷新
      try{ BootLog.Mark("[prod-clean] restore batch=" + b.B + " n=" + done + " clash=" + ck + " live=" + ghostIds.Count); }catch{}
      // ok is true only when every collected row was ingested. For example, 4500 rows with a
      // failing second slice give ok:false, n:2000, want:4500.
      return Json(200, "{\"ok\":" + (done==outCur.Count ? "true":"false") + ",\"n\":" + done + ",\"want\":" + outCur.Count
        + ",\"live\":" + ghostIds.Count + ",\"clashN\":" + ck + ",\"clash\":[" + clash + "]}");
    }

    // 回收站保留设置：keep 只允许 0 或 30
    private HttpHost.HttpRes PcBinSet(HttpHost.HttpReq req)
    {
      string body = BodyText(req.Body);
      int keep;
      // keep must parse as an invariant integer equal to 0 or 30. Anything else, including a
      // missing field, gets a 400 before the disk is touched.
      if (!int.TryParse(ShopTicketSync.JsonBare(body, "keep").Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out keep) || (keep != 0 && keep != 30))
        return Json(400, "{\"ok\":false,\"error\":\"keep\"}");
      lock (_pcBinLock) {
        Directory.CreateDirectory(PcBinDir());
        // The setting goes to a .tmp sibling first and is then swapped in with File.Replace, or
        // moved into place if no file exists yet. _pcBinLock keeps concurrent writers off the
        // shared tmp path.
        string file = Path.Combine(PcBinDir(), "settings.json"); string tmp = file + ".tmp";
        File.WriteAllText(tmp, "{\"keep\":" + keep + "}", new UTF8Encoding(false));
        if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
      }
      return Json(200, "{\"ok\":true,\"keep\":" + keep + "}");
    }

    // ================= delrecycle (delete guard) =================
    // 删除来源：先看设备类型，非本机回环一律 slave，本机才信 delSrc
    private static string DrSrcOf(string row, HttpHost.HttpReq req)
    {
      // The device kind decides first: chain and phone map to themselves, and the terminal family
      // all maps to s60.
      string kind = ((req != null ? req.DeviceKind : "") ?? "").Trim().ToLowerInvariant();
      if (kind == "chain") return "chain";
      if (kind == "phone") return "phone";
      if (kind == "term" || kind == "terminal" || kind == "pda" || kind == "handheld" || kind == "s60" || kind == "v3") return "s60";
      // Any other non-loopback caller, or a null request, is labelled slave. Only local requests
      // may name their source through delSrc, limited to the five listed values, with prod as the
      // default.
      if (req == null || !IsLoopbackIp(req.RemoteIp)) return "slave";
      string src = (ShopTicketSync.JsonStr(row, "delSrc") ?? "").Trim().ToLowerInvariant();
      if (src == "prod" || src == "query" || src == "catalog" || src == "excel" || src == "merge") return src;
      return "prod";
    }

    // 须持有 _prodIdxLock：id+条码对得上优先，其次条码，再次单 id；已 Gone 的不算
    private HttpHost.ProdLite DrFindLocked(string barcode, string id)
    {
      // Lookup order is: the id entry if its barcode matches per SameCode or no barcode was given,
      // then the barcode entry, then the id entry regardless of barcode. An id of "0" counts as no
      // id.
      barcode = (barcode ?? "").Trim(); id = (id ?? "").Trim();
      bool hasId = id.Length > 0 && id != "0";
      HttpHost.ProdLite hit = null, byId;
      if (hasId && _prodById != null && _prodById.TryGetValue(id, out byId) && byId != null && (barcode.Length == 0 || SameCode(byId.Barcode, barcode))) hit = byId;
      if (hit == null && barcode.Length > 0 && _prodByBc != null) _prodByBc.TryGetValue(barcode, out hit);
      if (hit == null && hasId && _prodById != null) _prodById.TryGetValue(id, out hit);
      // A hit already flagged Gone is reported as not found.
      if (hit != null && hit.Gone) hit = null;
      return hit;
    }

    // 写库前：记下要删的行、对应的在库商品和原始 JSON
    private System.Collections.Generic.List<HttpHost.DrCap> DrCapture(System.Collections.Generic.List<string> products, HttpHost.HttpReq req, string raw)
    {
      if (products == null || products.Count == 0) return null;
      // Returns null when there is nothing to track, so callers must handle null. A raw request
      // containing "pcBinDone":true skips capture entirely.
      if (raw != null && raw.IndexOf("\"pcBinDone\":true", StringComparison.Ordinal) >= 0) return null;
      List<HttpHost.DrCap> caps = null;
      for (int r = 0; r < products.Count; r++) {
        string row = products[r];
        if (string.IsNullOrEmpty(row) || !ProdLiteIsDeleted(row) || ShopTicketSync.IsGapFill(row)) continue;
        // Only rows marked deleted that aren't gap fills are captured. cap.Row keeps the row's
        // position so DrFinish can reread it after the write.
        var cap = new HttpHost.DrCap(); cap.Row = r; cap.Src = DrSrcOf(row, req);
        // The id is tried bare first, then as a string, so both 12 and "12" work. An unparsable id
        // leaves RowId at 0.
        string rid = ShopTicketSync.JsonBare(row, "id"); if (rid.Length == 0) rid = ShopTicketSync.JsonStr(row, "id");
        int.TryParse((rid ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cap.RowId);
        cap.RowBc = (ShopTicketSync.JsonStr(row, "barcode") ?? "").Trim();
        if (caps == null) caps = new List<HttpHost.DrCap>();
        caps.Add(cap);
      }
      // Without the index, captures come back with P unset, and DrFinish reports them as
      // not_ready.
      if (caps == null || !_prodIdxReady) return caps;
      var found = new List<HttpHost.ProdLite>(); var foundCaps = new List<HttpHost.DrCap>();
      lock (_prodIdxLock) {
        for (int h = 0; h < caps.Count; h++) {
          var cap = caps[h];
          cap.P = DrFindLocked(cap.RowBc, cap.RowId > 0 ? cap.RowId.ToString(CultureInfo.InvariantCulture) : "");
          if (cap.P != null) { cap.Id = cap.P.Id; found.Add(cap.P); foundCaps.Add(cap); }
        }
      }
      if (found.Count == 0) return caps;
      try {
        // found and foundCaps are parallel lists, so raws[k] belongs to foundCaps[k]. A read
        // failure is swallowed and leaves Raw as it was.
        List<string> raws = PcRawProducts(found);
        for (int k = 0; k < foundCaps.Count && k < raws.Count; k++) foundCaps[k].Raw = raws[k] ?? "";
      } catch {}
      return caps;
    }

    // 写库后：统计真删了几条、没删成的原因；删成的写进回收站
    private string DrFinish(System.Collections.Generic.List<HttpHost.DrCap> caps, System.Collections.Generic.List<string> products, HttpHost.HttpReq req)
    {
      // Otherwise the result is a fragment starting with a comma, meant to be appended inside an
      // existing JSON object.
      if (caps == null || caps.Count == 0) return "";
      int want = caps.Count, deleted = 0, failN = 0;
      var fail = new StringBuilder(); var bin = new List<HttpHost.DrCap>();
      for (int f = 0; f < caps.Count; f++) {
        HttpHost.DrCap cap = caps[f];
        if (cap.P == null) {
          // With no matched product there was nothing live to remove, so the row counts as deleted
          // once the index is ready.
          if (_prodIdxReady) deleted++;
          else { if (failN++ > 0) fail.Append(','); fail.Append("{\"id\":").Append(cap.RowId).Append(",\"why\":\"not_ready\"}"); }
        } else if (cap.P.Gone || !PcIdLive(cap.Id)) {
          deleted++;
          if (cap.Raw.Length > 1 && cap.Id > 0) bin.Add(cap);
        } else {
          // The reason defaults to still. Rereading the row gives uid if a captured id is now 0 or
          // empty, or barcode if the barcode was emptied.
          string why = "still";
          try {
            string row = cap.Row < products.Count ? products[cap.Row] : "";
            string rid = ShopTicketSync.JsonBare(row, "id"); if (rid.Length == 0) rid = ShopTicketSync.JsonStr(row, "id");
            string rbc = (ShopTicketSync.JsonStr(row, "barcode") ?? "").Trim();
            if (cap.RowId > 0 && (rid.Trim() == "0" || rid.Trim().Length == 0)) why = "uid";
            else if (cap.RowBc.Length > 0 && rbc.Length == 0) why = "barcode";
          } catch {}
          if (failN++ > 0) fail.Append(',');
          fail.Append("{\"id\":").Append(cap.Id).Append(",\"why\":").Append(JsonQuote(why)).Append('}');
          try { BootLog.Mark("[delrecycle] delete not applied id=" + cap.Id + " row id=" + cap.RowId + " bc=" + cap.RowBc + " why=" + why); } catch {}
        }
      }
      if (bin.Count > 0) {
        // Bin write errors are logged and swallowed so the delete counts are still returned.
        try { DrWriteBin(bin, req); }
        catch (Exception ex) { try { BootLog.Mark("[delrecycle] bin write failed: " + ex.Message); } catch {} }
      }
      return ",\"deletedN\":" + deleted + ",\"delWant\":" + want + ",\"delFail\":[" + fail + "]";
    }

    // 回收站：按当天批次 one-yyyyMMdd[-n] 追加 jsonl，并记 add 索引
    private void DrWriteBin(System.Collections.Generic.List<HttpHost.DrCap> bin, HttpHost.HttpReq req)
    {
      DateTime now = DateTime.Now;
      string at = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      string user = req != null ? (req.UserName ?? "").Trim() : "";
      string dev = req != null ? (req.DeviceId ?? "").Trim() : "";
      lock (_pcBinLock) {
        Directory.CreateDirectory(PcBinDir());
        // Entries are grouped per batch in first-seen order, so each batch file gets one append
        // and one add record carrying its count.
        var lines = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var order = new List<string>();
        for (int h = 0; h < bin.Count; h++) {
          HttpHost.DrCap cap = bin[h];
          string batch = DrPickBatchLocked(cap.Id, now, at);
          StringBuilder sb;
          if (!lines.TryGetValue(batch, out sb)) { sb = new StringBuilder(); lines[batch] = sb; counts[batch] = 0; order.Add(batch); }
          sb.Append("{\"id\":").Append(cap.Id).Append(",\"src\":").Append(JsonQuote(cap.Src)).Append(",\"at\":").Append(JsonQuote(at))
            .Append(",\"user\":").Append(JsonQuote(user)).Append(",\"dev\":").Append(JsonQuote(dev))
            .Append(",\"sold\":\"\",\"in\":\"\",\"cr\":\"\",\"p\":").Append(cap.Raw).Append("}\n");
          counts[batch] = counts[batch] + 1;
        }
        foreach (string batch in order) {
          // Each file is opened for append and flushed to disk before its add record is written to
          // the index.
          using (var fs = new FileStream(Path.Combine(PcBinDir(), batch + ".jsonl"), FileMode.Append, FileAccess.Write, FileShare.Read)) {
            byte[] bytes = new UTF8Encoding(false).GetBytes(lines[batch].ToString());
            fs.Write(bytes, 0, bytes.Length); fs.Flush(true);
          }
          PcAppendIndex("{\"t\":\"add\",\"b\":" + JsonQuote(batch) + ",\"n\":" + counts[batch] + "}");
        }
      }
    }

    // 须持有 _pcBinLock：同一 id 同一天只进一次同一批，撞了就往 -2、-3… 放
    private string DrPickBatchLocked(int id, DateTime now, string at)
    {
      // Candidates are one-<day>, then -2 up to -999, and the first batch not yet holding this id
      // wins. For example, an id already in one-<day> and one-<day>-2 goes to one-<day>-3.
      string day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
      for (int n = 1; n < 1000; n++) {
        string batch = "one-" + day + (n > 1 ? "-" + n.ToString(CultureInfo.InvariantCulture) : "");
        HashSet<int> ids;
        // Each batch's id set is read once from its jsonl file, then cached in _drIds and updated
        // on every pick.
        if (!_drIds.TryGetValue(batch, out ids)) {
          ids = new HashSet<int>();
          string file = Path.Combine(PcBinDir(), batch + ".jsonl");
          bool known = File.Exists(file);
          if (known) {
            foreach (string line in File.ReadLines(file, Encoding.UTF8)) {
              int lid;
              if (line.Length > 2 && line[0] == '{' && int.TryParse(ShopTicketSync.JsonBare(line, "id"), out lid)) ids.Add(lid);
            }
          } else {
            // With no file yet, the batch is still known if the index lists it. Otherwise a batch
            // record of kind one with n 0 is appended before first use.
            foreach (HttpHost.PcBatch pb in PcBatches()) { if (pb.B == batch) { known = true; break; } }
          }
          if (!known) PcAppendIndex("{\"t\":\"batch\",\"b\":" + JsonQuote(batch) + ",\"at\":" + JsonQuote(at) + ",\"user\":\"\",\"owner\":\"\",\"n\":0,\"kind\":\"one\"}");
          _drIds[batch] = ids;
        }
        if (!ids.Contains(id)) { ids.Add(id); return batch; }
      }
      // If all 999 names already hold the id, the -x batch is used without tracking.
      return "one-" + day + "-x";
    }

    // 合并商品后被并掉的那条：库存清零后也进回收站
    private void DrNoteMerged(HttpHost.ProdLite from, string rawFrom, HttpHost.HttpReq req)
    {
      if (from == null || from.Id <= 0 || string.IsNullOrEmpty(rawFrom)) return;
      string row = rawFrom;
      // The stock keys are dropped and re-added as 0 before the closing brace. So
      // {"a":1,"stock":5} becomes {"a":1,"stock":0,"stockShop":0,"stockWarehouse":0}, and an empty
      // object gets no leading comma.
      foreach (string key in new string[] { "stock", "stockShop", "stockWarehouse" }) row = DropJsonObjectKey(row, key);
      row = row.TrimEnd();
      if (row.EndsWith("}")) row = row.Substring(0, row.Length - 1).TrimEnd();
      row = row + (row.EndsWith("{") ? "" : ",") + "\"stock\":0,\"stockShop\":0,\"stockWarehouse\":0}";
      var cap = new HttpHost.DrCap(); cap.P = from; cap.Id = from.Id; cap.Src = "merge"; cap.Raw = row;
      var list = new List<HttpHost.DrCap>(); list.Add(cap);
      try { DrWriteBin(list, req); }
      catch (Exception ex) { try { BootLog.Mark("[delrecycle] merge bin write failed: " + ex.Message); } catch {} }
    }

    // 供应商/分类 计数（筛选下拉用）
    private HttpHost.HttpRes PcOpts()
    {
      // ok stays true here; ready:false tells the client to ask again after the index build
      // finishes.
      if (!_prodIdxReady) { PlKickProdIndex(); return Json(200, "{\"ok\":true,\"ready\":false}"); }
      var sup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      var cat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      int cnt;
      // Values are trimmed and counted case-insensitively, and blanks are left out. The first
      // casing seen becomes the key.
      foreach (HttpHost.ProdLite p in InsAllProducts()) {
        string s = (p.Supplier ?? "").Trim(); string c = (p.Category ?? "").Trim();
        if (s.Length > 0) sup[s] = sup.TryGetValue(s, out cnt) ? cnt + 1 : 1;
        if (c.Length > 0) cat[c] = cat.TryGetValue(c, out cnt) ? cnt + 1 : 1;
      }
      var sb = new StringBuilder();
      sb.Append("{\"ok\":true,\"ready\":true,\"sup\":");
      PcCountsJson(sb, sup);
      sb.Append(",\"cat\":");
      PcCountsJson(sb, cat);
      sb.Append('}');
      return Json(200, sb.ToString());
    }

    // [[名称,数量],...] 数量多的在前，最多 2000 项
    private static void PcCountsJson(StringBuilder sb, Dictionary<string, int> m)
    {
      var list = new List<KeyValuePair<string, int>>(m);
      // Sorted by count descending, with ties broken by name ascending, ignoring case.
      list.Sort((x, y) => { int c = y.Value.CompareTo(x.Value); return c != 0 ? c : string.Compare(x.Key, y.Key, StringComparison.OrdinalIgnoreCase); });
      sb.Append('[');
      for (int i = 0; i < list.Count && i < 2000; i++) {
        if (i > 0) sb.Append(',');
        sb.Append('[').Append(JsonQuote(list[i].Key)).Append(',').Append(list[i].Value).Append(']');
      }
      sb.Append(']');
    }

    // 从商品文件按偏移读原始 JSON（文件没变才读），读不到就用索引拼；库存换成当前值
    private System.Collections.Generic.List<string> PcRawProducts(System.Collections.Generic.List<HttpHost.ProdLite> ps)
    {
      var result = new List<string>(ps.Count);
      string[] spans = new string[ps.Count];
      try {
        string file = ShopFile();
        var fi = new FileInfo(file);
        // Offsets are used only if the file's size and write time match _spanBytes and _spanTicks,
        // and each SpanGen matches _spanGen. Any mismatch leaves that span null.
        if (fi.Exists && fi.Length == _spanBytes && fi.LastWriteTimeUtc.Ticks == _spanTicks) {
          using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            for (int i = 0; i < ps.Count; i++) {
              HttpHost.ProdLite p = ps[i];
              // Spans that start below 0, are shorter than 2 bytes, or run past the file end are
              // skipped. The long sum avoids int overflow.
              if (p.FileOff < 0 || p.FileLen < 2 || (long)p.FileOff + (long)p.FileLen > fi.Length || p.SpanGen != _spanGen) continue;
              byte[] buf = new byte[p.FileLen];
              fs.Position = (long)p.FileOff;
              int got = 0;
              // A short read, a first byte other than '{', or a SpanIsProduct rejection discards
              // the span.
              while (got < buf.Length) { int r = fs.Read(buf, got, buf.Length - got); if (r <= 0) break; got += r; }
              if (got == buf.Length && buf[0] == (byte)'{' && SpanIsProduct(buf, p)) spans[i] = Encoding.UTF8.GetString(buf);
            }
          }
        }
      } catch {}
      for (int k = 0; k < ps.Count; k++) {
        HttpHost.ProdLite p = ps[k];
        string raw = spans[k];
        // Without a usable span, the index-built ProdLiteObjectJson is used as-is.
        if (string.IsNullOrEmpty(raw)) { result.Add(ProdLiteObjectJson(p)); continue; }
        foreach (string key in new string[] { "stock", "stockShop", "stockWarehouse", "deleted", "deletedAt" }) raw = DropJsonObjectKey(raw, key);
        raw = raw.TrimEnd();
        if (raw.EndsWith("}")) raw = raw.Substring(0, raw.Length - 1).TrimEnd();
        // The stock and deletion keys are stripped, then stock and stockShop both take StockShop
        // and stockWarehouse takes StockWh.
        raw = raw + (raw.EndsWith("{") ? "" : ",") + "\"stock\":" + NumInv(p.StockShop) + ",\"stockShop\":" + NumInv(p.StockShop) + ",\"stockWarehouse\":" + NumInv(p.StockWh) + "}";
        result.Add(raw);
      }
      return result;
    }

    // ================= 导入包（bohao-import）=================
    // POST /api/bohao-import/<op>：仅本机回环可调用
    // op: upload/open/start（POST），status/report/list（GET）
    // req.Body 为字节数组（UTF8）
    private string BhRoot()
    {
      return Path.Combine(_dataDir, "imports");
    }

    private string BhDir(string pkg)
    {
      return Path.Combine(BhRoot(), "bohao-" + pkg);
    }

    private HttpHost.HttpRes HandleBohaoImport(HttpHost.HttpReq req, string path, string method, bool loop)
    {
      // Non-loopback callers get 403, and slave hubs refuse before any op is parsed.
      if (!loop) return Json(403, "{\"ok\":false,\"error\":\"local_only\"}");
      // slave 端不做导入
      if (HubKind() == "slave") return Json(200,"{\"ok\":false,\"error\":\"slave\"}");
      // The op is the path after the prefix with any query string cut off.
      string op = path.Substring("/api/bohao-import/".Length); int q=op.IndexOf('?'); if(q>=0) op=op.Substring(0,q);
      string raw = (req!=null && req.Body!=null) ? Encoding.UTF8.GetString(req.Body) : "";
      // Handler exceptions become 200 responses with ok:false and the message. Unknown op and
      // method pairs fall through to 404.
      try {
        if (op=="upload" && method=="POST") return BhUpload(raw);
        if (op=="open" && method=="POST") return BhOpen(raw);
        if (op=="start" && method=="POST") return BhStart(raw);
        if (op=="status" && method=="GET") return BhStatus(QueryVal(req.Path,"pkg"));
        if (op=="report" && method=="GET") return BhReportGet(QueryVal(req.Path,"pkg"));
        if (op=="list" && method=="GET") return BhList();
      } catch(Exception ex) { return Json(200,"{\"ok\":false,\"error\":\"exception\",\"msg\":"+ShopTicketSync.JsonQuote(ex.Message)+"}"); }
      return Json(404,"{\"ok\":false,\"error\":\"not_found\"}");
    }

    // id 白名单：8~40 位，只允许 0-9 a-z -
    private static bool BhIdOk(string id)
    {
      // For example, abcd-1234 passes, while uppercase letters, dots, slashes or underscores fail,
      // so the id can't add path separators to file names.
      if (string.IsNullOrEmpty(id) || id.Length<8 || id.Length>40) return false;
      foreach (char c in id) { if(!((c>='0'&&c<='9')||(c>='a'&&c<='z')||c=='-')) return false; }
      return true;
    }

    // POST upload：{id,off,b64}，off 须等于已收长度（off=0 重新开始）
    private HttpHost.HttpRes BhUpload(string raw)
    {
      string id = ShopTicketSync.JsonStr(raw,"id") ?? "";
      if (!BhIdOk(id)) return Json(400,"{\"ok\":false,\"error\":\"id\"}");
      // A missing or unparsable off parses to 0, which restarts the upload.
      long off; long.TryParse(ShopTicketSync.JsonBare(raw,"off"),NumberStyles.Integer,CultureInfo.InvariantCulture,out off);
      string b64 = ShopTicketSync.JsonStr(raw,"b64") ?? "";
      byte[] chunk; try { chunk = Convert.FromBase64String(b64); } catch { return Json(400,"{\"ok\":false,\"error\":\"b64\"}"); }
      Directory.CreateDirectory(BhRoot());
      string part = Path.Combine(BhRoot(), "upload-"+id+".part");
      if (off==0 && File.Exists(part)) File.Delete(part);
      using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
        // Chunks must arrive in order: off has to equal the bytes already stored. Otherwise
        // nothing is written, and have reports the current length so the client can resume from
        // there.
        if (fs.Length != off) return Json(200,"{\"ok\":false,\"error\":\"off\",\"have\":"+fs.Length+"}");
        fs.Seek(off, SeekOrigin.Begin); fs.Write(chunk,0,chunk.Length);
        return Json(200,"{\"ok\":true,\"have\":"+fs.Length+"}");
      }
    }
  }
}
