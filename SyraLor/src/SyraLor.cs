/*
 * Two pieces work independently here. ImgKeep keeps, per data folder, an append-only log of on/off
 * flags for product images, keyed by barcode and image id. The log is loaded into two in-memory
 * indexes and exposed through flag lookups, image-byte reads, a cursor-based list, and a merge of
 * foreign lines. Every ImgKeep entry point takes one lock and calls EnsureLocked before touching
 * the cached state, which is rebuilt whenever the folder changes. RelayNet is a hand-written
 * HTTP/1.1 POST client with its own keep-alive connection pool. ZnListExt joins two string lists.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
using Microsoft.Win32;
using System.IO.Compression;
using System.Windows.Forms;
using System.Media;
using System.Security.Cryptography;

namespace SyraLor {
  /* 印象片旗標紀錄（ImgKeep）。

     一個 append-only 的 jsonl 檔（<data>\store\img-keep.jsonl），每行一則紀錄，
     後寫者覆蓋先寫者（依條碼或 id 辨識）；記憶體另有兩張索引表。
     IsOn 是熱路徑，不能拖慢呼叫端。 */
  public static class ImgKeep {
    /// <summary>
    /// Guards _dir, both indexes and _lines; each method holds it while it reloads or changes them,
    /// so the three collections always change together.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Compared ignoring case with the requested folder; a different folder discards the cache and
    /// reloads from that folder's file.
    /// </summary>
    private static string _dir = null;
    private static Dictionary<string, Ent> _byBc = null;   /* 條碼 → 紀錄（最優先的辨識） */
    /// <summary>
    /// Id keys are compared case-sensitively while barcode keys ignore case, so ids differing only
    /// in case are separate records.
    /// </summary>
    private static Dictionary<string, Ent> _byId = null;   /* image_id → 紀錄 */
    /// <summary>
    /// Lines are kept in file order; ListJson replays them and MergeRemote uses them to spot exact
    /// duplicates.
    /// </summary>
    private static List<string> _lines = null;             /* 檔案裡全部 JSON 行 */

    /* 單一熱紀錄 */
    private sealed class Ent { public string Id = ""; public string Bc = ""; public bool On; public long At; }

    private static string FileOf(string dataDir) { return Path.Combine(Path.Combine(dataDir, "store"), "img-keep.jsonl"); }

    /* 目前的 Unix 毫秒 */
    public static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

    /* image_id 的安全化：只留英數、最多 40 字 */
    public static string SafeId(string id) {
      StringBuilder sb = new StringBuilder();
      string s = id ?? "";
      // Stops once 40 characters are kept; for example "ab-12_CD" becomes "ab12CD", null gives "",
      // and non-ASCII letters are dropped.
      for (int i = 0; i < s.Length && sb.Length < 40; i++) {
        char ch = s[i];
        if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')) sb.Append(ch);
      }
      return sb.ToString();
    }

    /// <summary>
    /// A missing, non-numeric or out-of-range "at" yields 0, which ListJson treats as older than
    /// any non-negative cursor.
    /// </summary>
    private static long AtOf(string line) {
      long at; string s = ShopTicketSync.JsonBare(line, "at");
      if (!long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out at)) at = 0;
      return at;
    }

    /* 一行 JSON → 熱紀錄（後呼叫覆蓋先呼叫；鎖內呼叫） */
    private static void ApplyLineLocked(string line) {
      string id = SafeId(ShopTicketSync.JsonStr(line, "id") ?? "");
      string bc = YunImg.NormBarcode(ShopTicketSync.JsonStr(line, "b") ?? "");
      // A line with neither a usable id nor barcode changes no index, though callers still keep it
      // in _lines.
      if (id.Length == 0 && bc.Length == 0) return;
      // Only the exact text 1 means on; any other value, including a missing field, means off.
      bool on = (ShopTicketSync.JsonBare(line, "on") ?? "").Trim() == "1";
      long at = AtOf(line);
      Ent e = null;
      // The barcode lookup comes first. If record A holds id x and barcode 111, a line {id y, b
      // 111} finds A, drops index x and re-indexes A under y.
      if (bc.Length > 0) _byBc.TryGetValue(bc, out e);
      if (e == null && id.Length > 0) _byId.TryGetValue(id, out e);
      if (e == null) e = new Ent();
      if (e.Id.Length > 0 && id.Length > 0 && e.Id != id) _byId.Remove(e.Id);   /* id 改了就把舊索引清掉 */
      if (e.Bc.Length > 0 && bc.Length > 0 && e.Bc != bc) _byBc.Remove(e.Bc);   /* 條碼也一併清舊 */
      // Empty fields in the incoming line keep the record's earlier values, so a barcode-only line
      // does not erase a known id.
      if (id.Length > 0) e.Id = id;
      if (bc.Length > 0) e.Bc = bc;
      // The last applied line wins whatever its "at" value, so file order decides and timestamps
      // do not.
      e.On = on; e.At = at;
      if (e.Id.Length > 0) _byId[e.Id] = e;
      if (e.Bc.Length > 0) _byBc[e.Bc] = e;
    }

    /* 建立或換資料夾時整批重讀（只讀 JSON 行） */
    private static void EnsureLocked(string dataDir) {
      // The cache is reused while the folder is unchanged, so later changes to the file made
      // outside these methods are not seen.
      if (_byBc != null && string.Equals(_dir, dataDir, StringComparison.OrdinalIgnoreCase)) return;
      _dir = dataDir;
      _byBc = new Dictionary<string, Ent>(StringComparer.OrdinalIgnoreCase);
      _byId = new Dictionary<string, Ent>(StringComparer.Ordinal);
      _lines = new List<string>();
      string path = FileOf(dataDir);
      // A read error silently ends loading and keeps the lines applied so far; because _byBc is
      // already set, the same folder is not reloaded.
      try {
        if (!File.Exists(path)) return;
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
          string l = (raw ?? "").Trim();
          // Blank or non-object lines are skipped here, so they never reach the indexes or
          // ListJson.
          if (!l.StartsWith("{")) continue;
          _lines.Add(l);
          ApplyLineLocked(l);
        }
      } catch { }
    }

    /* 這張印象片是否有旗標（條碼優先、其次 id；沒有任何紀錄就是 false——熱路徑） */
    public static bool IsOn(string dataDir, string bc, string id) {
      // An empty folder answers false without taking the lock.
      if (string.IsNullOrEmpty(dataDir)) return false;
      string b = YunImg.NormBarcode(bc);
      string i = SafeId(id);
      if (b.Length == 0 && i.Length == 0) return false;
      lock (Gate) {
        EnsureLocked(dataDir);
        if (_byBc.Count == 0 && _byId.Count == 0) return false;
        Ent e;
        // A barcode match decides the answer even when it is false; the id is consulted only when
        // the barcode has no record.
        if (b.Length > 0 && _byBc.TryGetValue(b, out e)) return e.On;
        if (i.Length > 0 && _byId.TryGetValue(i, out e)) return e.On;
        return false;
      }
    }

    /* 這個條碼目前對應的紀錄 image_id（沒有就空字串） */
    private static string IdOf(string dataDir, string bc) {
      // Used by ReadOwnIfOn to find a record's id when the caller supplied only a barcode.
      string b = YunImg.NormBarcode(bc);
      if (b.Length == 0) return "";
      lock (Gate) {
        EnsureLocked(dataDir);
        Ent e;
        return _byBc.TryGetValue(b, out e) ? e.Id : "";
      }
    }

    /* 有旗標且本機有那張印象片的檔，就返回位元組——辨識給 bc、id（任一）；
       依 id 與依條碼的兩個檔，最後寫入較新的排在前面。 */
    public static byte[] ReadOwnIfOn(string dataDir, string bc, string id) {
      if (!IsOn(dataDir, bc, id)) return null;
      string sid = SafeId(id);
      // With no usable id, the id stored for the barcode is used, so a barcode-only caller can
      // still reach the id-named file.
      if (sid.Length == 0) sid = IdOf(dataDir, bc);
      string dir = ProductImages.Dir(dataDir);
      string idFile = sid.Length > 0 ? ProductImages.FileNameForId(sid) : "";
      string scFile = YunImg.NormBarcode(bc).Length > 0 ? ProductImages.FileNameForBarcode(bc) : "";
      DateTime idAt = DateTime.MinValue, scAt = DateTime.MinValue;
      try { if (idFile.Length > 0 && File.Exists(Path.Combine(dir, idFile))) idAt = File.GetLastWriteTimeUtc(Path.Combine(dir, idFile)); } catch { }
      try { if (scFile.Length > 0 && File.Exists(Path.Combine(dir, scFile))) scAt = File.GetLastWriteTimeUtc(Path.Combine(dir, scFile)); } catch { }
      // A missing or unreadable file keeps MinValue and sorts last; a tie favours the id file. For
      // example, an id file written at 10:05 is tried before a barcode file written at 10:01.
      string[] order = idAt >= scAt ? new string[] { idFile, scFile } : new string[] { scFile, idFile };
      for (int k = 0; k < order.Length; k++) {
        // An empty name is skipped, and a failed or too-short read falls through to the other
        // file.
        if (string.IsNullOrEmpty(order[k])) continue;
        byte[] b = null;
        try { b = ProductImages.ReadFile(dataDir, order[k]); } catch { b = null; }
        /* 不到 32 位元組的內容不算 */
        if (b != null && b.Length >= 32) return b;
      }
      // Null when the flag is off, neither file exists, or both are under 32 bytes.
      return null;
    }

    /* 寫一則紀錄：鎖內 Append 檔案 → 反映記憶體。
       檔案 append-only；每一則都帶 at，供分頁。 */
    public static string Append(string dataDir, string id, string bc, bool on, long at, string user) {
      // The keys are normalized before writing, so the stored line matches what the indexes and
      // IsOn compare against.
      string sid = SafeId(id);
      string sbc = YunImg.NormBarcode(bc);
      // "on" is written bare as 1 or 0, matching the exact-text check in ApplyLineLocked; "at" is
      // the caller's value, not NowMs.
      string line = "{\"id\":" + PrinterBridge.JsonQuote(sid) + ",\"b\":" + PrinterBridge.JsonQuote(sbc)
        + ",\"at\":" + at.ToString(CultureInfo.InvariantCulture) + ",\"on\":" + (on ? "1" : "0")
        + ",\"user\":" + PrinterBridge.JsonQuote(user ?? "") + "}";
      lock (Gate) {
        EnsureLocked(dataDir);
        // The file is written before memory; if the append throws, the exception leaves the lock
        // with the cache unchanged.
        Directory.CreateDirectory(Path.Combine(dataDir, "store"));
        File.AppendAllText(FileOf(dataDir), line + "\n", new UTF8Encoding(false));
        _lines.Add(line);
        ApplyLineLocked(line);
      }
      // Returns the exact text that ListJson will later emit for this record.
      return line;
    }

    /* 游標之後的全部紀錄（附上目前時間供分頁進位） */
    public static string ListJson(string dataDir, long since) {
      // "now" is read before the scan, in Unix milliseconds like the "at" values.
      StringBuilder sb = new StringBuilder("{\"ok\":true,\"now\":" + NowMs().ToString(CultureInfo.InvariantCulture) + ",\"list\":[");
      bool first = true;
      lock (Gate) {
        EnsureLocked(dataDir);
        foreach (string l in _lines) {
          // The comparison is strict: since=5000 skips a line at 5000 but returns one at 5001.
          // Lines whose "at" parses as 0 appear only for a negative cursor.
          if (AtOf(l) <= since) continue;
          if (!first) sb.Append(',');
          // Lines are inserted verbatim as JSON objects, in file order rather than sorted by "at".
          sb.Append(l);
          first = false;
        }
      }
      sb.Append("]}");
      return sb.ToString();
    }

    /* 把一則外來紀錄併進來（已有同一行或不是 JSON 行就回 0，併入回 1）。 */
    public static int MergeRemote(string dataDir, string line) {
      string l = (line ?? "").Trim();
      if (!l.StartsWith("{")) return 0;
      lock (Gate) {
        EnsureLocked(dataDir);
        // Duplicates are matched on exact trimmed text, so the same record with different spacing
        // or field order counts as new and is appended and applied.
        if (_lines.Contains(l)) return 0;
        Directory.CreateDirectory(Path.Combine(dataDir, "store"));
        // As in Append, the line reaches disk before memory.
        File.AppendAllText(FileOf(dataDir), l + "\n", new UTF8Encoding(false));
        _lines.Add(l);
        ApplyLineLocked(l);
        return 1;
      }
    }

    /* 位元組的 SHA-256（小寫 16 進位） */
    public static string Sha256Hex(byte[] b) {
      // Null gives an empty string; an empty array is hashed normally.
      if (b == null) return "";
      using (SHA256 sha = SHA256.Create()) {
        byte[] h = sha.ComputeHash(b);
        StringBuilder sb = new StringBuilder(64);
        // The 32-byte digest becomes 64 hex characters.
        for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
      }
    }
  }

  /* 中介雲 API 的 POST 連線池：共用 HTTP keep-alive 連線。
     閒置超過 45 秒或已斷的連線丟棄；池上限 24。
     重用的閒置連線若很快失敗且沒收到任何位元組（伺服器已關掉閒置線），換一條新連線重送一次。
     失敗時回 null、status=0。 */
  internal static class RelayNet {
    /// <summary>
    /// Guards only the Idle list; a taken connection is used outside the lock by the one Post call
    /// holding it.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Returned connections are appended at the end, so index 0 is the oldest and the first evicted
    /// when the pool is full.
    /// </summary>
    private static readonly List<Conn> Idle = new List<Conn>();
    private const int MaxIdleMs = 45000;
    private const int MaxPool = 24;

    /// <summary>
    /// Each Conn belongs to one Post call at a time: it is taken or opened, then either returned
    /// with PutIdle or closed with Kill.
    /// </summary>
    private sealed class Conn {
      public TcpClient Tcp;
      public Stream S;
      public string Key;        /* scheme://host:port */
      public long IdleSince;
      /* 自備接收緩衝，省下逐位元組讀取的系統呼叫 */
      public byte[] Buf = new byte[16384];
      /// <summary>
      /// Bytes from BufPos up to BufLen are received but unread, and must be consumed before the
      /// stream is read directly.
      /// </summary>
      public int BufPos;
      public int BufLen;
    }

    /// <summary>
    /// Masked to a non-negative tick count; after wraparound an age comes out negative, which
    /// TakeIdle treats as expired.
    /// </summary>
    private static long NowMs() { return Environment.TickCount & 0x7FFFFFFF; }

    private static void Kill(Conn c) {
      if (c == null) return;
      try { if (c.S != null) c.S.Close(); } catch { }
      try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
    }

    /* 取一條閒置連線；順手清掉放太久的（超過 MaxIdleMs） */
    private static Conn TakeIdle(string key) {
      List<Conn> dead = null;
      Conn hit = null;
      lock (Gate) {
        long t = NowMs();
        // Scanning backwards lets RemoveAt run without skipping entries, and picks the most
        // recently returned match first.
        for (int i = Idle.Count - 1; i >= 0; i--) {
          Conn c = Idle[i];
          long age = t - c.IdleSince;
          // Expired connections are collected here and closed after the lock is released.
          if (age < 0 || age > MaxIdleMs) { Idle.RemoveAt(i); if (dead == null) dead = new List<Conn>(); dead.Add(c); continue; }
          if (hit == null && c.Key == key) { Idle.RemoveAt(i); hit = c; }
        }
      }
      if (dead != null) foreach (Conn c in dead) Kill(c);
      if (hit != null) {
        /* 取閒置線時先看它是否還活著：可讀卻沒有資料表示對方已關閉 */
        bool dead1 = true;
        try {
          Socket s = hit.Tcp.Client;
          // A socket that polls readable with zero bytes available has received the peer's close,
          // so it counts as dead along with disconnected ones.
          dead1 = !(s.Connected && !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0));
        } catch { dead1 = true; }
        if (dead1) { Kill(hit); hit = null; }
      }
      return hit;
    }

    private static void PutIdle(Conn c) {
      c.IdleSince = NowMs();
      /* 放回池前清空接收緩衝 */
      c.BufPos = 0; c.BufLen = 0;
      Conn old = null;
      lock (Gate) {
        // When full, the oldest entry is evicted and closed outside the lock.
        if (Idle.Count >= MaxPool) { old = Idle[0]; Idle.RemoveAt(0); }
        Idle.Add(c);
      }
      Kill(old);
    }

    /* 開新連線（TCP connect，https 再走 TLS） */
    private static Conn Open(Uri u, string key, int timeoutMs, out bool tcpUp) {
      // tcpUp tells Post whether the TCP connect succeeded even if TLS then failed; Post reports
      // it as fallbackOk.
      tcpUp = false;
      TcpClient tcp = new TcpClient();
      Conn c = new Conn(); c.Tcp = tcp; c.Key = key;
      try {
        tcp.NoDelay = true; tcp.Client.NoDelay = true;
        IAsyncResult ar = tcp.BeginConnect(u.Host, u.Port, null, null);
        // The connect wait is clamped to 3–10 s: timeoutMs 1000 gives 3000, 20000 gives 10000, and
        // 5000 stays 5000.
        int tcpWait = Math.Max(3000, Math.Min(timeoutMs, 10000));
        if (!ar.AsyncWaitHandle.WaitOne(tcpWait)) throw new IOException("connect timeout");
        tcp.EndConnect(ar);
        tcpUp = true;
        tcp.NoDelay = true; tcp.Client.NoDelay = true;   /* 關掉 Nagle */
        Stream s = tcp.GetStream();
        if (string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase)) {
          // Passing false closes the network stream along with the SslStream; with no callback
          // given, the default certificate validation applies.
          SslStream ss = new SslStream(tcp.GetStream(), false);
          ss.ReadTimeout = tcpWait; ss.WriteTimeout = tcpWait;
          ss.AuthenticateAsClient(u.Host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
          s = ss;
        }
        c.S = s;
        return c;
      } catch { Kill(c); throw; }
    }

    /* 經緩衝讀一個位元組；連線關閉回 -1 */
    private static int ReadByteBuf(Conn c) {
      // The buffer refills only when exhausted; a read of 0 means the peer closed.
      if (c.BufPos >= c.BufLen) {
        c.BufLen = c.S.Read(c.Buf, 0, c.Buf.Length);
        c.BufPos = 0;
        if (c.BufLen <= 0) { c.BufLen = 0; return -1; }
      }
      return c.Buf[c.BufPos++];
    }

    /* 先吐緩衝裡剩下的，緩衝空了才直接讀連線 */
    private static int ReadBuf(Conn c, byte[] dst, int off, int n) {
      // Leftover bytes come first, because ReadLine may already have pulled body bytes into Buf.
      if (c.BufPos < c.BufLen) {
        int take = Math.Min(n, c.BufLen - c.BufPos);
        Buffer.BlockCopy(c.Buf, c.BufPos, dst, off, take);
        c.BufPos += take;
        return take;
      }
      // With the buffer empty, large reads go straight into dst without passing through Buf.
      return c.S.Read(dst, off, n);
    }

    /* 讀一行（去掉 CR/LF）；got 累計讀到的位元組數 */
    private static string ReadLine(Conn c, ref int got) {
      StringBuilder sb = new StringBuilder(64);
      while (true) {
        int v = ReadByteBuf(c);
        // Null only at a clean end of stream before any byte of the line; an end mid-line throws.
        if (v < 0) { if (sb.Length == 0) return null; throw new IOException("short"); }
        // Every byte received counts, so Post can tell whether the server answered at all before
        // deciding to retry.
        got++;
        if (v == '\n') break;
        // Each byte becomes one char, so multi-byte UTF-8 in headers is not decoded.
        if (v != '\r') sb.Append((char)v);
        if (sb.Length > 16384) throw new IOException("line");
      }
      return sb.ToString();
    }

    private static void ReadExact(Conn c, MemoryStream ms, long n) {
      byte[] buf = new byte[65536];
      while (n > 0) {
        // Reads at most 64 KiB at a time and throws if the stream ends before n bytes arrive.
        int k = ReadBuf(c, buf, 0, (int)Math.Min(buf.Length, n));
        if (k <= 0) throw new IOException("short");
        ms.Write(buf, 0, k);
        n -= k;
      }
    }

    /* 回 HTTP 本文；status=0 表示失敗。
       fallbackOk=開新連線失敗時 TCP 是否已連上。 */
    public static byte[] Post(string url, byte[] body, string ctype, Dictionary<string, string> headers,
                              int timeoutMs, out int status, out Dictionary<string, string> respHeaders, out bool fallbackOk) {
      // The outputs are set first, so every early return leaves status 0 and empty headers.
      status = 0; fallbackOk = false; respHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
      Uri u;
      try { u = new Uri(url); } catch { return null; }   /* 無法解析的 URL，不重試 */
      // The pool key lowercases scheme and host, so URLs differing only in case share pooled
      // connections.
      string key = u.Scheme.ToLowerInvariant() + "://" + u.Host.ToLowerInvariant() + ":" + u.Port;
      byte[] b = body ?? new byte[0];
      /* 請求表頭（US-ASCII） */
      StringBuilder req = new StringBuilder(512);
      req.Append("POST ").Append(u.PathAndQuery).Append(" HTTP/1.1\r\n");
      req.Append("Host: ").Append(u.IsDefaultPort ? u.Host : u.Host + ":" + u.Port).Append("\r\n");
      req.Append("User-Agent: SYRALOR relay\r\n");
      req.Append("Content-Type: ").Append(ctype ?? "application/octet-stream").Append("\r\n");
      req.Append("Content-Length: ").Append(b.Length).Append("\r\n");
      req.Append("Connection: keep-alive\r\n");
      if (headers != null) {
        foreach (KeyValuePair<string, string> kv in headers) {
          string k = (kv.Key ?? "").Trim(), v = (kv.Value ?? "").Replace("\r", "").Replace("\n", "");
          // Names containing CR, LF or a colon are dropped, and values have CR/LF removed, so no
          // caller header can start a new line.
          if (k.Length == 0 || k.IndexOfAny(new char[] { '\r', '\n', ':' }) >= 0) continue;   /* 略過不合法的標頭名稱 */
          req.Append(k).Append(": ").Append(v).Append("\r\n");
        }
      }
      req.Append("\r\n");
      // Encoding.ASCII turns non-ASCII characters in the path or headers into '?'.
      byte[] reqHdr = Encoding.ASCII.GetBytes(req.ToString());
      /* 最多 2 次：第二次只在重用的閒置線失敗時走新連線 */
      for (int attempt = 0; attempt < 2; attempt++) {
        // Only the first attempt may use the pool; the retry always opens a new connection.
        Conn c = attempt == 0 ? TakeIdle(key) : null;
        bool reused = (c != null);
        if (c == null) {
          bool tcpUp = false;
          try { c = Open(u, key, timeoutMs, out tcpUp); }
          catch { fallbackOk = tcpUp; return null; }
        }
        int got = 0; long t0 = NowMs();
        try {
          try { c.Tcp.ReceiveTimeout = timeoutMs; c.Tcp.SendTimeout = timeoutMs; } catch { }
          try { c.S.ReadTimeout = timeoutMs; c.S.WriteTimeout = timeoutMs; } catch { }
          /* 小本文黏在表頭後一次送出 */
          const int CoalesceMax = 262144;
          // Bodies up to 256 KiB are copied behind the header into one write; larger bodies go as
          // two writes to avoid the copy.
          if (b.Length <= CoalesceMax) {
            byte[] whole = new byte[reqHdr.Length + b.Length];
            Buffer.BlockCopy(reqHdr, 0, whole, 0, reqHdr.Length);
            Buffer.BlockCopy(b, 0, whole, reqHdr.Length, b.Length);
            c.S.Write(whole, 0, whole.Length);
          } else {
            c.S.Write(reqHdr, 0, reqHdr.Length);
            c.S.Write(b, 0, b.Length);
          }
          c.S.Flush();
          string line = ReadLine(c, ref got);
          if (line == null) throw new IOException("closed");
          string[] sp = line.Split(' ');
          int code;
          // For example, "HTTP/1.1 200 OK" gives code 200; a malformed status line fails the
          // request.
          if (sp.Length < 2 || !sp[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(sp[1], out code)) throw new IOException("status");
          /* response headers（名稱轉小寫，重複的以逗號串接） */
          Dictionary<string, string> hd = new Dictionary<string, string>(StringComparer.Ordinal);
          while (true) {
            string h = ReadLine(c, ref got);
            if (h == null) throw new IOException("closed");
            if (h.Length == 0) break;
            int colon = h.IndexOf(':');
            if (colon <= 0) continue;
            string k = h.Substring(0, colon).Trim().ToLowerInvariant(), v = h.Substring(colon + 1).Trim();
            string old;
            // Repeated headers are joined as "a, b".
            hd[k] = hd.TryGetValue(k, out old) ? old + ", " + v : v;
          }
          string clen, tenc, conn;
          hd.TryGetValue("content-length", out clen);
          hd.TryGetValue("transfer-encoding", out tenc);
          hd.TryGetValue("connection", out conn);
          // HTTP/1.0 replies are never reused, and 1.1 replies are not reused when Connection
          // contains "close".
          bool keepAlive = (conn == null || conn.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0)
                            && line.StartsWith("HTTP/1.1", StringComparison.Ordinal);   /* 1.0 的預設是關閉 */
          /* 本體：204/304/1xx 沒有本體；否則 chunked、Content-Length，
             兩者都沒有就讀到關閉為止，之後棄線；上限 32 MB */
          MemoryStream mem = new MemoryStream();
          // A 1xx line is returned as the final status with an empty body.
          if (!(code == 204 || code == 304 || (code >= 100 && code < 200))) {
            // Chunked encoding takes precedence over Content-Length.
            if (tenc != null && tenc.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) {
              while (true) {
                string szl = ReadLine(c, ref got);
                if (szl == null) throw new IOException("closed");
                int semi = szl.IndexOf(';');
                if (semi >= 0) szl = szl.Substring(0, semi);
                // The size is parsed as hex ("1a" is 26); bad text throws and the request fails.
                long n = Convert.ToInt64(szl.Trim(), 16);
                // After the zero-size chunk, trailer lines are read and discarded up to a blank
                // line or end of stream.
                if (n == 0) { while (true) { string tail0 = ReadLine(c, ref got); if (tail0 == null) break; if (tail0.Length == 0) break; } break; }
                // The 32 MiB cap applies to the total across all chunks.
                if (n < 0 || mem.Length + n > 32L * 1024 * 1024) throw new IOException("big");
                ReadExact(c, mem, n);
                ReadLine(c, ref got);   /* 每個 chunk 後的換行 */
              }
            } else if (clen != null) {
              // Duplicate Content-Length values, once joined with a comma, fail to parse and fail
              // the request.
              long n; if (!long.TryParse(clen, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0 || n > 32L * 1024 * 1024) throw new IOException("len");
              ReadExact(c, mem, n);
            } else {
              keepAlive = false;   /* 讀到關閉為止 */
              byte[] tmp = new byte[65536];
              int rd;
              while ((rd = ReadBuf(c, tmp, 0, tmp.Length)) > 0) { mem.Write(tmp, 0, rd); if (mem.Length > 32L * 1024 * 1024) throw new IOException("big"); }
            }
          }
          // The outputs are set only after the whole body has been read.
          status = code; respHeaders = hd;
          if (keepAlive) PutIdle(c); else Kill(c);
          return mem.ToArray();
        } catch {
          Kill(c);
          // Retries only when a pooled connection failed on the first attempt within 3 s without
          // receiving a byte; the whole request is then sent again on a new connection.
          if (reused && got == 0 && attempt == 0 && NowMs() - t0 < 3000) continue;   /* 閒置線已被伺服器關掉：換新連線重送一次 */
          status = 0; return null;
        }
      }
      status = 0; return null;
    }
  }

  /* 把兩個 List<string> 相接成新清單 */
  internal static class ZnListExt {
    /// <summary>
    /// Returns a new list of a followed by b without changing either input; a null argument makes
    /// List throw.
    /// </summary>
    public static List<string> Concat2(this List<string> a, List<string> b) {
      List<string> r = new List<string>(a);
      r.AddRange(b);
      return r;
    }
  }
}
