/*
 * Maintains the customer store: it builds the startup customer JSON from the customers file, using
 * the shop file only when that file has no cards, and it merges incoming customer batches into the
 * file under _custFileLock. A write reads the disk and incoming cards, fills missing ids by nif,
 * merges them, keeps cards that invoices reference, drops deleted ids, assigns four-digit customer
 * codes and writes the file atomically. After a successful write it records changed rows and
 * deletion tombstones in the live change log. Ingest writes reuse the same path and read the
 * filled batch back through the shared _custFilled field, so WriteCustomersRawLocked must run with
 * that lock held. A small top-level JSON field scanner lets rows be merged and rewritten field by
 * field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
  public sealed partial class HttpHost {
    /// <summary>
    /// Returns the customer objects from the shop file, read under _shopWriteLock; a missing file
    /// or any read or parse error yields an empty list.
    /// </summary>
    List<string> ShopFileCustomers() {
      try {
        string sp = ShopFile();
        if (!File.Exists(sp)) return new List<string>();
        byte[] b;
        lock (_shopWriteLock) b = File.ReadAllBytes(sp);
        return ShopTicketSync.ObjectsInArray(b, "customers");
      } catch { return new List<string>(); }
    }
    /// <summary>
    /// Produces the startup customer store JSON, or an empty string on any error. Shop-file
    /// customers are read only when the customers file has no cards, and then they become the base
    /// of the merge; the invoice journal is merged in, deleted ids are removed, and nextCustomerId
    /// starts from the larger of 1 and the file value before MaxCustomerNextId adjusts it.
    /// </summary>
    public string CustomersBootJson() {
      try {
        var list = new List<string>();
        int maxId = 1;
        string text = "";
        string fileJson = CustomersFile();
        if (File.Exists(fileJson)) {
          byte[] fb = File.ReadAllBytes(fileJson);
          text = Encoding.UTF8.GetString(fb);
          list = ShopTicketSync.ObjectsInArray(fb, "customers");
          int fileNext = 0;
          int.TryParse(ShopTicketSync.JsonBare(text, "nextCustomerId"), out fileNext);
          if (fileNext > maxId) maxId = fileNext;
        }
        var gone = new HashSet<string>(StringComparer.Ordinal);
        ReadDeletedCustomerIds(text, gone);
        List<string> shopList = list.Count > 0 ? new List<string>() : ShopFileCustomers();
        var merged = MergeCustomerJsons(list, shopList);
        if (list.Count == 0 && shopList.Count > 0) merged = MergeCustomerJsons(shopList, list);
        merged = InvJournalMergeCustomers(merged);
        DropDeletedCustomers(merged, gone);
        maxId = MaxCustomerNextId(merged, maxId);
        // With no cards and no deletions, a fixed empty store is returned instead of being built.
        if (merged.Count == 0 && gone.Count == 0)
          return "{\"customers\":[],\"deletedCustomerIds\":[],\"nextCustomerId\":1}";
        // The next code is the file's nextCustomerCode, raised past every code already on a merged
        // card.
        int boot = CustCodeNextOf(merged, CustCodeFileNext(text));
        return Encoding.UTF8.GetString(BuildCustomersStoreBytes(merged, maxId, gone, boot));
      } catch { return ""; }
    }
    /// <summary>
    /// Builds a comparison key by dropping spaces, tabs, dots and hyphens and upper-casing ASCII
    /// a–z, so "b-12.345 678" becomes "B12345678"; other characters pass through unchanged.
    /// </summary>
    static string NormCustKey(string s) {
      if (string.IsNullOrEmpty(s)) return "";
      var sb = new StringBuilder(s.Length);
      for (int i = 0; i < s.Length; i++) {
        char c = s[i];
        if (c == ' ' || c == '\t' || c == '.' || c == '-') continue;
        if (c >= 'a' && c <= 'z') c = (char)(c - 32);
        sb.Append(c);
      }
      return sb.ToString();
    }
    /// <summary>
    /// Adds one invoice's customer key to the sets: the normalized nif if present, otherwise the
    /// trimmed lower-cased name, never both.
    /// </summary>
    static void ReadInvoiceCustomerKeys(string inv, HashSet<string> nifs, HashSet<string> names) {
      if (string.IsNullOrEmpty(inv)) return;
      // The first "customer" key, in any case, selects the object after it; without such a key,
      // the whole invoice is searched.
      int cp = inv.IndexOf("\"customer\"", StringComparison.OrdinalIgnoreCase);
      string seg = inv;
      if (cp >= 0) {
        int open = inv.IndexOf('{', cp);
        if (open >= 0) {
          // Brace counting ignores string contents; if no matching close brace is found, end stays
          // at open and the segment is just "{", which yields no keys.
          int depth = 0, end = open;
          for (int i = open; i < inv.Length; i++) {
            char ch = inv[i];
            if (ch == '{') depth++;
            else if (ch == '}') {
              depth--;
              if (depth == 0) { end = i; break; }
            }
          }
          seg = inv.Substring(open, end - open + 1);
        }
      }
      string n = NormCustKey(ShopTicketSync.JsonStr(seg, "nif"));
      if (n.Length > 0) { nifs.Add(n); return; }
      string nm = ShopTicketSync.JsonStr(seg, "name").Trim().ToLowerInvariant();
      if (nm.Length > 0) names.Add(nm);
    }
    /// <summary>
    /// Fills the sets from every invoice in the invoices file; errors are swallowed, so the sets
    /// may be partly filled or empty.
    /// </summary>
    void CollectInvoiceCustomerKeys(HashSet<string> nifs, HashSet<string> names) {
      try {
        string fp = InvoicesFile();
        if (!File.Exists(fp)) return;
        byte[] b = File.ReadAllBytes(fp);
        var invs = ShopTicketSync.ObjectsInArray(b, "invoices");
        for (int i = 0; i < invs.Count; i++) ReadInvoiceCustomerKeys(invs[i], nifs, names);
      } catch { }
    }
    /// <summary>
    /// Uses the same rule as ReadInvoiceCustomerKeys: a card with a nif matches only by nif, even
    /// if its name is listed, and names are compared only for cards without a nif.
    /// </summary>
    static bool CustomerOnInvoice(string json, HashSet<string> nifs, HashSet<string> names) {
      if (string.IsNullOrEmpty(json)) return false;
      string n = NormCustKey(ShopTicketSync.JsonStr(json, "nif"));
      if (n.Length > 0) return nifs.Contains(n);
      string nm = ShopTicketSync.JsonStr(json, "name").Trim().ToLowerInvariant();
      return nm.Length > 0 && names.Contains(nm);
    }
    // 保证发票上登记的客户始终存在：盘上被发票引用、合并结果里却没有的卡补回去。
    void KeepInvoicedCustomers(List<string> disk, List<string> merged) {
      // Returns before reading invoices when there are no disk cards or no merged list.
      if (disk == null || disk.Count == 0 || merged == null) return;
      var iNifs = new HashSet<string>(StringComparer.Ordinal);
      var iNames = new HashSet<string>(StringComparer.Ordinal);
      CollectInvoiceCustomerKeys(iNifs, iNames);
      if (iNifs.Count == 0 && iNames.Count == 0) return;
      var mi = new Dictionary<string, int>(StringComparer.Ordinal);   // 记录 id → 下标
      var mn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // 规范化名 → 下标
      for (int i = 0; i < merged.Count; i++) IndexCustomer(merged[i], i, mi, mn);
      for (int i = 0; i < disk.Count; i++) {
        string j = disk[i];
        if (!CustomerOnInvoice(j, iNifs, iNames)) continue;
        // A disk card that FindCustomerIdx already locates in merged is skipped; because each
        // added card is indexed, later duplicates on disk are found and skipped too.
        if (FindCustomerIdx(j, mi, mn) >= 0) continue;
        merged.Add(j);
        IndexCustomer(j, merged.Count - 1, mi, mn);
      }
    }
    /// <summary>
    /// The success flag is discarded here.
    /// </summary>
    public void WriteCustomersRaw(string json) { WriteCustomersRawOk(json); }

    // 带成功标志版
    public bool WriteCustomersRawOk(string json) {
      lock (_custFileLock) return WriteCustomersRawLocked(json);
    }

    /// <summary>
    /// The caller must hold _custFileLock, because this method also sets the shared _custFilled. It
    /// returns true without writing for input that cannot hold cards, and false only when reading
    /// or writing the file fails or an exception occurs.
    /// </summary>
    bool WriteCustomersRawLocked(string json) {
      if (string.IsNullOrEmpty(json)) return true;
      string trimmed = json.Trim().TrimStart('\uFEFF');
      if (trimmed.Length < 2) return true;
      // The accepted shapes are an object with a customers key or a bare array; anything else is
      // treated as a successful no-op.
      if (trimmed.IndexOf("\"customers\"", StringComparison.Ordinal) < 0 && trimmed[0] != '[') return true;
      try {
        Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
        string fp = CustomersFile();
        byte[] inBytes = Encoding.UTF8.GetBytes(json);
        var add = ShopTicketSync.ObjectsInArray(inBytes, "customers");
        // A bare array is wrapped as {"customers":[...]} so the same extractor can read it.
        if (add.Count == 0 && trimmed[0] == '[')
          add = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes("{\"customers\":" + trimmed + "}"), "customers");
        var disk = new List<string>();
        int maxId = 1;
        string diskText = "";
        byte[] cur;
        if (!ReadStoreForWrite(fp, out cur)) return false;
        if (cur != null) {
          // An input with no cards leaves the file untouched when KeepExistingStore says so.
          if (add.Count == 0 && KeepExistingStore("customers.json", inBytes, cur)) return true;
          diskText = Encoding.UTF8.GetString(cur);
          disk = ShopTicketSync.ObjectsInArray(cur, "customers");
          int fileNext = 0;
          int.TryParse(ShopTicketSync.JsonBare(diskText, "nextCustomerId"), out fileNext);
          if (fileNext > maxId) maxId = fileNext;
        }
        // The requested nextCustomerId can only raise the counter, never lower it below the file's
        // value.
        int reqNext = 0;
        int.TryParse(ShopTicketSync.JsonBare(trimmed, "nextCustomerId"), out reqNext);
        if (reqNext > maxId) maxId = reqNext;
        var gone = new HashSet<string>(StringComparer.Ordinal);
        ReadDeletedCustomerIds(diskText, gone);
        // Deletions already on disk are copied before this request's deletions are added, and the
        // copy is passed to LoyKeepRecordCustomers alongside the full set.
        var beforeGone = new HashSet<string>(gone, StringComparer.Ordinal);
        ReadDeletedCustomerIds(trimmed, gone);
        // Incoming cards flagged as deleted also add their id to the deletion set.
        if (add != null)
          for (int _ = 0; _ < add.Count; _++)
            if (CustomerDeleted(add[_])) {
              string gk = CustomerIdKey(add[_]);
              if (gk.Length > 0) gone.Add(gk);
            }
        // 先按 nif 给本批无 id 的卡补回盘上的 id，再合并
        add = CustFillIds(add, disk);
        // Published for CustIngestWrite, which reads it right after this call under the same lock.
        _custFilled = add;
        var keep = CustMergeKeep(add, disk);
        // An empty merge against a non-empty store with no deletions is ignored, so the file is
        // not emptied.
        if (keep.Count == 0 && disk.Count > 0 && gone.Count == 0) return true;
        KeepInvoicedCustomers(disk, keep);
        try { LoyKeepRecordCustomers(disk, keep, gone, beforeGone); } catch { }
        // 发票已引用的客户绝不自动删除
        if (gone.Count > 0) {
          HashSet<string> diP = new HashSet<string>(StringComparer.Ordinal), diN = new HashSet<string>(StringComparer.Ordinal);
          CollectInvoiceCustomerKeys(diP, diN);
          // A deletion is withdrawn for each kept card that invoices reference, so the card
          // survives DropDeletedCustomers and is not passed on as deleted.
          for (int i2 = 0; i2 < keep.Count; i2++) {
            var ci = CustomerIdKey(keep[i2]);
            if (ci.Length != 0 && gone.Contains(ci) && CustomerOnInvoice(keep[i2], diP, diN)) gone.Remove(ci);
          }
        }
        DropDeletedCustomers(keep, gone);
        maxId = MaxCustomerNextId(keep, maxId);
        var issuerC = CustCodeIssuer();
        var codeChanged = new List<int>();
        // Codes are assigned after deletions are dropped; disk rows decide which cards keep their
        // stored codes, and the file's nextCustomerCode seeds the counter.
        int _cn = CustCodeAssign(keep, disk, CustCodeFileNext(diskText), issuerC, codeChanged);
        // CustCodeFillIncoming may return a new list; when it does, that list replaces the
        // published batch.
        var addFill = CustCodeFillIncoming(add, keep);
        if (!object.ReferenceEquals(addFill, add)) _custFilled = addFill;
        byte[] outBytes = BuildCustomersStoreBytes(keep, maxId, gone, _cn);
        // The change log is updated only after the file write succeeds.
        if (!WriteAtomicOk(fp, outBytes)) return false;
        var code2 = addFill;
        // Rows whose codes were rewritten are logged too, unless the batch already holds a row
        // with the same id.
        if (codeChanged.Count > 0) {
          var seen = new HashSet<string>(StringComparer.Ordinal);
          if (addFill != null) for (int ci = 0; ci < addFill.Count; ci++) { var k2 = CustomerIdKey(addFill[ci]); if (k2.Length > 0) seen.Add(k2); }
          code2 = addFill != null ? new List<string>(addFill) : new List<string>();
          for (int t = 0; t < codeChanged.Count; t++) {
            string rowT = keep[codeChanged[t]], rk = CustomerIdKey(rowT);
            if (rk.Length > 0 && seen.Contains(rk)) continue;
            code2.Add(rowT);
          }
        }
        NoteCustomerChanges(disk, code2, gone);
        try { LoyNoteCustomersChanged(gone); } catch { }
        return true;
      } catch { }
      return false;
    }
    // 把刚写入磁盘的客户变更记进变更日志(含客户删除墓碑)
    void NoteCustomerChanges(List<string> diskBefore, List<string> incoming, HashSet<string> gone) {
      var changed = new List<string>();
      var beforeById = new Dictionary<string, string>(StringComparer.Ordinal);
      if (diskBefore != null)
        for (int i = 0; i < diskBefore.Count; i++) {
          var id = CustomerIdKey(diskBefore[i]);
          // When the disk has duplicate ids, the first occurrence wins.
          if (id.Length > 0 && !beforeById.ContainsKey(id)) beforeById[id] = diskBefore[i];
        }
      if (incoming != null)
        for (int i = 0; i < incoming.Count; i++) {
          var j = incoming[i];
          if (string.IsNullOrEmpty(j) || CustomerDeleted(j)) continue;
          var id = CustomerIdKey(j);
          string old;
          if (id.Length > 0 && beforeById.TryGetValue(id, out old) && string.Equals(old, j, StringComparison.Ordinal)) continue;
          changed.Add(j);
        }
      if (gone != null)
        foreach (var id in gone) {
          if (string.IsNullOrEmpty(id) || !beforeById.ContainsKey(id)) continue;
          bool num = true;
          for (int k = 0; k < id.Length; k++) if (id[k] < '0' || id[k] > '9') { num = false; break; }
          if (num) changed.Add("{\"id\":" + id + ",\"deleted\":true}");
          else changed.Add("{\"id\":" + JsonQuote(id) + ",\"deleted\":true}");
        }
      if (changed.Count == 0) return;
      // Entries go to NoteLiveLocked under _liveLock, changed cards first and tombstones after
      // them.
      lock (_liveLock) { for (int i = 0; i < changed.Count; i++) NoteLiveLocked("customer", changed[i]); }
    }

    // ingest 的客户卡写回：在 _custFileLock 内走 WriteCustomersRawLocked 同一套合并/落盘/推送
    string CustIngestWrite(string raw, List<string> apply, List<string> all) {
      List<string> filled;
      lock (_custFileLock) {
        // The field is cleared before and after the call so a stale batch is never read; it stays
        // null when the write returns before filling ids.
        _custFilled = null;
        WriteCustomersRawLocked("{\"customers\":[" + string.Join(",", apply.ToArray()) + "]}");
        filled = _custFilled;
        _custFilled = null;
      }
      // 回发的必须是落盘后那份；补全确实换掉了卡才替换，未改动时原样返回
      if (filled == null || !object.ReferenceEquals(apply, all) || filled.Count != apply.Count) return raw;
      for (int i = 0; i < apply.Count; i++)
        if (!string.Equals(filled[i], apply[i], StringComparison.Ordinal))
          return ReplaceIngestArrayJson(raw, "customers", filled);
      return raw;
    }
    // 本批无 id 的卡按 nif 找到盘上带 id 的卡；本批卡不早于盘上那张时以盘上整行为底合并。
    // 返回替换后的副本(数量/顺序不变，可按下标对回原批次)；nif 比较不分大小写。
    static List<string> CustFillIds(List<string> add, List<string> disk) {
      // Works as copy-on-write: when nothing is filled the input list itself is returned, and
      // callers detect that by reference.
      if (add == null || add.Count == 0 || disk == null || disk.Count == 0) return add;
      Dictionary<string, string> ni = null;
      List<string> out2 = null;
      for (int i = 0; i < add.Count; i++) {
        string j = add[i];
        if (string.IsNullOrEmpty(j) || CustomerDeleted(j) || CustomerIdKey(j).Length > 0) continue;
        string nif = CustomerNifKey(j);
        if (nif.Length == 0) continue;
        // The nif index over disk cards with ids is built lazily for the first card that needs it;
        // when several disk cards share a nif, the last one wins.
        if (ni == null) {
          ni = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          for (int i2 = 0; i2 < disk.Count; i2++) {
            string el = disk[i2];
            if (string.IsNullOrEmpty(el) || CustomerIdKey(el).Length == 0) continue;
            string k2 = CustomerNifKey(el);
            if (k2.Length > 0) ni[k2] = el;
          }
        }
        string hit;
        // A card older than the disk card (CustomerUpdatedCmp below zero) is left unchanged.
        if (!ni.TryGetValue(nif, out hit) || CustomerUpdatedCmp(j, hit) < 0) continue;
        string m = CustKeepMerge(hit, j);
        if (m == null) continue;
        if (out2 == null) out2 = new List<string>(add);
        out2[i] = m;
      }
      return out2 ?? add;
    }
    // 以盘上这一行为底，外来行里的非空字段覆盖/补入其上；行不是对象时返回 null(调用方原样落盘)。
    // 只动顶层：键名与值取原文。
    static string CustKeepMerge(string keep, string over) {
      // Example: keep {"id":7,"name":"A","nif":"X"} with over {"id":9,"name":"B","tel":""} gives
      // {"id":7,"name":"B","nif":"X"}, because the incoming id and the empty tel are ignored.
      var kf = CustTopFields(keep); var of = CustTopFields(over);
      if (kf == null || of == null) return null;
      var idx = new Dictionary<string, int>(StringComparer.Ordinal);
      for (int i = 0; i < kf.Count; i++) idx[kf[i][0]] = i;
      for (int i = 0; i < of.Count; i++) {
        var f2 = of[i];
        if (f2[0] == "id" || !CustRawHasValue(f2[2])) continue;
        int j;
        // Replaced fields keep their disk position but take the incoming key text; new fields are
        // appended in incoming order.
        if (idx.TryGetValue(f2[0], out j)) kf[j] = f2; else { idx[f2[0]] = kf.Count; kf.Add(f2); }
      }
      var sb = new StringBuilder(keep.Length + over.Length);
      sb.Append('{');
      // The output is compact, with no whitespace between fields.
      for (int i = 0; i < kf.Count; i++) { if (i > 0) sb.Append(','); sb.Append(kf[i][1]).Append(':').Append(kf[i][2]); }
      sb.Append('}');
      return sb.ToString();
    }
    // 字段值是否有意义：空串/空白、null、空容器一律当缺省
    static bool CustRawHasValue(string raw) {
      string t = raw == null ? "" : raw.Trim();
      if (t.Length == 0 || t == "null" || t == "[]" || t == "{}") return false;
      // Only whitespace inside quotes or brackets counts as empty; numbers, true, false and 0
      // count as values, and an escaped \n is text rather than whitespace.
      if (t[0] == '"') {
        for (int i = 1; i < t.Length - 1; i++) { char ch = t[i]; if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n') return true; }
        return false;
      }
      if (t[0] == '[' || t[0] == '{') {
        for (int i = 1; i < t.Length - 1; i++) { char ch = t[i]; if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n') return true; }
        return false;
      }
      return true;
    }
    // 对象顶层字段扫描 → [ [unquotedKey, rawKey, rawValue], ... ]；行本身不是对象(或结构损坏)返回 null
    static List<string[]> CustTopFields(string json) {
      if (string.IsNullOrEmpty(json)) return null;
      int i = CustWs(json, 0);
      if (i >= json.Length || json[i] != '{') return null;
      i = CustWs(json, i + 1);
      var list = new List<string[]>();
      // An empty object gives an empty list; any text after the closing brace makes the row
      // invalid.
      if (i < json.Length && json[i] == '}') return CustWs(json, i + 1) == json.Length ? list : null;
      while (i < json.Length) {
        if (json[i] != '"') return null;
        int e = CustStrEnd(json, i);
        if (e < 0) return null;
        string rk = json.Substring(i, e - i + 1);
        string key = CustUnquote(rk);
        i = CustWs(json, e + 1);
        if (i >= json.Length || json[i] != ':') return null;
        i = CustWs(json, i + 1);
        int ve = CustValEnd(json, i);
        if (ve <= i) return null;
        list.Add(new string[] { key, rk, json.Substring(i, ve - i).Trim() });
        i = CustWs(json, ve);
        // A comma followed by a closing brace fails on the next pass, because a key must start
        // with a quote, so trailing commas are rejected.
        if (i < json.Length && json[i] == ',') i = CustWs(json, i + 1);
        else if (i < json.Length && json[i] == '}') return CustWs(json, i + 1) == json.Length ? list : null;
        else return null;
      }
      return null;
    }
    /// <summary>
    /// Skips spaces, tabs, CR, LF and the byte-order mark.
    /// </summary>
    static int CustWs(string s, int i) { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF')) i++; return i; }
    /// <summary>
    /// Returns the index of the quote that closes the string opening at i, stepping over escaped
    /// characters, or -1 if the string is unterminated.
    /// </summary>
    static int CustStrEnd(string s, int i) {
      for (int k = i + 1; k < s.Length; k++) { if (s[k] == '\\') k++; else if (s[k] == '"') return k; }
      return -1;
    }
    // 返回值的结束下标(不含)；结构损坏时返回 -1
    static int CustValEnd(string s, int i) {
      if (i >= s.Length) return -1;
      char c = s[i];
      if (c == '"') { int e = CustStrEnd(s, i); return e < 0 ? -1 : e + 1; }
      // Braces and brackets share one depth counter without checking that they pair; strings are
      // skipped, so brackets inside them do not count.
      if (c == '{' || c == '[') {
        int d = 0;
        for (int k = i; k < s.Length; k++) {
          char q = s[k];
          if (q == '"') { int e = CustStrEnd(s, k); if (e < 0) return -1; k = e; }
          else if (q == '{' || q == '[') d++;
          else if (q == '}' || q == ']') { d--; if (d == 0) return k + 1; }
        }
        return -1;
      }
      // A bare literal runs to the next comma, closing bracket or end of text; if one of those
      // follows at once, the result equals i and CustTopFields rejects the row.
      int n = i;
      while (n < s.Length && s[n] != ',' && s[n] != '}' && s[n] != ']') n++;
      return n;
    }
    // 键名去引号(含转义时按 JSON 解析)，供 StringComparer.Ordinal 比较
    static string CustUnquote(string rawKey) {
      // Keys cut by CustTopFields include both quotes; when MiniJson cannot turn an escaped key
      // into a string, the inner text is used instead.
      string inner = rawKey.Substring(1, rawKey.Length - 2);
      if (inner.IndexOf('\\') < 0) return inner;
      try { var v = MiniJson.Parse(rawKey) as string; return v ?? inner; } catch { return inner; }
    }

    // 本机是否分配档案码：已拿到角色且 hubKind 不是 slave；角色未知时一律不分配
    bool CustCodeIssuer() { return _roleKnown && HubKind() != "slave"; }

    // 纯数字且 1≤v≤999999999 时返回 v；否则 0。兼收带引号串与裸数值
    static int CustCodeNum(string raw) {
      if (string.IsNullOrEmpty(raw)) return 0;
      string t = raw.Trim();
      if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"') t = t.Substring(1, t.Length - 2).Trim();
      // The nine-digit cap keeps int.TryParse in range; "\"0042\"" gives 42, while "12a", "0" and
      // ten-digit values give 0.
      if (t.Length == 0 || t.Length > 9) return 0;
      for (int i = 0; i < t.Length; i++) if (t[i] < '0' || t[i] > '9') return 0;
      int v;
      if (!int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out v)) return 0;
      return v > 0 ? v : 0;
    }
    // 左补零到 4 位
    static string CustCodeText(int n) { return n.ToString(CultureInfo.InvariantCulture).PadLeft(4, '0'); }
    /// <summary>
    /// Reads the first top-level code field as a code number; rows without the text "code" skip the
    /// field scan, and invalid rows give 0.
    /// </summary>
    static int CustCodeOfRow(string row) {
      if (string.IsNullOrEmpty(row) || row.IndexOf("\"code\"", StringComparison.Ordinal) < 0) return 0;
      var kv = CustTopFields(row);
      if (kv == null) return 0;
      for (int i = 0; i < kv.Count; i++) if (kv[i][0] == "code") return CustCodeNum(kv[i][2]);
      return 0;
    }
    // 把 "code" 设为引号串 JsonQuote(code)：值已相同时原样返回；缺失时插在 id 键之后，
    // 没有 id 就放首键；否则覆盖原位
    static string CustSetCode(string row, string code) {
      var kv = CustTopFields(row);
      if (kv == null) return row;
      string qq = JsonQuote(code);
      int ci = -1, ii = -1;
      // With duplicate code keys the last one is replaced; the first id key decides where a
      // missing code goes.
      for (int i = 0; i < kv.Count; i++) { if (kv[i][0] == "code") ci = i; else if (kv[i][0] == "id" && ii < 0) ii = i; }
      if (ci >= 0) { if (kv[ci][2] == qq) return row; kv[ci] = new string[] { "code", kv[ci][1], qq }; }
      else kv.Insert(ii >= 0 ? ii + 1 : 0, new string[] { "code", "\"code\"", qq });
      var sb = new StringBuilder(row.Length + 20);
      sb.Append('{');
      for (int i = 0; i < kv.Count; i++) { if (i > 0) sb.Append(','); sb.Append(kv[i][1]).Append(':').Append(kv[i][2]); }
      sb.Append('}');
      return sb.ToString();
    }
    // 文件里的 nextCustomerCode；无文件/无值/非正 → 0
    static int CustCodeFileNext(string text) {
      if (string.IsNullOrEmpty(text)) return 0;
      int v = 0;
      int.TryParse(ShopTicketSync.JsonBare(text, "nextCustomerCode"), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
      return v > 0 ? v : 0;
    }
    // 列表中已占编码最大值 + 1，不小于 hint(hint 非正时按 1)
    static int CustCodeNextOf(List<string> list, int hint) {
      // Example: hint 0 with codes 3 and 7 gives 8; hint 10 with the same codes gives 10.
      int n = hint > 0 ? hint : 1;
      if (list == null) return n;
      for (int i = 0; i < list.Count; i++) {
        int v = CustCodeOfRow(list[i]);
        if (v >= n) n = v + 1;
      }
      return n;
    }
    // 统一客户卡档案码：盘上已有的卡沿用盘上的码(按 id，无 id 按 nif)，其余沿用随行码；
    // 撞码或缺码的卡在本机发号(issue)时按顺序重新分配，发号指针只增不减。
    // changed 收集本批被改写码的卡在 merged 里的下标；返回下一个可用码。
    static int CustCodeAssign(List<string> merged, List<string> disk, int next, bool issue, List<int> changed) {
      // Example: the disk holds id 1 with code 0003, merged holds id 1, id 2 carrying code 3 and
      // id 3 without a code, and the file counter is 0. The counter rises to 4; pass 0 gives 3 to
      // id 1, and pass 1 finds id 2 colliding and, when issuing, clears it. Ids 2 and 3 then get 4
      // and 5, and the method returns 6.
      if (next < 1) next = 1;
      if (merged == null || merged.Count == 0) return next;
      var diskCode = new Dictionary<string, int>(StringComparer.Ordinal);
      var diskNif = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      if (disk != null)
        for (int i = 0; i < disk.Count; i++) {
          int c0 = CustCodeOfRow(disk[i]);
          if (c0 <= 0) continue;
          if (c0 >= next) next = c0 + 1;
          string dk = CustomerIdKey(disk[i]);
          // Disk codes are looked up by id for rows that have one and by nif only for rows without
          // an id; the first occurrence wins.
          if (dk.Length > 0) { if (!diskCode.ContainsKey(dk)) diskCode[dk] = c0; }
          else { string dn = CustomerNifKey(disk[i]); if (dn.Length > 0 && !diskNif.ContainsKey(dn)) diskNif[dn] = c0; }
        }
      int n = merged.Count;
      var want = new int[n];      // 目标码(0=缺省)
      var onDisk = new bool[n];   // 该码是否取自盘上
      for (int i = 0; i < n; i++) {
        string j = merged[i];
        if (string.IsNullOrEmpty(j) || CustomerDeleted(j)) continue;
        string ik = CustomerIdKey(j);
        int c1;
        // A card whose id the disk does not know keeps the code it carries; it is not matched by
        // nif.
        if (ik.Length > 0 ? diskCode.TryGetValue(ik, out c1) : diskNif.TryGetValue(CustomerNifKey(j), out c1)) { want[i] = c1; onDisk[i] = true; }
        else want[i] = CustCodeOfRow(j);
        // The counter stays above every wanted code, so newly issued codes start above all of
        // them.
        if (want[i] >= next) next = want[i] + 1;
      }
      // 按 CustCodeOrder 顺序，先占位盘上码、再随行码；撞码的卡在发号时归零待重新分配
      var taken = new Dictionary<int, int>();   // 码 → 占用它的下标
      var order = CustCodeOrder(merged);
      for (int pass = 0; pass < 2; pass++)
        for (int t = 0; t < order.Count; t++) {
          int i = order[t];
          if (want[i] <= 0 || onDisk[i] != (pass == 0)) continue;
          int holder;
          // Without issuing, a colliding card keeps its code, and both cards are written with the
          // same code.
          if (taken.TryGetValue(want[i], out holder) && holder != i) {
            if (issue) want[i] = 0;   // 让给先占者，稍后重新分配
          } else taken[want[i]] = i;
        }
      // 只给缺码的卡分配新码
      if (issue) {
        for (int t = 0; t < order.Count; t++) {
          int i = order[t];
          string j = merged[i];
          // Deleted cards never get a code; taken is checked so a new code never lands on one
          // already held.
          if (string.IsNullOrEmpty(j) || CustomerDeleted(j) || want[i] > 0) continue;
          while (taken.ContainsKey(next)) next++;
          want[i] = next;
          taken[next] = i;
          next++;
        }
      }
      // 写回：卡上的码与目标码不同或格式不规范时替换
      for (int i = 0; i < n; i++) {
        if (want[i] <= 0) continue;
        string j = merged[i];
        // A card is rewritten when its code differs or is not stored as a quoted four-digit
        // string, so a bare 3 becomes "0003".
        if (CustCodeOfRow(j) == want[i] && j.IndexOf("\"code\":\"" + CustCodeText(want[i]) + "\"", StringComparison.Ordinal) >= 0) continue;
        string nj = CustSetCode(j, CustCodeText(want[i]));
        if (string.Equals(nj, j, StringComparison.Ordinal)) continue;
        merged[i] = nj;
        if (changed != null) changed.Add(i);
      }
      return next;
    }
    // 排序：数字 id 升序在前；无 id 的按 createdAt(缺省 updatedAt)字典序升序，空值排后；
    // 最后按输入下标兜底(排序稳定)
    static List<int> CustCodeOrder(List<string> list) {
      var ord = new List<int>(list.Count);
      var ids = new long[list.Count];
      var at = new string[list.Count];
      for (int i = 0; i < list.Count; i++) {
        ord.Add(i);
        long idv;
        // Ids that are not positive integers sort as if absent, after every numeric id.
        ids[i] = long.TryParse(CustomerIdKey(list[i]), NumberStyles.Integer, CultureInfo.InvariantCulture, out idv) && idv > 0 ? idv : long.MaxValue;
        string c = ShopTicketSync.JsonStr(list[i] ?? "", "createdAt");
        if (string.IsNullOrEmpty(c)) c = CustomerUpdatedAt(list[i] ?? "");
        at[i] = c ?? "";
      }
      ord.Sort((a, b) => {
        int c = ids[a].CompareTo(ids[b]);
        if (c != 0) return c;
        if (ids[a] == long.MaxValue) {
          bool ea = at[a].Length == 0, eb = at[b].Length == 0;
          // Rows without a time go last; the index tie-break makes the order deterministic even
          // though List.Sort is not stable.
          if (ea != eb) return ea ? 1 : -1;
          c = string.CompareOrdinal(at[a], at[b]);
          if (c != 0) return c;
        }
        return a.CompareTo(b);
      });
      return ord;
    }
  }
}
