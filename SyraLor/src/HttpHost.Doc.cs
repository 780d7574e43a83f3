/*
 * Keeps the office inbox, a list of items merged from an upstream list, saved to a JSON file,
 * served through the /api/office-inbox endpoints and pruned by housekeeping. All item state lives
 * in _offinItems under _offinLock. Each change sets _offinDirty inside the lock and then calls
 * OffinSave, which takes a snapshot and writes it outside the lock. OffinItemJson gives every item
 * two shapes: a flat disk record, and a nested API view with derived have/gone/done/skip/claim
 * fields. Claims live only in memory, while done and skip marks are saved. A failed list load
 * (_offinLoadBad) blocks saves, housekeeping and done/skip writes.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyraLor {
public sealed partial class HttpHost {
    // ---------- 公倉文件：伺服器落盤 ----------

    static void OffinItemJson(StringBuilder sb, OffinItem x, bool disk, long now) {
        // Writes one item as a JSON object into sb. With disk true it writes the flat record that
        // OffinSave persists, with 0/1 flags; now is not read in that branch. With disk false it
        // writes the API view, whose booleans and nested done/skip/claim objects are derived
        // against now.
        sb.Append("{\"id\":").Append(JsonQuote(x.Id));
        sb.Append(",\"name\":").Append(JsonQuote(x.Name)).Append(",\"mime\":").Append(JsonQuote(x.Mime));
        sb.Append(",\"size\":").Append(x.Size.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"from\":").Append(JsonQuote(x.From)).Append(",\"subj\":").Append(JsonQuote(x.Subj));
        sb.Append(",\"byName\":").Append(JsonQuote(x.ByName));
        OffinNoteJson(sb, x, disk);
        if (x.Auto) sb.Append(",\"auto\":1");
        sb.Append(",\"at\":").Append(x.At.ToString(CultureInfo.InvariantCulture));
        if (disk) {
            sb.Append(",\"file\":").Append(JsonQuote(x.File));
            sb.Append(",\"gone\":").Append(x.Gone ? "1" : "0");
            sb.Append(",\"srvDoneAt\":").Append(x.SrvDoneAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"srvDoneSup\":").Append(JsonQuote(x.SrvDoneSup)).Append(",\"srvDoneN\":").Append(x.SrvDoneN.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"doneAt\":").Append(x.DoneAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"doneSup\":").Append(JsonQuote(x.DoneSup)).Append(",\"doneBy\":").Append(JsonQuote(x.DoneBy));
            sb.Append(",\"doneDev\":").Append(JsonQuote(x.DoneDev)).Append(",\"doneKind\":").Append(JsonQuote(x.DoneKind));
            sb.Append(",\"doneName\":").Append(JsonQuote(x.DoneName)).Append(",\"doneTill\":").Append(x.DoneTill.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"doneN\":").Append(x.DoneN.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"acked\":").Append(x.Acked ? "1" : "0");
            // The disk record keeps skip fields even on completed items, so a done-and-skipped
            // state survives a reload unchanged.
            OffinSkipJson(sb, x, true);
            sb.Append('}');
            return;
        }
        // 604800000 ms is 7 days, so a row whose At is older than that reports gone even before
        // housekeeping sets Gone.
        bool gone = x.Gone || (x.At > 0 && (now - x.At) > 604800000L); // 7 天視同不在磁碟
        // have needs both a stored file name and a non-gone row; an item that has not been
        // downloaded yet (empty File) reports have=false, gone=false.
        sb.Append(",\"have\":").Append((x.File.Length > 0 && !gone) ? "true" : "false");
        sb.Append(",\"gone\":").Append(gone ? "true" : "false");
        // A local done (DoneAt) takes priority over the upstream done (SrvDoneAt); when both are
        // set, only the local one with its operator fields is shown.
        if (x.DoneAt > 0) {
            sb.Append(",\"done\":{\"at\":").Append(x.DoneAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"sup\":").Append(JsonQuote(x.DoneSup)).Append(",\"n\":").Append(x.DoneN.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"by\":").Append(JsonQuote(x.DoneBy)).Append(",\"dev\":").Append(JsonQuote(x.DoneDev));
            sb.Append(",\"devKind\":").Append(JsonQuote(x.DoneKind)).Append(",\"devName\":").Append(JsonQuote(x.DoneName));
            sb.Append(",\"devTill\":").Append(x.DoneTill.ToString(CultureInfo.InvariantCulture)).Append('}');
        } else if (x.SrvDoneAt > 0) {
            // 僅主機代投：無操作歸屬欄，by/dev 留空
            sb.Append(",\"done\":{\"at\":").Append(x.SrvDoneAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"sup\":").Append(JsonQuote(x.SrvDoneSup)).Append(",\"n\":").Append(x.SrvDoneN.ToString(CultureInfo.InvariantCulture)).Append('}');
        } else sb.Append(",\"done\":null");
        // 已完成只帶 done，不帶 skip
        if (x.DoneAt <= 0 && x.SrvDoneAt <= 0) OffinSkipJson(sb, x, false);
        // A claim is shown only while it is younger than OffinClaimMs and the item is neither
        // locally done nor skipped; an expired claim just disappears from the view, without being
        // cleared.
        if (x.DoneAt <= 0 && x.SkipAt <= 0 && x.ClaimAt > 0 && (now - x.ClaimAt) < OffinClaimMs) {
            sb.Append(",\"claim\":{\"at\":").Append(x.ClaimAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"by\":").Append(JsonQuote(x.ClaimBy)).Append(",\"dev\":").Append(JsonQuote(x.ClaimDev));
            sb.Append(",\"devKind\":").Append(JsonQuote(x.ClaimKind)).Append(",\"devName\":").Append(JsonQuote(x.ClaimName));
            sb.Append(",\"devTill\":").Append(x.ClaimTill.ToString(CultureInfo.InvariantCulture)).Append('}');
        }
        sb.Append('}');
    }

    /// <summary>
    /// Saves the list only when something changed, a list exists and the load did not fail, so a
    /// list that failed to load is never overwritten with a partial one.
    /// </summary>
    void OffinSave() {
        string data;
        lock (_offinLock) {
            if (!_offinDirty || _offinItems == null || _offinLoadBad) return;
            var sb = new StringBuilder();
            sb.Append("{\"v\":1,\"items\":[");
            for (int i = 0; i < _offinItems.Count; i++) {
                if (i > 0) sb.Append(',');
                // now is passed as 0 because the disk branch of OffinItemJson does not use it.
                OffinItemJson(sb, _offinItems[i], true, 0);
            }
            sb.Append("]}");
            data = sb.ToString();
            // Dirty is cleared inside the lock, before the write, so a change made while the file
            // is being written sets it again and is not lost by the next save.
            _offinDirty = false;
        }
        // 寫檔 IO 放鎖外；寫失敗則重新標 dirty，下次再寫
        if (!WriteAtomicOk(OffinListFile(), Encoding.UTF8.GetBytes(data), true))
            lock (_offinLock) _offinDirty = true;
    }

    // 依上游清單合併：新增/更新列；磁碟上有但清單沒有 → 標 gone
    void OffinMerge(List<object> rows) {
        // Collects the ids present in this upstream batch; the second pass marks every stored row
        // not in it as gone.
        var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
        lock (_offinLock) {
            // A null list (not loaded yet) is replaced by an empty one, so the merge can still
            // run.
            if (_offinItems == null) _offinItems = new List<OffinItem>();
            for (int i = 0; i < rows.Count; i++) {
                var o = rows[i] as Dictionary<string, object>;
                if (o == null) continue;
                string id = OffinSafeId(MiniJson.Str(o, "id"));
                // Rows whose id changes under OffinSafeId are dropped, not renamed, so an id is
                // always stored exactly as upstream sent it.
                if (id.Length == 0 || id != MiniJson.Str(o, "id")) continue;
                seen[id] = true;
                var item = OffinFind(id);
                if (item == null) {
                    item = new OffinItem();
                    item.Id = id;
                    _offinItems.Add(item);
                    _offinDirty = true;
                }
                string name = OffinClip(MiniJson.Str(o, "name"), 160);
                string mime = OffinClip(MiniJson.Str(o, "mime"), 100);
                string from = OffinClip(MiniJson.Str(o, "from"), 160);
                string subj = OffinClip(MiniJson.Str(o, "subj"), 200);
                string bn = OffinClip(MiniJson.Str(o, "byName"), 60);
                long sz = MiniJson.Long(o, "size"), at = MiniJson.Long(o, "at"), done = MiniJson.Long(o, "doneAt");
                object av = MiniJson.Get(o, "auto");
                // auto is accepted either as a JSON boolean true or as the number 1; anything else
                // means off.
                bool autoOn = (av is bool && (bool)av) || MiniJson.Long(o, "auto") == 1L;
                if (OffinNoteMerge(o, item)) _offinDirty = true;
                // Only a real difference marks the list dirty. A row that was gone and shows up
                // again upstream has Gone reset here.
                if (item.Name != name || item.Mime != mime || item.From != from || item.Subj != subj || item.ByName != bn || item.Size != sz ||
                    item.At != at || item.Gone || item.Auto != autoOn) {
                    item.Name = name; item.Mime = mime; item.From = from; item.Subj = subj; item.ByName = bn; item.Size = sz;
                    item.At = at; item.Gone = false; item.Auto = autoOn;
                    _offinDirty = true;
                }
                // The upstream done mark is copied only when it is set and differs from the stored
                // one; a later upstream 0 never clears an existing SrvDoneAt.
                if (done > 0 && item.SrvDoneAt != done) { item.SrvDoneAt = done; item.SrvDoneSup = OffinClip(MiniJson.Str(o, "doneSup"), ProdCodeMaxLen); item.SrvDoneN = (int)MiniJson.Long(o, "doneN"); _offinDirty = true; }
            }
            for (int i = 0; i < _offinItems.Count; i++) {
                var item = _offinItems[i];
                if (!seen.ContainsKey(item.Id) && !item.Gone) { item.Gone = true; _offinDirty = true; }
            }
        }
        // Saves after leaving the lock, because OffinSave takes _offinLock itself.
        OffinSave();
    }

    // 背景回收：7 天前的檔刪除以釋放空間（列留給已完成單查紀錄）；沒 ack 的已完成單保留
    void OffinHousekeep() {
        // Runs on every call, but the full pass happens only when OffinMin*10 ms have passed since
        // _offinHouseAt; other calls only flush pending changes.
        long now = OfficeUnixMs();
        if (now - _offinHouseAt < OffinMin * 10L) { OffinSave(); return; } // 至多 10 週期才做一次（其餘只順手寫檔）
        _offinHouseAt = now;
        var deletes = new List<string>();
        var keepFiles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        lock (_offinLock) {
            if (_offinItems == null || _offinLoadBad) return;   // 磁碟損壞：不動落盤
            var next = new List<OffinItem>();
            for (int i = 0; i < _offinItems.Count; i++) {
                var x = _offinItems[i];
                // Rows past 7 days, or gone upstream, give up their file. File is cleared in
                // memory right away, and the actual delete waits until after the save.
                bool tooOld = x.At > 0 && (now - x.At) > 604800000L;
                if (tooOld || x.Gone) {
                    if (x.File.Length > 0) { deletes.Add(x.File); x.File = ""; _offinDirty = true; }
                }
                if (tooOld && !x.Gone) { x.Gone = true; _offinDirty = true; }
                // A row is kept when it has no timestamp, is within OffinKeepRowMs, or is locally
                // done but not yet acked; OffinDone resets Acked, so a fresh completion is never
                // pruned before the ack.
                bool keepRow = x.At <= 0 || (now - x.At) <= OffinKeepRowMs || (x.DoneAt > 0 && !x.Acked);
                if (!keepRow) {
                    if (x.File.Length > 0) deletes.Add(x.File);
                    _offinDirty = true; continue;
                }
                if (x.File.Length > 0) keepFiles[x.File] = true;
                next.Add(x);
            }
            // Sorts newest first, so trimming from the end of the list below removes the oldest
            // rows.
            next.Sort((a, b) => b.At.CompareTo(a.At));
            while (next.Count > 500) {                      // 超過上限砍最舊（連同對應檔）
                var old = next[next.Count - 1];
                // The trimmed row's file is taken out of keepFiles, so the orphan sweep below
                // cannot spare it.
                if (old.File.Length > 0) { deletes.Add(old.File); keepFiles.Remove(old.File); }
                next.RemoveAt(next.Count - 1); _offinDirty = true;
            }
            _offinItems = next;
        }
        // The list is written before files are removed, so the saved list no longer names the
        // files being deleted.
        OffinSave();
        // Delete errors are ignored. The file sweep below retries any leftover file once it is old
        // enough.
        foreach (var f in deletes) try { File.Delete(Path.Combine(OffinDir(), f)); } catch { }
        // 孤兒檔：無列、不在 keepFiles、超過 7 天 → 刪（tmp 未滿一小時先留）
        try {
            var dir = OffinDir(); if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir)) {
                var name = Path.GetFileName(f);
                // The list and supplier map files, with any name that starts like them, and every
                // file still referenced by a row are never swept.
                if (name.StartsWith("list.json", StringComparison.OrdinalIgnoreCase) || name.StartsWith("supmap.json", StringComparison.OrdinalIgnoreCase) || keepFiles.ContainsKey(name)) continue;
                // A .tmp file under one hour old is skipped, because it may be a write still in
                // progress.
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalHours < 1) continue;
                // Deletes by file age, not by row age: an orphan is removed only once its last
                // write is 7 days old.
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalMilliseconds >= 604800000L) try { File.Delete(f); } catch { }
            }
        } catch { }
    }

    // ---------- HTTP：/api/office-inbox* ----------
    HttpRes HandleOfficeInbox(HttpReq req, string path, string method, string device) {
        // On a slave hub every call, whatever its method or path, gets an empty, switched-off
        // list.
        if (HubKind() == "slave") return Json(200, "{\"ok\":true,\"on\":false,\"slave\":true,\"items\":[]}"); // 副機無 inbox
        OffinEnsureLoaded();
        if (path == "/api/office-inbox") {
            if (method != "GET") return Json(405, "{\"ok\":false}");
            return Json(200, OffinListJson());
        }
        if (path == "/api/office-inbox/file") {
            if (method != "GET") return Json(405, "{\"ok\":false}");
            return OffinFileReply(QueryVal(req.Path, "id"));
        }
        if (path == "/api/office-inbox/claim" || path == "/api/office-inbox/done" || path == "/api/office-inbox/skip" || path == "/api/office-inbox/supmap") {
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string body = BodyText(req.Body);
            Dictionary<string, object> o = null;
            try { o = MiniJson.Parse(body ?? "") as Dictionary<string, object>; } catch { o = null; }
            if (o == null) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            string dev = OffinClip(MiniJson.Str(o, "dev"), 80);
            // For a request that is not from loopback, or that is relayed, the device name passed
            // in replaces the dev from the body. Claim, done and skip ownership then follows that
            // device instead of whatever the caller wrote.
            bool crossHost = !IsLoopbackIp(req.RemoteIp) || req.Relay;
            if (crossHost && !string.IsNullOrEmpty(device)) dev = OffinClip(device, 80);
            if (path == "/api/office-inbox/skip") return OffinSkip(o, dev);
            if (path == "/api/office-inbox/supmap") return OffinSupMap(o, dev);
            return path == "/api/office-inbox/claim" ? OffinClaim(o, dev) : OffinDone(o, dev);
        }
        return Json(404, "{\"ok\":false,\"error\":\"not_found\"}");
    }

    /// <summary>
    /// Builds the API list. The item list is copied under the lock so it can be sorted without
    /// holding the lock, then written under the lock again because the item objects are still
    /// shared and mutable.
    /// </summary>
    string OffinListJson() {
        long now = OfficeUnixMs();
        List<OffinItem> items;
        lock (_offinLock) items = _offinItems != null ? new List<OffinItem>(_offinItems) : new List<OffinItem>();
        // Order: open items (rank 0) first, then skipped (rank 1, most recent skip first), then
        // done or gone (rank 2); within ranks 0 and 2, the newest At comes first.
        items.Sort((a, b) => {
            int ra = OffinSortRank(a, now), rb = OffinSortRank(b, now);
            if (ra != rb) return ra.CompareTo(rb);
            if (ra == 1) return b.SkipAt.CompareTo(a.SkipAt);
            return b.At.CompareTo(a.At);
        });
        var sb = new StringBuilder();
        sb.Append("{\"ok\":true,\"on\":").Append(_offinOn ? "true" : "false");
        sb.Append(",\"err\":").Append(JsonQuote(_offinErr ?? ""));
        // The timestamps are read with Interlocked.Read, so a 64-bit value written by another
        // thread is never read half-updated.
        sb.Append(",\"okAt\":").Append(Interlocked.Read(ref _offinOkAt).ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"tryAt\":").Append(Interlocked.Read(ref _offinTryAt).ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"now\":").Append(now.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"items\":[");
        lock (_offinLock) for (int i = 0; i < items.Count; i++) { if (i > 0) sb.Append(','); OffinItemJson(sb, items[i], false, now); }
        sb.Append(']');
        lock (_offinLock) OffinMapListJsonLocked(sb, items); // 鎖內輸出 supmap
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Wraps the API view of a single item, used to return the current state with a refusal or with
    /// a skip result.
    /// </summary>
    static string OffinDoneJson(OffinItem x, long now) {
        var sb = new StringBuilder();
        OffinItemJson(sb, x, false, now);
        return sb.ToString();
    }

    /// <summary>
    /// Returns the stored file as JSON with base64 content. The checks run in order: missing, done,
    /// skipped, gone, then not downloaded yet.
    /// </summary>
    HttpRes OffinFileReply(string id) {
        id = id ?? "";
        long now = OfficeUnixMs();
        string file;
        string head;
        lock (_offinLock) {
            var x = OffinFind(id);
            if (x == null) return Json(200, "{\"ok\":false,\"error\":\"no_item\"}");
            if (x.DoneAt > 0 || x.SrvDoneAt > 0) return Json(200, "{\"ok\":false,\"error\":\"done\",\"item\":" + OffinDoneJson(x, now) + "}");
            if (x.SkipAt > 0) return Json(200, "{\"ok\":false,\"error\":\"skipped\",\"item\":" + OffinDoneJson(x, now) + "}");
            if (x.Gone || (x.At > 0 && (now - x.At) > 604800000L)) return Json(200, "{\"ok\":false,\"error\":\"gone\"}");
            if (x.File.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"not_yet\"}");
            file = x.File;
            // The JSON is opened up to the start of the b64 string, and the file name is captured
            // while still under the lock. The read then happens outside the lock.
            head = "{\"ok\":true,\"id\":" + JsonQuote(x.Id) + ",\"name\":" + JsonQuote(x.Name) + ",\"mime\":" + JsonQuote(x.Mime) + ",\"b64\":\"";
        }
        byte[] raw = null;
        try { raw = File.ReadAllBytes(Path.Combine(OffinDir(), file)); } catch { raw = null; }
        // An unreadable or empty file is treated as not downloaded: the name is cleared and the
        // background loop is woken to fetch the file again.
        if (raw == null || raw.Length == 0) {
            lock (_offinLock) {
                var x = OffinFind(id);   // 只清同一檔名，避免誤清其間換上的新檔
                if (x != null && x.File == file) { x.File = ""; _offinDirty = true; }
            }
            // 磁碟丟檔：喚醒背景重抓
            try { _offinWake.Set(); } catch { }
            return Json(200, "{\"ok\":false,\"error\":\"not_yet\"}");
        }
        // The JSON is put together as bytes; base64 characters need no escaping. For example, head
        // + "QUJD" + a closing quote and brace, hence the 2 extra bytes.
        var pre = Encoding.UTF8.GetBytes(head);
        var b64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(raw));
        var outB = new byte[pre.Length + b64.Length + 2];
        Buffer.BlockCopy(pre, 0, outB, 0, pre.Length);
        Buffer.BlockCopy(b64, 0, outB, pre.Length, b64.Length);
        outB[outB.Length - 2] = (byte)'"';
        outB[outB.Length - 1] = (byte)'}';
        return new HttpRes(200, "application/json; charset=utf-8", outB);
    }

    /// <summary>
    /// Reads the operator fields from the body with length clips; devTill outside 0..99 becomes 0.
    /// </summary>
    static void OffinWho(Dictionary<string, object> o, string dev, out string by, out string kind, out string name, out int till) {
        by = OffinClip(MiniJson.Str(o, "by"), 40);
        kind = OffinClip(MiniJson.Str(o, "devKind"), 12);
        name = OffinClip(MiniJson.Str(o, "devName"), 40);
        till = (int)MiniJson.Long(o, "devTill"); if (till < 0 || till > 99) till = 0;
    }

    HttpRes OffinClaim(Dictionary<string, object> o, string dev) {
        string id = MiniJson.Str(o, "id");
        string by, kind, name; int till;
        OffinWho(o, dev, out by, out kind, out name, out till);
        long now = OfficeUnixMs();
        lock (_offinLock) {
            var x = OffinFind(id);
            if (x == null) return Json(200, "{\"ok\":false,\"error\":\"no_item\"}");
            if (x.DoneAt > 0 || x.SrvDoneAt > 0) return Json(200, "{\"ok\":false,\"error\":\"taken\",\"item\":" + OffinDoneJson(x, now) + "}");
            if (x.SkipAt > 0) return Json(200, "{\"ok\":false,\"error\":\"skipped\",\"item\":" + OffinDoneJson(x, now) + "}");
            // A claim blocks others only while it is fresh and held by a different device. The
            // same device can claim again, which refreshes ClaimAt, and an expired claim is simply
            // taken over.
            bool live = x.ClaimAt > 0 && (now - x.ClaimAt) < OffinClaimMs && !string.Equals(x.ClaimDev, dev, StringComparison.Ordinal);
            if (live) return Json(200, "{\"ok\":false,\"error\":\"taken\",\"item\":" + OffinDoneJson(x, now) + "}");
            x.ClaimAt = now; x.ClaimDev = dev; x.ClaimBy = by; x.ClaimKind = kind; x.ClaimName = name; x.ClaimTill = till;
            // 認領是短壽命狀態：刻意不落盤
        }
        return Json(200, "{\"ok\":true}");
    }

    /// <summary>
    /// Records a local completion. Unlike claim, it is refused only when DoneAt is already set, so
    /// an item the upstream marked done (SrvDoneAt) can still be recorded locally.
    /// </summary>
    HttpRes OffinDone(Dictionary<string, object> o, string dev) {
        string id = MiniJson.Str(o, "id");
        string by, kind, name; int till;
        OffinWho(o, dev, out by, out kind, out name, out till);
        string sup = OffinClip(MiniJson.Str(o, "sup"), ProdCodeMaxLen);
        long n = MiniJson.Long(o, "n");
        // The count n is clamped to 0..100000 before the int cast. For example, -5 becomes 0 and
        // 250000 becomes 100000.
        if (n < 0) n = 0;
        if (n > 100000L) n = 100000L;
        long now = OfficeUnixMs();
        lock (_offinLock) {
            // Refused while the list load is bad, because a save would be blocked and the
            // completion would be lost.
            if (_offinLoadBad) return Json(200, "{\"ok\":false,\"error\":\"busy\"}");  // 壞檔不寫
            var x = OffinFind(id);
            if (x == null) return Json(200, "{\"ok\":false,\"error\":\"no_item\"}");
            if (x.DoneAt > 0) return Json(200, "{\"ok\":false,\"error\":\"taken\",\"item\":" + OffinDoneJson(x, now) + "}");
            // A completion resets Acked and drops any claim; the first caller wins, and later done
            // calls get taken along with the recorded item.
            x.DoneAt = now; x.DoneSup = sup; x.DoneN = (int)n; x.DoneBy = by; x.DoneDev = dev; x.DoneKind = kind; x.DoneName = name; x.DoneTill = till; x.Acked = false; x.ClaimAt = 0;
            // 完成即清除跳過
            OffinSkipClear(x);
            _offinDirty = true;
        }
        OffinSave();
        OffinLogOnce("[office-inbox] done " + OffinSafeId(id) + " n=" + n.ToString(CultureInfo.InvariantCulture));
        Interlocked.Exchange(ref _offinNextAck, 0);      // 下一輪即補 ack
        try { _offinWake.Set(); } catch { }
        return Json(200, "{\"ok\":true}");
    }

    // ---------- 跳過（無需PO） ----------
    static string OffinSkipWhy(string why) {
        string w = (why ?? "").Trim();  // 未知原因存空白，不拒收
        return (w == "other" || w == "notpo" || w == "dup") ? w : "";
    }

    /// <summary>
    /// Sort bucket used by OffinListJson: 2 for done or gone, 1 for skipped, 0 for open. Done is
    /// checked first, so a done item that was also skipped still sorts as done.
    /// </summary>
    static int OffinSortRank(OffinItem x, long now) {
        if (x.DoneAt > 0 || x.SrvDoneAt > 0) return 2;
        if (x.SkipAt > 0) return 1;
        if (x.Gone || (x.At > 0 && (now - x.At) > 604800000L)) return 2;   // 消失也去底（不可下載）
        return 0;
    }

    static void OffinSkipClear(OffinItem x) { x.SkipAt = 0; x.SkipBy = ""; x.SkipDev = ""; x.SkipWhy = ""; x.SkipKind = ""; x.SkipName = ""; x.SkipTill = 0; }

    /// <summary>
    /// Reads skip fields from a disk record. A missing or non-positive skipAt clears every skip
    /// field, so a skip is never half restored. The reason goes through the same whitelist as new
    /// skips.
    /// </summary>
    static void OffinSkipParse(Dictionary<string, object> r, OffinItem x) {
        x.SkipAt = MiniJson.Long(r, "skipAt");
        if (x.SkipAt <= 0) { OffinSkipClear(x); return; }
        x.SkipBy = MiniJson.Str(r, "skipBy");
        x.SkipDev = MiniJson.Str(r, "skipDev");
        x.SkipWhy = OffinSkipWhy(MiniJson.Str(r, "skipWhy"));
        x.SkipKind = MiniJson.Str(r, "skipKind");
        x.SkipName = MiniJson.Str(r, "skipName");
        x.SkipTill = (int)MiniJson.Long(r, "skipTill");
    }

    /// <summary>
    /// Writes nothing when there is no skip. Otherwise it writes flat skip* fields for disk, or a
    /// nested skip object for the API.
    /// </summary>
    static void OffinSkipJson(StringBuilder sb, OffinItem x, bool disk) {
        if (x.SkipAt <= 0) return;
        if (disk) {
            sb.Append(",\"skipAt\":").Append(x.SkipAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"skipBy\":").Append(JsonQuote(x.SkipBy)).Append(",\"skipDev\":").Append(JsonQuote(x.SkipDev));
            sb.Append(",\"skipWhy\":").Append(JsonQuote(x.SkipWhy)).Append(",\"skipKind\":").Append(JsonQuote(x.SkipKind));
            sb.Append(",\"skipName\":").Append(JsonQuote(x.SkipName)).Append(",\"skipTill\":").Append(x.SkipTill.ToString(CultureInfo.InvariantCulture));
            return;
        }
        sb.Append(",\"skip\":{\"at\":").Append(x.SkipAt.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"by\":").Append(JsonQuote(x.SkipBy)).Append(",\"dev\":").Append(JsonQuote(x.SkipDev));
        sb.Append(",\"devKind\":").Append(JsonQuote(x.SkipKind)).Append(",\"devName\":").Append(JsonQuote(x.SkipName));
        sb.Append(",\"devTill\":").Append(x.SkipTill.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"why\":").Append(JsonQuote(x.SkipWhy)).Append('}');
    }

    /// <summary>
    /// Reads a flag sent either as a JSON boolean or as the number 1.
    /// </summary>
    static bool OffinTrue(Dictionary<string, object> o, string key) {
        object v = MiniJson.Get(o, key);
        if (v is bool) return (bool)v;
        return MiniJson.Long(o, key) == 1;
    }

    /// <summary>
    /// Marks an item as not needing a PO, or undoes that when undo is true. Both are refused on
    /// done items. Skipping an item that is already skipped changes nothing and still returns ok
    /// with the current item.
    /// </summary>
    HttpRes OffinSkip(Dictionary<string, object> o, string dev) {
        string id = MiniJson.Str(o, "id");
        bool undo = OffinTrue(o, "undo");
        string by, kind, name; int till;
        OffinWho(o, dev, out by, out kind, out name, out till);
        string why = OffinSkipWhy(MiniJson.Str(o, "why"));
        long now = OfficeUnixMs();
        string done;
        lock (_offinLock) {
            if (_offinLoadBad) return Json(200, "{\"ok\":false,\"error\":\"busy\"}");
            var x = OffinFind(id);
            if (x == null) return Json(200, "{\"ok\":false,\"error\":\"no_item\"}");
            if (x.DoneAt > 0 || x.SrvDoneAt > 0) return Json(200, "{\"ok\":false,\"error\":\"done\",\"item\":" + OffinDoneJson(x, now) + "}");
            if (undo) {
                // Undo clears skip fields only if a skip exists, and it does not check which
                // device made the skip.
                if (x.SkipAt > 0) { OffinSkipClear(x); _offinDirty = true; }
            } else if (x.SkipAt <= 0) {   // 已是「無需PO」：原因/工號不覆寫（先到先得，同認領）
                bool live = x.ClaimAt > 0 && (now - x.ClaimAt) < OffinClaimMs && !string.Equals(x.ClaimDev, dev, StringComparison.Ordinal);
                if (live) return Json(200, "{\"ok\":false,\"error\":\"taken\",\"item\":" + OffinDoneJson(x, now) + "}");
                x.SkipAt = now; x.SkipBy = by; x.SkipDev = dev; x.SkipKind = kind; x.SkipName = name; x.SkipTill = till; x.SkipWhy = why;
                x.ClaimAt = 0;           // 跳過蓋掉任何進行中認領
                _offinDirty = true;
            }
            // The item snapshot is taken inside the lock, so the reply matches the state this call
            // left behind.
            done = OffinDoneJson(x, now);
        }
        OffinSave();
        OffinLogOnce("[office-inbox] " + (undo ? "unskip " : "skip ") + OffinSafeId(id) + (why.Length > 0 ? " why=" + why : ""));
        return Json(200, "{\"ok\":true,\"item\":" + done + "}");
    }

    /// <summary>
    /// Path of the supplier map file; housekeeping excludes this name from the orphan sweep.
    /// </summary>
    string OffinMapFile() {
        return Path.Combine(OffinDir(), "supmap.json");
    }

    // 地址正規化：取 <> 內、去空白、轉小寫，須恰有一個 @
    static string OffinAddr(string raw) {
        string s = (raw ?? "").Trim();
        int lt = s.LastIndexOf('<');
        if (lt >= 0) { int gt = s.LastIndexOf('>'); if (gt > lt) s = s.Substring(lt + 1, gt - lt - 1); }
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++) if (!char.IsWhiteSpace(s[i])) sb.Append(char.ToLowerInvariant(s[i]));
        s = sb.ToString();
        int at = s.IndexOf('@');
        // Returns "" when the result is longer than 254 characters, has no '@', starts or ends
        // with '@', or has more than one '@'. For example, "a@b@c" and "@x.com" both give "".
        if (s.Length > 254 || at <= 0 || at != s.LastIndexOf('@') || at == s.Length - 1) return "";
        return s;
    }
}
}
