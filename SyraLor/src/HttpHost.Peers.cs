/*
 * Manages LAN peers and keeps product tombstones in sync bodies from deleting products that are
 * still live. The two SyncGone helpers write deleted-row and supplier lists back out as
 * comma-separated JSON objects. The tombstone helpers turn each deleted product entry into an
 * id/uid/barcode key and check it against the live product index while holding _prodIdxLock. They
 * strip tombstones that still match a live product, either from an incoming body or, in one queued
 * background sweep, from the shop file on disk. Peer tracking keeps recent peers, pending peers, a
 * paired-id list, a device memory and a per-device terminal type under _peerLock, and each is
 * saved to its own text file in _dataDir. Changes are made inside the lock; saves happen after it
 * is released, and each save takes the lock again just long enough to copy the data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Writes each usable deleted row as a {"id","uid","barcode"} object, with commas only
        /// between the objects this call writes. It writes no brackets and no comma before its
        /// first object, so the caller owns the array delimiters and any separator from earlier
        /// content.
        /// </summary>
        private static void SyncGoneAppendDeleted(StringBuilder sb, List<string> list)
        {
            if (sb == null || list == null) return;
            int wrote = 0;
            for (int i = 0; i < list.Count; i++)
            {
                string obj = list[i];
                if (string.IsNullOrEmpty(obj)) continue;
                int id = 0;
                string rawId = ShopTicketSync.JsonBare(obj, "id");
                // A literal null id counts as missing. If int.TryParse fails it leaves id at 0, so
                // "abc" becomes 0, and a negative value such as "-5" is clamped to 0 on the next
                // line.
                if (!string.IsNullOrEmpty(rawId) && !rawId.Equals("null", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                if (id < 0) id = 0;
                string uid = ShopTicketSync.JsonStr(obj, "uid"); string bc = ShopTicketSync.JsonStr(obj, "barcode");
                if (uid == null) uid = ""; if (bc == null) bc = "";
                // A row that ends up with id 0 and no uid or barcode carries no key, so it is
                // skipped and no comma is written for it.
                if (id == 0 && uid.Length == 0 && bc.Length == 0) continue;
                if (wrote > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"uid\":").Append(ShopTicketSync.JsonQuote(uid));
                sb.Append(",\"barcode\":").Append(ShopTicketSync.JsonQuote(bc));
                sb.Append('}');
                wrote++;
            }
        }

        /// <summary>
        /// Writes supplier objects with the same comma rules as the deleted-row writer, and drops
        /// repeats so each code/name pair appears at most once.
        /// </summary>
        private static void SyncGoneAppendSuppliers(StringBuilder sb, List<string> list)
        {
            if (sb == null || list == null) return;
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            int wrote = 0;
            for (int i = 0; i < list.Count; i++)
            {
                string obj = list[i];
                if (string.IsNullOrEmpty(obj)) continue;
                string code = ShopTicketSync.JsonBare(obj, "code");
                string nm = ShopTicketSync.JsonStr(obj, "name");
                string phone = ShopTicketSync.JsonStr(obj, "phone");
                string email = ShopTicketSync.JsonStr(obj, "email");
                string contact = ShopTicketSync.JsonStr(obj, "contact");
                string address = ShopTicketSync.JsonStr(obj, "address");
                // Missing fields become empty strings so JsonQuote always gets text. Only code and
                // name are trimmed; phone, email, contact and address are written exactly as
                // parsed.
                if (code == null) code = ""; if (nm == null) nm = ""; if (phone == null) phone = ""; if (email == null) email = ""; if (contact == null) contact = ""; if (address == null) address = "";
                code = code.Trim(); nm = nm.Trim();
                if (code.Equals("null", StringComparison.OrdinalIgnoreCase)) code = "";
                if (code.Length == 0 && nm.Length == 0) continue;
                // The dedupe key is the lowercased code and name joined by a newline. For example,
                // "A1"/"Acme" and "a1"/"ACME" give the same key, and only the first one in list
                // order is written.
                string key = code.ToLowerInvariant() + "\n" + nm.ToLowerInvariant();
                if (seen.ContainsKey(key)) continue;
                seen[key] = true;
                if (wrote > 0) sb.Append(',');
                sb.Append("{\"code\":").Append(ShopTicketSync.JsonQuote(code));
                sb.Append(",\"name\":").Append(ShopTicketSync.JsonQuote(nm));
                sb.Append(",\"phone\":").Append(ShopTicketSync.JsonQuote(phone));
                sb.Append(",\"email\":").Append(ShopTicketSync.JsonQuote(email));
                sb.Append(",\"contact\":").Append(ShopTicketSync.JsonQuote(contact));
                sb.Append(",\"address\":").Append(ShopTicketSync.JsonQuote(address));
                sb.Append('}');
                wrote++;
            }
        }

        // Tombstone keys: row id + uid/barcode
        private struct TombKey { public int Id; public string Uid; public string Bc; }

        /// <summary>
        /// Builds a tombstone key from a product object. If the bare id is missing or null it reads
        /// the quoted form, so both "id":42 and "id":"42" give 42. Non-numeric or negative ids
        /// become 0, and uid and barcode are trimmed, with empty meaning absent.
        /// </summary>
        private static TombKey ParseTombKey(string obj)
        {
            TombKey t; t.Id = 0; t.Uid = ""; t.Bc = "";
            if (string.IsNullOrEmpty(obj)) return t;
            string rawId = ShopTicketSync.JsonBare(obj, "id");
            if (string.IsNullOrEmpty(rawId) || rawId.Equals("null", StringComparison.OrdinalIgnoreCase)) rawId = ShopTicketSync.JsonStr(obj, "id");
            int id; if (!int.TryParse((rawId ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id < 0) id = 0;
            t.Id = id;
            t.Uid = (ShopTicketSync.JsonStr(obj, "uid") ?? "").Trim();
            t.Bc = (ShopTicketSync.JsonStr(obj, "barcode") ?? "").Trim();
            return t;
        }

        /// <summary>True for each tombstone whose key currently resolves to a LIVE product.
        /// strict: an id match must agree on UID when both sides have one, barcodes are not used;
        /// loose: id OR barcode. uidPass: also match by UID against every live row.
        /// null if the live index is not loaded.</summary>
        private bool[] TombsStillLive(List<string> tombs, bool strict, bool uidPass)
        {
            // Null tombs give an empty array. An index that is not yet ready gives null, which
            // callers read as "cannot decide" and use to leave the data untouched.
            if (tombs == null) return new bool[0];
            if (!_prodIdxReady) return null;
            bool[] live = new bool[tombs.Count];
            if (tombs.Count == 0) return live;
            lock (_prodIdxLock)
            {
                // The lookups are read only while holding the lock. Missing maps are treated the
                // same as an index that is not ready.
                if (_prodById == null || _prodByBc == null) return null;
                Dictionary<string, List<int>> pendingU = null;
                for (int i = 0; i < tombs.Count; i++)
                {
                    TombKey t = ParseTombKey(tombs[i]);
                    ProdLite p;
                    // The id map is keyed by the id's invariant-culture string, so the int is
                    // formatted back before the lookup.
                    if (t.Id > 0 && _prodById.TryGetValue(t.Id.ToString(CultureInfo.InvariantCulture), out p) && p != null)
                    {
                        string pu = (p.Uid ?? "").Trim();
                        // In strict mode, tombstone id 7 with uid "A" against live id 7 with uid
                        // "B" is not a match. If either uid is empty, the id alone makes it live.
                        // In loose mode, any id hit counts.
                        if (!strict || t.Uid.Length == 0 || pu.Length == 0 || string.Equals(pu, t.Uid, StringComparison.Ordinal))
                        { live[i] = true; continue; }
                    }
                    // Barcode matching is used only in loose mode. The barcode map hit is checked
                    // again against the product's own trimmed barcode, ignoring case.
                    if (!strict && t.Bc.Length > 0 && _prodByBc.TryGetValue(t.Bc, out p) && p != null && string.Equals((p.Barcode ?? "").Trim(), t.Bc, StringComparison.OrdinalIgnoreCase))
                    { live[i] = true; continue; }
                    // Uid-only matches are put off and grouped: pendingU maps each uid to every
                    // tombstone index that carries it. One pass over _prodList then resolves them
                    // all, instead of scanning every product for each tombstone.
                    if (uidPass && t.Uid.Length > 0)
                    {
                        if (pendingU == null) pendingU = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                        List<int> l; if (!pendingU.TryGetValue(t.Uid, out l)) { l = new List<int>(); pendingU[t.Uid] = l; } l.Add(i);
                    }
                }
                if (pendingU != null && _prodList != null)
                {
                    for (int r = 0; r < _prodList.Count; r++)
                    {
                        ProdLite p = _prodList[r];
                        if (p == null || string.IsNullOrEmpty(p.Uid)) continue;
                        List<int> idxs;
                        // The live uid is trimmed so it compares equal to the trimmed tombstone
                        // uid from ParseTombKey. One live row marks every tombstone sharing that
                        // uid.
                        if (!pendingU.TryGetValue(p.Uid.Trim(), out idxs)) continue;
                        for (int k = 0; k < idxs.Count; k++) live[idxs[k]] = true;
                    }
                }
            }
            return live;
        }

        /// <summary>Strand protection - a tombstone in a client body must never delete a LIVE product.
        /// Drops any tombstone whose id+uid key matches a live product row, unless the same body
        /// also carries that product as deleted, keeping the rest of the sync. On any doubt the body
        /// is returned unchanged.</summary>
        private byte[] DropLiveTombstones(byte[] next, List<string> products)
        {
            // Bodies shorter than 30 bytes, or arriving before the product index is ready, pass
            // through untouched.
            if (next == null || next.Length < 30 || !_prodIdxReady) return next;
            try
            {
                // Collects the ids and uids that this same body lists as deleted products. The
                // "i:" and "u:" prefixes keep an id of 12 and a uid of "12" apart in one set.
                HashSet<string> built = new HashSet<string>(StringComparer.Ordinal);
                if (products != null)
                {
                    for (int i = 0; i < products.Count; i++)
                    {
                        string obj = products[i];
                        if (string.IsNullOrEmpty(obj) || !ProdLiteIsDeleted(obj)) continue;
                        TombKey t = ParseTombKey(obj);
                        if (t.Id > 0) built.Add("i:" + t.Id.ToString(CultureInfo.InvariantCulture));
                        if (t.Uid.Length > 0) built.Add("u:" + t.Uid);
                    }
                }
                List<string> tombs = new List<string>();
                // First pass only records tombstones, because the predicate always returns false.
                // The result is expected to be the same array; anything else is taken as a parse
                // the code does not trust, and the body is returned as is.
                byte[] verify = ShopTicketSync.DropDeletedProductsWhere(next, delegate(string o) { tombs.Add(o); return false; }, null);
                if (tombs.Count == 0 || !ReferenceEquals(verify, next)) return next;
                // Strict matching without the uid pass: an id hit counts only when the uids agree
                // or one side has none, and barcodes are ignored.
                bool[] live = TombsStillLive(tombs, true, false);
                if (live == null) return next;
                HashSet<string> bad = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < tombs.Count; i++)
                {
                    if (!live[i]) continue;
                    TombKey t = ParseTombKey(tombs[i]);
                    // A live match is forgiven when the body also lists that product as deleted by
                    // id or uid, so an intended deletion still goes through.
                    if (t.Id > 0 && built.Contains("i:" + t.Id.ToString(CultureInfo.InvariantCulture))) continue;
                    if (t.Uid.Length > 0 && built.Contains("u:" + t.Uid)) continue;
                    bad.Add(tombs[i]);
                }
                if (bad.Count == 0) return next;
                List<string> dropped = new List<string>();
                // Second pass removes exactly the tombstone texts in bad, compared by ordinal
                // string equality, and records what it removed in dropped.
                byte[] repaired = ShopTicketSync.DropDeletedProductsWhere(next, delegate(string o) { return bad.Contains(o); }, dropped);
                // A missing or suspiciously short result makes the method fall back to the
                // original body rather than send on a damaged one.
                if (repaired == null || repaired.Length < 30) return next;
                if (dropped.Count > 0) { try { BootLog.Mark("tombstone of live product dropped n=" + dropped.Count + " " + string.Join(" ", dropped.ToArray())); } catch { } }
                return repaired;
            }
            catch { return next; }
        }

        /// <summary>Queues one background sweep of the shop file dropping tombstones that
        /// match live products.</summary>
        private void QueueLiveTombPurge()
        {
            // Only a call that finds the flag at 0 queues a sweep; calls made while it is 1 return
            // at once.
            if (Interlocked.Exchange(ref _tombPurgeQueued, 1) != 0) return;
            // The sweep runs on the thread pool, and its exceptions are swallowed so a failure
            // cannot bring down a pool thread.
            ThreadPool.QueueUserWorkItem(delegate { try { PurgeLiveTombstonesOnDisk(); } catch { } });
        }

        /// <summary>
        /// Removes tombstones from the saved shop file when they still match live products, using
        /// the same record-then-drop two-pass pattern as DropLiveTombstones.
        /// </summary>
        private void PurgeLiveTombstonesOnDisk()
        {
            if (!_prodIdxReady) return;
            // The whole read-modify-write happens under _shopWriteLock, so another shop write
            // cannot land between reading and replacing the file.
            lock (_shopWriteLock)
            {
                string file = ShopFile();
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
                byte[] current;
                try { current = File.ReadAllBytes(file); } catch { return; }
                // The tombstone scan works on the unwrapped payload, and that unwrapped payload is
                // what gets written back.
                byte[] raw = ShopTicketSync.UnwrapShopEnvelope(current);
                if (raw == null || raw.Length < 30) return;
                List<string> tombs = new List<string>();
                ShopTicketSync.DropDeletedProductsWhere(raw, delegate(string o) { tombs.Add(o); return false; }, null);
                if (tombs.Count == 0) return;
                // Unlike the body check, this sweep also matches by uid against every live row,
                // and it has no same-body exemption, so any tombstone still tied to a live product
                // is removed.
                bool[] live = TombsStillLive(tombs, true, true);
                if (live == null) return;
                HashSet<string> bad = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < tombs.Count; i++) if (live[i]) bad.Add(tombs[i]);
                if (bad.Count == 0) return;
                List<string> dropped = new List<string>();
                byte[] cleaned = ShopTicketSync.DropDeletedProductsWhere(raw, delegate(string o) { return bad.Contains(o); }, dropped);
                if (cleaned == null || cleaned.Length < 30 || ReferenceEquals(cleaned, raw)) return;
                // Sanity: never let a weird parse collapse the catalog.
                if (cleaned.Length >= raw.Length || raw.Length - cleaned.Length > 4096 + dropped.Count * PlRingN) return;
                // After the atomic write, the span and stats caches are refreshed from the cleaned
                // bytes. Each refresh is best effort and cannot undo the write.
                WriteAtomic(file, cleaned);
                try { RememberProdSpans(cleaned); } catch { }
                try { NoteSpanFile(file); } catch { }
                try { DateTime lwpurge = File.GetLastWriteTimeUtc(file); ScanShopStats(cleaned, lwpurge.Ticks, cleaned.Length); } catch { }
                try { BootLog.Mark("tombstone purge: removed " + dropped.Count + " of live products " + string.Join(" ", dropped.ToArray())); } catch { }
            }
        }

        /// <summary>
        /// Records or refreshes a non-loopback peer in _peers, carries pairing over when a known
        /// device shows up with a new id, and updates the device memory.
        /// </summary>
        private void RememberPeer(HttpReq req, string user, string device, string kind)
        {
            if (req == null || req.RemoteIp == null) return;
            if (IsLoopbackIp(req.RemoteIp)) return; // hide localhost from LAN device lists
            string ip = req.RemoteIp.ToString();
            string u = user == null ? "" : user.Trim();
            string d = device == null ? "" : device.Trim();
            string k = NormalizeKind(kind);
            string seen = DateTime.UtcNow.ToString("o");
            lock (_peerLock)
            {
                PrunePeersLocked();
                int idx = -1;
                // A row matches on the same non-empty device id, or on the same IP when the kinds
                // fit, meaning either side is blank or both are equal. So a pc and a phone behind
                // one IP stay as separate rows.
                for (int i = 0; i < _peers.Count; i++)
                {
                    bool sameDev = d.Length > 0 && _peers[i][2] == d;
                    bool sameIp = _peers[i][0] == ip;
                    string oldK = _peers[i].Length > 4 ? _peers[i][4] : "";
                    bool kindOk = k.Length == 0 || oldK.Length == 0 || oldK == k;
                    if (sameDev || (sameIp && kindOk)) { idx = i; break; }
                }
                // Peer rows are laid out as [ip, user, deviceId, seenAt, kind]. seenAt uses the
                // round-trip "o" format so PrunePeersLocked and PeerOnline can parse it back.
                string[] row = new string[] { ip, u, d, seen, k };
                if (idx >= 0)
                {
                    string usedId = _peers[idx][2];
                    // Blank incoming fields keep the stored values, so a request without a user or
                    // device header does not wipe what is already known.
                    if (u.Length == 0) row[1] = _peers[idx][1];
                    if (d.Length == 0) row[2] = usedId;
                    if (k.Length == 0 && _peers[idx].Length > 4) row[4] = _peers[idx][4];
                    _peers[idx] = row;
                    // If the matched row's old device id was paired and the new id is not, the new
                    // id is added to the paired list. SavePaired takes _peerLock again, which
                    // Monitor allows on the same thread.
                    if (d.Length > 0 && usedId.Length > 0 && d != usedId && _paired.IndexOf(usedId) >= 0 && _paired.IndexOf(d) < 0)
                    {
                        _paired.Add(d);
                        SavePaired();
                    }
                }
                else
                {
                    // New rows go on the end. Updated rows stay where they are, so the trim to 24
                    // that follows removes the earliest-inserted rows, not the least recently
                    // seen.
                    _peers.Add(row);
                }
                while (_peers.Count > 24) _peers.RemoveAt(0);
                UpsertMemoryLocked(d, k, ip);
            }
            // The memory file is written after the lock is released; SaveMemory takes the lock
            // again only to copy the rows.
            SaveMemory();
        }

        /// <summary>
        /// The caller must hold _peerLock. This drops rows older than six hours, and also any row
        /// whose seenAt cannot be parsed. It walks backward so RemoveAt does not skip the next row.
        /// </summary>
        private void PrunePeersLocked()
        {
            DateTime cut = DateTime.UtcNow.AddHours(-6);
            for (int i = _peers.Count - 1; i >= 0; i--)
            {
                DateTime dt;
                if (!DateTime.TryParse(_peers[i][3], out dt) || dt.ToUniversalTime() < cut)
                    _peers.RemoveAt(i);
            }
        }

        /// <summary>
        /// Folds synonyms into "pc" or "phone". For example, " Android" becomes "phone". Any other
        /// value is returned trimmed and lowercased, and null becomes "".
        /// </summary>
        private static string NormalizeKind(string kind)
        {
            string k = kind == null ? "" : kind.Trim().ToLowerInvariant();
            if (k == "pc" || k == "desktop" || k == "windows") return "pc";
            if (k == "phone" || k == "mobile" || k == "apk" || k == "android") return "phone";
            return k;
        }

        /// <summary>
        /// An unparseable timestamp counts as offline. Otherwise the peer is online if it was seen
        /// less than 120 seconds ago.
        /// </summary>
        private bool PeerOnline(string iso)
        {
            DateTime dt;
            if (!DateTime.TryParse(iso, out dt)) return false;
            // Allow network hiccups without marking devices offline.
            return (DateTime.UtcNow - dt.ToUniversalTime()).TotalSeconds < 120.0;
        }

        /// <summary>
        /// Prunes first, so the JSON lists only peers seen in the last six hours. The online flag
        /// is computed fresh for each row at the time of the call.
        /// </summary>
        private string PeersJson()
        {
            StringBuilder sb = new StringBuilder("[");
            lock (_peerLock)
            {
                PrunePeersLocked();
                int n = 0;
                for (int i = 0; i < _peers.Count; i++)
                {
                    if (n > 0) sb.Append(',');
                    string pk = _peers[i].Length > 4 ? _peers[i][4] : "";
                    bool online = PeerOnline(_peers[i][3]);
                    sb.Append("{\"ip\":").Append(JsonQuote(_peers[i][0]));
                    sb.Append(",\"user\":").Append(JsonQuote(_peers[i][1]));
                    sb.Append(",\"deviceId\":").Append(JsonQuote(_peers[i][2]));
                    sb.Append(",\"seenAt\":").Append(JsonQuote(_peers[i][3]));
                    sb.Append(",\"kind\":").Append(JsonQuote(pk));
                    // The terminal type is looked up by device id while _peerLock is still held,
                    // as the Locked suffix of PeerTermLocked requires.
                    sb.Append(",\"term\":").Append(JsonQuote(PeerTermLocked(_peers[i][2])));
                    sb.Append(",\"online\":").Append(online ? "true" : "false");
                    sb.Append('}');
                    n++;
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        private string BlockedFile()
        {
            return Path.Combine(_dataDir, "blocked-peers.txt");
        }

        private string PairedFile()
        {
            return Path.Combine(_dataDir, "paired-peers.txt");
        }

        private string PendingFile()
        {
            return Path.Combine(_dataDir, "pending-peers.txt");
        }

        private string MemoryFile()
        {
            return Path.Combine(_dataDir, "peer-memory.txt");
        }

        /// <summary>
        /// Clears dest first, so a missing or unreadable file leaves the list empty. Lines are
        /// trimmed, blanks dropped and repeats skipped, keeping first-seen order. The caller must
        /// hold _peerLock.
        /// </summary>
        private void LoadIdList(string file, List<string> dest)
        {
            dest.Clear();
            try
            {
                if (!File.Exists(file)) return;
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string s = lines[i] == null ? "" : lines[i].Trim();
                    if (s.Length > 0 && dest.IndexOf(s) < 0) dest.Add(s);
                }
            }
            catch { }
        }

        private void LoadPaired()
        {
            lock (_peerLock)
            {
                LoadIdList(PairedFile(), _paired);
            }
        }

        /// <summary>
        /// Copies the list under the lock and writes it outside. The whole file is replaced, and
        /// write failures are ignored, so the in-memory list stays authoritative.
        /// </summary>
        private void SavePaired()
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                string[] ids;
                lock (_peerLock)
                {
                    ids = _paired.ToArray();
                }
                File.WriteAllLines(PairedFile(), ids, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Pending lines store their columns in the order device, ip, kind, user, seen. They are
        /// mapped into the in-memory order [ip, user, device, seen, kind], and missing columns
        /// become "".
        /// </summary>
        private void LoadPending()
        {
            lock (_peerLock)
            {
                _pending.Clear();
                try
                {
                    string f = PendingFile();
                    if (!File.Exists(f)) return;
                    string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Only trailing whitespace is removed. A leading tab marks an empty device
                        // column, and removing it would shift every other column by one.
                        string ln = lines[i] == null ? "" : lines[i].TrimEnd();
                        if (ln.Length == 0) continue;
                        string[] parts = ln.Split('\t');
                        string[] row = new string[5];
                        row[0] = parts.Length > 1 ? parts[1] : "";
                        row[1] = parts.Length > 3 ? parts[3] : "";
                        row[2] = parts.Length > 0 ? parts[0] : "";
                        row[3] = parts.Length > 4 ? parts[4] : "";
                        row[4] = parts.Length > 2 ? parts[2] : "";
                        _pending.Add(row);
                    }
                }
                catch { }
            }
        }

        private void SavePending()
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                List<string> lines = new List<string>();
                lock (_peerLock)
                {
                    for (int i = 0; i < _pending.Count; i++)
                    {
                        string[] row = _pending[i];
                        string k = row.Length > 4 ? row[4] : "";
                        lines.Add(row[2] + "\t" + row[0] + "\t" + k + "\t" + row[1] + "\t" + row[3]);
                    }
                }
                File.WriteAllLines(PendingFile(), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Memory rows are [device, kind, ip]. Kind is normalized again on load, and a line with
        /// neither a device nor an IP is ignored.
        /// </summary>
        private void LoadMemory()
        {
            lock (_peerLock)
            {
                _memory.Clear();
                try
                {
                    string f = MemoryFile();
                    if (!File.Exists(f)) return;
                    string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string ln = lines[i] == null ? "" : lines[i].TrimEnd();
                        if (ln.Length == 0) continue;
                        string[] parts = ln.Split('\t');
                        string[] row = new string[3];
                        row[0] = parts.Length > 0 ? parts[0].Trim() : "";
                        row[1] = parts.Length > 1 ? NormalizeKind(parts[1]) : "";
                        row[2] = parts.Length > 2 ? parts[2].Trim() : "";
                        if (row[0].Length == 0 && row[2].Length == 0) continue;
                        _memory.Add(row);
                    }
                }
                catch { }
            }
        }

        private void SaveMemory()
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                List<string> lines = new List<string>();
                lock (_peerLock)
                {
                    for (int i = 0; i < _memory.Count; i++)
                    {
                        string[] row = _memory[i];
                        lines.Add(row[0] + "\t" + row[1] + "\t" + row[2]);
                    }
                }
                File.WriteAllLines(MemoryFile(), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The caller must hold _peerLock. This finds a memory row by device id, or by a non-empty
        /// IP with a compatible kind, and fills blank incoming fields from it. Unlike peer
        /// matching, an empty IP never matches here.
        /// </summary>
        private void UpsertMemoryLocked(string device, string kind, string ip)
        {
            string d = device == null ? "" : device.Trim();
            string k = NormalizeKind(kind);
            string ipTr = ip == null ? "" : ip.Trim();
            if (d.Length == 0 && ipTr.Length == 0) return;
            int idx = -1;
            for (int i = 0; i < _memory.Count; i++)
            {
                bool sameDev = d.Length > 0 && _memory[i][0] == d;
                bool sameIp = ipTr.Length > 0 && _memory[i][2] == ipTr && (k.Length == 0 || _memory[i][1].Length == 0 || _memory[i][1] == k);
                if (sameDev || sameIp) { idx = i; break; }
            }
            string[] row = new string[] { d, k, ipTr };
            if (idx >= 0)
            {
                // An update replaces the row where it sits, so its position in the list and
                // therefore its trim order does not change.
                if (d.Length == 0) row[0] = _memory[idx][0];
                if (k.Length == 0) row[1] = _memory[idx][1];
                if (ipTr.Length == 0) row[2] = _memory[idx][2];
                _memory[idx] = row;
                return;
            }
            // New entries are appended; the loop after this removes entries from the front once
            // the count passes AiqTokMax.
            _memory.Add(row);
            while (_memory.Count > AiqTokMax) _memory.RemoveAt(0);
        }

        /// <summary>
        /// The caller must hold _peerLock. This removes every memory row matching the device id or
        /// the IP, going backward so each removal leaves the remaining indexes valid.
        /// </summary>
        private void ForgetMemoryLocked(string device, string ip)
        {
            string d = device == null ? "" : device.Trim();
            string ipTr = ip == null ? "" : ip.Trim();
            for (int i = _memory.Count - 1; i >= 0; i--)
            {
                bool drop = (d.Length > 0 && _memory[i][0] == d) || (ipTr.Length > 0 && _memory[i][2] == ipTr);
                if (drop) _memory.RemoveAt(i);
            }
        }

        /// <summary>
        /// Adds or updates a pending-peer row using the same matching and blank-keeps-old rules as
        /// RememberPeer. Unlike RememberPeer, it does not filter loopback, does not prune by age
        /// and does not inherit pairing.
        /// </summary>
        private void AddPending(HttpReq req, string user, string device, string kind)
        {
            if (req == null || req.RemoteIp == null) return;
            string ip = req.RemoteIp.ToString();
            string u = user == null ? "" : user.Trim();
            string d = device == null ? "" : device.Trim();
            string k = NormalizeKind(kind);
            string seen = DateTime.UtcNow.ToString("o");
            if (d.Length == 0 && ip.Length == 0) return;
            lock (_peerLock)
            {
                int idx = -1;
                for (int i = 0; i < _pending.Count; i++)
                {
                    bool sameDev = d.Length > 0 && _pending[i][2] == d;
                    bool sameIp = _pending[i][0] == ip;
                    string oldK = _pending[i].Length > 4 ? _pending[i][4] : "";
                    bool kindOk = k.Length == 0 || oldK.Length == 0 || oldK == k;
                    if (sameDev || (sameIp && kindOk)) { idx = i; break; }
                }
                // Pending rows use the same [ip, user, deviceId, seenAt, kind] layout as _peers,
                // so the JSON and terminal helpers treat both lists the same way.
                string[] row = new string[] { ip, u, d, seen, k };
                if (idx >= 0)
                {
                    if (u.Length == 0) row[1] = _pending[idx][1];
                    if (d.Length == 0) row[2] = _pending[idx][2];
                    if (k.Length == 0 && _pending[idx].Length > 4) row[4] = _pending[idx][4];
                    _pending[idx] = row;
                }
                else
                {
                    _pending.Add(row);
                }
                while (_pending.Count > 24) _pending.RemoveAt(0);
            }
            // The whole pending list is saved after every change, outside the lock, with the trim
            // to 24 rows already applied.
            SavePending();
        }

        /// <summary>
        /// Pending entries have no online flag and are not age-pruned, so they stay listed until
        /// something else removes them or the cap of 24 pushes them out.
        /// </summary>
        private string PendingJson()
        {
            StringBuilder sb = new StringBuilder("[");
            lock (_peerLock)
            {
                for (int i = 0; i < _pending.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    string[] p = _pending[i];
                    string pk = p.Length > 4 ? p[4] : "";
                    sb.Append("{\"ip\":").Append(JsonQuote(p[0]));
                    sb.Append(",\"user\":").Append(JsonQuote(p[1]));
                    sb.Append(",\"deviceId\":").Append(JsonQuote(p[2]));
                    sb.Append(",\"seenAt\":").Append(JsonQuote(p[3]));
                    sb.Append(",\"kind\":").Append(JsonQuote(pk));
                    sb.Append(",\"term\":").Append(JsonQuote(PeerTermLocked(p[2])));
                    sb.Append('}');
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        // Which scanner terminal a phone is, remembered per device id.
        private string PeerTermFile() { return Path.Combine(_dataDir, "peer-term.txt"); }

        // Recognised terminals: "s60", "v3" (Sunmi) and a generic "term".
        // An empty answer means unknown.
        private static string NormalizeTerm(string term)
        {
            // Matching is by prefix after lowercasing. For example, "S60-Pro" becomes "s60" and
            // any value starting with "sunmi" becomes "v3". Unknown values give "", which callers
            // treat as "keep guessing".
            string t = term == null ? "" : term.Trim().ToLowerInvariant();
            if (t.Length == 0) return "";
            if (t.StartsWith("s60")) return "s60";
            if (t.StartsWith("v3") || t.StartsWith("sunmi")) return "v3";
            if (t == "term" || t == "terminal" || t == "pda" || t == "handheld") return "term";
            return "";
        }

        // The device model sits before " Build/" in an Android user agent.
        private static string TermFromUserAgent(string ua)
        {
            // For "Mozilla/5.0 (Linux; Android 11; V3_MIX Build/X)", b is the index of " Build/",
            // sp is the last ';' before it, and the model text between them, "V3_MIX", maps to
            // "v3".
            string s = ua == null ? "" : ua;
            int b = s.IndexOf(" Build/", StringComparison.Ordinal);
            if (b <= 0) return "";
            // LastIndexOf searches backward starting from b, so it finds the separator closest to
            // the model. A user agent without " Build/" or a ';' before it gives "".
            int sp = s.LastIndexOf(';', b);
            if (sp < 0) return "";
            string model = s.Substring(sp + 1, b - sp - 1).Trim().ToUpperInvariant();
            if (model.IndexOf("S60", StringComparison.Ordinal) >= 0) return "s60";
            if (model == "V3" || model.StartsWith("V3_") || model.StartsWith("V3 ") || model.StartsWith("V3-")
                || model.IndexOf("SUNMI", StringComparison.Ordinal) >= 0) return "v3";
            return "";
        }

        // Older scanner shells arrive without any identity header; infer the terminal
        // from the scanner-only requests they make.
        private static string GuessOldTerm(HttpReq req, string path, string device, string kind)
        {
            // Only phone-kind devices whose id passes IsTermDeviceId are considered. Everything
            // else gets "" so no terminal is guessed for pcs or ordinary phones.
            if (req == null || NormalizeKind(kind) != "phone" || !IsTermDeviceId(device)) return "";
            bool attempt = false;
            string tr = "";
            // A product lookup with that specific probe barcode marks an s60. The other
            // scanner-only endpoints mark only an attempt and leave the model to the user agent.
            if (path == "/api/product" && QueryVal(req.Path, "barcode") == "HUASUPROBE") { attempt = true; tr = "s60"; }
            else if (path == "/api/product-add" || path == "/api/product-discount" || path == "/api/stocktake") attempt = true;
            else if (path == "/api/stocktake-history" && req.Body != null && req.Body.Length > 0)
            {
                // A stocktake-history body that names its source as s60 or v3 supplies the
                // terminal directly.
                string src = PrinterBridge.JsonStr(BodyText(req.Body), "source").Trim().ToLowerInvariant();
                if (src == "s60" || src == "v3") { attempt = true; tr = src; }
            }
            if (!attempt) return "";
            // When the request shows scanner traffic but names no model, the user agent decides,
            // and "term" is the generic fallback.
            if (tr.Length == 0) tr = TermFromUserAgent(req.UserAgent);
            return tr.Length > 0 ? tr : "term";
        }

        /// <summary>
        /// Works out and stores a device's terminal type. An explicit term value wins, then a guess
        /// from scanner-only requests, then the user agent or "term" for phones with a
        /// terminal-style id. A result that cannot be resolved stores nothing.
        /// </summary>
        private void NotePeerTerm(HttpReq req, string path, string device, string kind, string term)
        {
            string id = device == null ? "" : device.Trim();
            if (id.Length == 0) return;

            string tr = NormalizeTerm(term);
            if (tr.Length == 0) tr = GuessOldTerm(req, path, id, kind);
            if (tr.Length == 0 && NormalizeKind(kind) == "phone" && IsTermDeviceId(id))
            {
                tr = TermFromUserAgent(req == null ? "" : req.UserAgent);
                if (tr.Length == 0) tr = "term";
            }
            if (tr.Length == 0) return;

            string prev;
            lock (_peerLock)
            {
                EnsurePeerTermsLocked();
                if (!_peerTerms.TryGetValue(id, out prev)) prev = "";
                // An unchanged value returns early, so repeated requests do not rewrite
                // peer-term.txt.
                if (prev == tr) return;
                // The generic "term" never replaces a specific stored terminal: a stored "s60"
                // stays when "term" arrives, but a stored "s60" is replaced if "v3" arrives.
                if (tr == "term" && prev.Length > 0) return;
                _peerTerms[id] = tr;
            }
            // The file is saved after the lock is released; SavePeerTerms is reached only when the
            // map actually changed.
            SavePeerTerms();
        }
    }
}
