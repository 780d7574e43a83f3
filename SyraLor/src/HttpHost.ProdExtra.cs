using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Campos extra del producto que el índice no guarda (PeKeepStr / PeKeepBare) ----
        // A product row that carries one of PeEditKeys is an edit of them; its host time is kept
        // per id in prod-edit-at.json (_peAt), so a row written before that edit cannot undo it.
        private readonly object _peLock = new object();

        private string PeFile()
        {
            return Path.Combine(StoreDir(), "prod-edit-at.json");
        }

        // {"id":ms,...}; a broken tail keeps what was read before it.
        private bool PeLoadLocked()
        {
            if (_peLoaded) return true;
            Dictionary<string, long> at = new Dictionary<string, long>(StringComparer.Ordinal);
            try
            {
                string f = PeFile();
                if (File.Exists(f))
                {
                    string raw = File.ReadAllText(f, Encoding.UTF8);
                    int pos = 0;
                    while (true)
                    {
                        int q1 = raw.IndexOf('"', pos);
                        if (q1 < 0) break;
                        int q2 = raw.IndexOf('"', q1 + 1);
                        if (q2 < 0) break;
                        string key = raw.Substring(q1 + 1, q2 - q1 - 1);
                        int colon = raw.IndexOf(':', q2);
                        if (colon < 0) break;
                        int s = colon + 1;
                        while (s < raw.Length && raw[s] == ' ') s++;
                        int e = s;
                        while (e < raw.Length && raw[e] >= '0' && raw[e] <= '9') e++;
                        long t;
                        if (e > s && long.TryParse(raw.Substring(s, e - s), NumberStyles.None, CultureInfo.InvariantCulture, out t) && t > 0 && key.Length > 0)
                            at[key] = t;
                        pos = e > s ? e : colon + 1;
                    }
                }
            }
            catch { return false; }
            _peAt = at;
            _peLoaded = true;
            return true;
        }

        private void PeNoteEdit(string id, long t)
        {
            if (string.IsNullOrEmpty(id) || t <= 0) return;
            lock (_peLock)
            {
                if (!PeLoadLocked()) return;
                long prev;
                if (_peAt.TryGetValue(id, out prev) && prev >= t) return;
                _peAt[id] = t;
            }
            // A burst of edits is written once, 2 s after the first.
            if (Interlocked.Exchange(ref _peSaveQueued, 1) == 0)
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { Thread.Sleep(2000); } catch { }
                    Interlocked.Exchange(ref _peSaveQueued, 0);
                    try { PeSave(); } catch { }
                });
        }

        private void PeSave()
        {
            string body;
            lock (_peLock)
            {
                if (!_peLoaded || _peAt == null) return;
                StringBuilder sb = new StringBuilder(16 + _peAt.Count * 24);
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, long> kv in _peAt)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                }
                body = sb.Append('}').ToString();
            }
            Directory.CreateDirectory(StoreDir());
            WriteAtomic(PeFile(), new UTF8Encoding(false).GetBytes(body));
        }

        private long PeEditAt(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            lock (_peLock)
            {
                if (!PeLoadLocked()) return 0;
                long v;
                return _peAt.TryGetValue(id, out v) ? v : 0;
            }
        }

        /// <summary>
        /// The product's stored row: the newest live row, else its span in the shop file (only
        /// while the indexed spans describe the file on disk). "" when neither is at hand.
        /// </summary>
        private string PeStoredRow(string bc, string id)
        {
            bc = (bc ?? "").Trim();
            id = (id ?? "").Trim();
            if (id == "0") id = "";
            try { EnsureLiveTicketsLoaded(); } catch { }
            string live;
            lock (_liveLock) live = LiveProductRow(_liveProducts, bc, id);
            if (!string.IsNullOrEmpty(live) && !ProdLiteIsDeleted(live)) return live;
            if (!_prodIdxReady) return "";
            ProdLite p;
            int off, len, gen;
            lock (_prodIdxLock)
            {
                p = FindProdLiteLocked(bc, id);
                if (p == null || p.Gone) return "";
                off = p.FileOff; len = p.FileLen; gen = p.SpanGen;
            }
            if (gen <= 0 || gen != _spanOkGen || off < 0 || len < 2 || len > 262144) return "";
            try
            {
                string file = ShopFile();
                FileInfo fi = new FileInfo(file);
                if (!fi.Exists || fi.Length != _spanBytes || fi.LastWriteTimeUtc.Ticks != _spanTicks) return "";
                byte[] buf = new byte[len];
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if ((long)off + len > fs.Length) return "";
                    fs.Position = off;
                    int rd = 0;
                    while (rd < buf.Length) { int n = fs.Read(buf, rd, buf.Length - rd); if (n <= 0) break; rd += n; }
                    if (rd != buf.Length) return "";
                }
                if (buf[0] != (byte)'{' || !SpanIsProduct(buf, p)) return "";
                return Encoding.UTF8.GetString(buf);
            }
            catch { return ""; }
        }

        // Copies the kept fields of stored into row: the missing ones, or all of them when force.
        private static string PeCopyKept(string row, string stored, bool force)
        {
            if (string.IsNullOrEmpty(row) || string.IsNullOrEmpty(stored)) return row;
            string[][] sets = { PeKeepStr, PeKeepBare };
            for (int k = 0; k < sets.Length; k++)
            {
                for (int i = 0; i < sets[k].Length; i++)
                {
                    string key = sets[k][i];
                    int vs, ve;
                    if (!FindJsonValueSpan(stored, key, out vs, out ve) || ve <= vs) continue;
                    if (!force && JsonHasField(row, key)) continue;
                    row = PutJsonNumber(row, key, stored.Substring(vs, ve - vs));
                }
            }
            return row;
        }

        /// <summary>
        /// /api/product with the product's kept extra fields from its stored row (the index holds
        /// none of them) and peAt, the host time of their last edit.
        /// </summary>
        private string PeDecorateProductJson(string json, string id)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(id)) return json;
            try
            {
                string bc = PrinterBridge.JsonStr(json, "barcode");
                string stored = PeStoredRow(bc, id);
                if (stored.Length > 0) json = PeCopyKept(json, stored, false);
                long at = PeEditAt(id);
                if (at > 0) json = PutJsonNumber(json, "peAt", at.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
            return json;
        }

        /// <summary>
        /// Ingest guard for the kept extra fields. A row carrying an edit key records the edit
        /// time. Any other row gets the kept fields of the stored row: the ones it lacks, and
        /// all of them when it was written before the last edit. True when a row was changed.
        /// </summary>
        private bool PeGuardIngest(List<string> products, HttpReq req)
        {
            if (products == null || products.Count == 0) return false;
            bool changed = false;
            long now = SsNowMs();
            for (int i = 0; i < products.Count; i++)
            {
                string row = products[i];
                if (string.IsNullOrEmpty(row) || ProdLiteIsDeleted(row)) continue;
                string id = (ShopTicketSync.JsonBare(row, "id") ?? "").Trim().Trim('"');
                if (id == "0") id = "";
                bool edit = false;
                for (int k = 0; k < PeEditKeys.Length && !edit; k++) edit = JsonHasField(row, PeEditKeys[k]);
                if (edit) { PeNoteEdit(id, now); continue; }
                long at = PeEditAt(id);
                long upd = VfsParseIsoMs(PrinterBridge.JsonStr(row, "updatedAt"));
                bool stale = at > 0 && upd > 0 && upd < at;
                bool lacks = false;
                for (int k = 0; k < PeKeepStr.Length && !lacks; k++) lacks = !JsonHasField(row, PeKeepStr[k]);
                for (int k = 0; k < PeKeepBare.Length && !lacks; k++) lacks = !JsonHasField(row, PeKeepBare[k]);
                if (!stale && !lacks) continue;
                string stored = PeStoredRow(PrinterBridge.JsonStr(row, "barcode"), id);
                if (stored.Length == 0) continue;
                string next = PeCopyKept(row, stored, stale);
                if (!string.Equals(next, row, StringComparison.Ordinal)) { products[i] = next; changed = true; }
            }
            return changed;
        }
    }
}
