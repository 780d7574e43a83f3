/*
 * Keeps a binary snapshot of the product rows parsed from the shop file, and ReadProdFullFile
 * accepts that snapshot only while the shop file's last-write time and length match those in its
 * header. SaveProdFullFromSpans first checks a ten-minute throttle and the live-update queue.
 * Under the shop write lock it clones the indexed rows, rereads their byte spans from the shop
 * file to confirm memory agrees with disk, and sorts them into file order. After releasing the
 * lock it hands the result to WriteProdFullFile, which writes a temp file and swaps it in.
 * ReadProdFullFile and ProdFullCheckData reject a snapshot on any structural, hash or content
 * mismatch. The rest removes a product row and its copies from the in-memory lookup maps under
 * _prodIdxLock, and locates a codes array in raw JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor {

  public sealed partial class HttpHost {

    /// <summary>
    /// The layout is: magic HSF1, format 4, shop ticks and length, span count, whole flag and row
    /// count n. Each row follows as a flag, an inclusive start and end, and either three query
    /// strings or a presence mask plus product fields. The file ends with n again, magic HSFE and
    /// the hash stream's value. Everything goes to f + ".tmp" first, so a null snapshot or any
    /// exception returns false without touching the target.
    /// </summary>
    private static bool WriteProdFullFile(string f, ProdFullSnap s) {
      if (s == null || s.Starts == null) return false;
      int n = s.Starts.Length;
      string tmp = f + ".tmp";
      try {
        using (FileStream raw = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BufferedStream bs = new BufferedStream(raw, 1024 * 1024))
        using (ProdFullHashStream hs = new ProdFullHashStream(bs))
        using (BinaryWriter w = new BinaryWriter(hs, Encoding.UTF8)) {
        w.Write((byte)'H'); w.Write((byte)'S'); w.Write((byte)'F'); w.Write((byte)'1');
        w.Write(4); w.Write(s.Ticks); w.Write(s.Bytes);
        w.Write(s.SpanCount); w.Write(s.SpanWhole); w.Write(n);
        for (int i = 0; i < n; i++) {
          ProdLite p = s.Prods[i];
          // Flag 0 marks a span with no parsed product; ReadProdFullFile rejects any flag other
          // than 0 or 1.
          w.Write((byte)(p == null ? 0 : 1));
          w.Write(s.Starts[i]);
          w.Write(s.Ends[i]);
          if (p == null) {
            // Rows without a product always store all three strings, with null written as empty,
            // because the reader requires all three for flag 0.
            WStr(w, s.QBc[i] ?? ""); WStr(w, s.QSc[i] ?? ""); WStr(w, s.QId[i] ?? "");
            continue;
          }
          // For product rows the strings are optional overrides, so a mask records which follow: 1
          // barcode, 2 short code, 4 id. For example, only QId set gives mask 4 and one string.
          byte qb = 0;
          if (s.QBc[i] != null) qb |= 1;
          if (s.QSc[i] != null) qb |= 2;
          if (s.QId[i] != null) qb |= 4;
          w.Write(qb);
          if ((qb & 1) != 0) WStr(w, s.QBc[i]);
          if ((qb & 2) != 0) WStr(w, s.QSc[i]);
          if ((qb & 4) != 0) WStr(w, s.QId[i]);
          // Field order and types here must match ReadProdFullFile exactly, since nothing in the
          // stream marks field boundaries.
          w.Write(p.Id); WStr(w, p.Barcode); WStr(w, p.Name); WStr(w, p.NameZh); WStr(w, p.NameEs);
          WStr(w, p.ShortCode); WStr(w, p.Uid); WStr(w, p.Supplier);
          WStr(w, p.Category); WStr(w, p.Sub); WStr(w, p.Image);
          w.Write(p.Price); w.Write(p.Cost); w.Write(p.StockShop); w.Write(p.StockWh);
          WStr(w, p.StockUpdatedAt); w.Write(p.MinStock); w.Write(p.MaxStock); w.Write(p.HasMaxStock);
          w.Write(p.PackQty); WStr(w, p.ShopBin); WStr(w, p.WhBin);
          w.Write(p.Discount); w.Write(p.ScanQty); w.Write(p.NoDiscount);
          WStr(w, p.CreatedAt); w.Write(p.DupBarcode); WriteProdCodes(w, p.Codes);
          w.Write(p.FileOff); w.Write(p.FileLen);
        }
        // The repeated count and closing magic let the reader detect a truncated or misaligned
        // stream before the hash check.
        w.Write(n); w.Write((byte)'H'); w.Write((byte)'S'); w.Write((byte)'F'); w.Write((byte)'E');
        // Flushing first pushes every pending byte through the hash stream, so the value read next
        // covers the whole body, closing magic included.
        w.Flush();
        w.Write(hs.Hash);
        // Flush(true) also asks the OS to commit to disk; if that throws, a plain flush is still
        // done.
        w.Flush(); bs.Flush(); try { raw.Flush(true); } catch { raw.Flush(); }
        // BinaryWriter 는 이 스코프에서 닫아 보장 flush
        }
        // File.Replace swaps the finished temp file over the old snapshot. If that fails, the old
        // file is deleted and the temp file moved in; a failed Move lands in the catch below and
        // returns false.
        if (File.Exists(f)) { try { File.Replace(tmp, f, null); } catch { try { File.Delete(f); } catch { } File.Move(tmp, f); } }
        else File.Move(tmp, f);
        return true;
      } catch {
        // Deleting the partial temp file keeps a failed write from leaving a stray .tmp behind;
        // errors here are ignored.
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        return false;
      }
    }

    /// <summary>
    /// Checks for HSF followed by d, so '1' tests the header and 'E' the trailer; a short read at
    /// end of stream fails the check.
    /// </summary>
    private static bool ReadMagic(BinaryReader r, char d) {
      byte[] m = r.ReadBytes(4);
      return m != null && m.Length == 4 && m[0] == 'H' && m[1] == 'S' && m[2] == 'F' && m[3] == d;
    }

    /// <summary>
    /// Returns the snapshot only if every check passes: header, format 4, the caller's ticks and
    /// length, ordered in-range spans, valid flags, offsets agreeing with spans, trailer, hash and
    /// no trailing bytes. Any failure or exception yields null.
    /// </summary>
    private static ProdFullSnap ReadProdFullFile(string f, long ticks, long bytes) {
      if (string.IsNullOrEmpty(f) || !File.Exists(f)) return null;
      try {
        // FileShare.Delete lets other code delete or replace the file while this handle reads it.
        using (FileStream raw = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        using (ProdFullHashStream hs = new ProdFullHashStream(new BufferedStream(raw, 1024 * 1024)))
        using (BinaryReader br = new BinaryReader(hs, Encoding.UTF8)) {
        if (!ReadMagic(br, '1')) return null;
        if (br.ReadInt32() != 4) return null;
        ProdFullSnap s = new ProdFullSnap();
        s.Ticks = br.ReadInt64();
        s.Bytes = br.ReadInt64();
        // A snapshot made for a different version of the shop file is rejected before any row
        // arrays are allocated.
        if (s.Ticks != ticks || s.Bytes != bytes) return null;
        s.SpanCount = br.ReadInt32(); s.SpanWhole = br.ReadBoolean();
        int n = br.ReadInt32();
        // Capping n at five million keeps a corrupt count from causing huge allocations on the
        // next lines.
        if (n < 0 || n > 5000000 || s.SpanCount < n) return null;
        s.Starts = new int[n]; s.Ends = new int[n]; s.Prods = new ProdLite[n];
        s.QBc = new string[n]; s.QSc = new string[n]; s.QId = new string[n];
        int prevEnd = -1;
        for (int i = 0; i < n; i++) {
          byte flag = br.ReadByte();
          int a = br.ReadInt32(); int b = br.ReadInt32();
          // Spans must strictly ascend and lie inside the shop file. After a span ending at 149,
          // the next must start at 150 or later, and an end equal to bytes is already past the
          // file.
          if (a <= prevEnd || b < a || b >= bytes) return null;
          prevEnd = b;
          s.Starts[i] = a; s.Ends[i] = b;
          if (flag == 0) {
            s.QBc[i] = RStr(br); s.QSc[i] = RStr(br); s.QId[i] = RStr(br);
            // A null from RStr for any of the three strings rejects the whole snapshot.
            if (s.QBc[i] == null || s.QSc[i] == null || s.QId[i] == null) return null;
            continue;
          }
          if (flag != 1) return null;
          byte qbm = br.ReadByte();
          // Any bit above the three known ones means the stream is misaligned or corrupt.
          if ((qbm & ~(byte)7) != 0) return null;
          if ((qbm & 1) != 0) s.QBc[i] = RStr(br);
          if ((qbm & 2) != 0) s.QSc[i] = RStr(br);
          if ((qbm & 4) != 0) s.QId[i] = RStr(br);
          ProdLite p = new ProdLite();
          p.Id = br.ReadInt32(); p.Barcode = RStr(br); p.Name = RStr(br); p.NameZh = RStr(br); p.NameEs = RStr(br);
          p.ShortCode = RStr(br); p.Uid = RStr(br); p.Supplier = RStr(br);
          p.Category = RStr(br); p.Sub = RStr(br); p.Image = RStr(br);
          p.Price = br.ReadDouble(); p.Cost = br.ReadDouble(); p.StockShop = br.ReadDouble(); p.StockWh = br.ReadDouble();
          p.StockUpdatedAt = RStr(br); p.MinStock = br.ReadDouble(); p.MaxStock = br.ReadDouble(); p.HasMaxStock = br.ReadBoolean();
          p.PackQty = br.ReadInt32(); p.ShopBin = RStr(br); p.WhBin = RStr(br);
          p.Discount = br.ReadDouble(); p.ScanQty = br.ReadInt32(); p.NoDiscount = br.ReadBoolean();
          p.CreatedAt = RStr(br); p.DupBarcode = br.ReadBoolean(); p.Codes = ReadProdCodes(br);
          p.FileOff = br.ReadInt32(); p.FileLen = br.ReadInt32();
          // Stored offset and length must describe the same span: span 100..149 needs FileOff 100
          // and FileLen 50.
          if (p.FileOff != a || p.FileLen != b - a + 1) return null;
          s.Prods[i] = p;
        }
        if (br.ReadInt32() != n) return null;
        if (!ReadMagic(br, 'E')) return null;
        // The hash is taken before the stored value is read, so it covers exactly the bytes hashed
        // when the file was written.
        ulong expected = hs.Hash;
        ulong stored = br.ReadUInt64();
        if (stored != expected) return null;
        // Any byte after the hash means the file holds more than was written, so it is rejected.
        if (hs.ReadRawByte() != -1) return null;
        return s;
        }
      } catch { return null; }
    }


    // 스냅샷과 현재 전체상품 파일이 같은지 가볍게 확인
    private static bool ProdFullFileMatches(string f, long ticks, long bytes) {
      // Only the header is read. FileShare.Write lets the file open even while another handle
      // writes it, and any error counts as no match.
      try {
        if (!File.Exists(f)) return false;
        using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        using (BinaryReader r = new BinaryReader(fs, Encoding.UTF8)) {
          if (!ReadMagic(r, '1')) return false;
          if (r.ReadInt32() != 4) return false;
          return r.ReadInt64() == ticks && r.ReadInt64() == bytes;
        }
      } catch { return false; }
    }

    /// <summary>
    /// Returns null when the snapshot agrees with the raw shop bytes, or a short reason naming the
    /// first failing row, such as "span 3" or "fields 17". A null argument gives "none" and a size
    /// mismatch gives "length".
    /// </summary>
    private static string ProdFullCheckData(ProdFullSnap s, byte[] data) {
      if (s == null || data == null) return "none";
      if (s.Bytes != data.Length) return "length";
      int n = s.Starts.Length;
      // Full parsing is sampled: when n exceeds QxWaitFirstMs, only every (n / QxWaitFirstMs)-th
      // product row is reparsed, so n three times that constant gives step 3. Rows with no product
      // are always reparsed.
      int step = n > QxWaitFirstMs ? n / QxWaitFirstMs : 1;
      for (int i = 0; i < n; i++) {
        int a = s.Starts[i];
        int b = s.Ends[i];
        // Every span, sampled or not, must still start with '{' and end with '}' in the current
        // data.
        if (a < 0 || b >= data.Length || data[a] != (byte)'{' || data[b] != (byte)'}') return "span " + i;
        ProdLite snap = s.Prods[i];
        string id = QuickByteBare(data, a, b, "id");
        // Identity is checked on every row. Product-less rows must match their stored quick
        // strings. Product rows must match the stored id override, else the numeric Id, else the
        // barcode ignoring case.
        if (snap == null) {
          if (id != (s.QId[i] ?? "")) return "extra id " + i;
          if (QuickByteStr(data, a, b, "barcode") != (s.QBc[i] ?? "")) return "extra barcode " + i;
          if (QuickByteStr(data, a, b, "shortCode") != (s.QSc[i] ?? "")) return "extra shortCode " + i;
        } else if (s.QId[i] != null) {
          if (id != s.QId[i]) return "id " + i;
        } else if (snap.Id > 0) {
          if (id != snap.Id.ToString()) return "id " + i;
        } else {
          if (!string.Equals(QuickByteStr(data, a, b, "barcode"), snap.Barcode ?? "", StringComparison.OrdinalIgnoreCase)) return "barcode " + i;
        }
        if (i % step != 0 && snap != null) continue;
        ProdLite now = ParseProdSpan(data, a, b);
        // A span that now parses to a product where none was stored, or the reverse, counts as a
        // mismatch, as does any field difference.
        if ((now == null) != (s.Prods[i] == null)) return "kind " + i;
        if (now != null && !ProdLiteSameFields(now, s.Prods[i])) return "fields " + i;
      }
      return null;
    }

    /// <summary>
    /// True while any live product, stock or sale update is queued; SaveProdFullFromSpansLocked
    /// checks this twice and skips the save while it holds.
    /// </summary>
    private bool ProdFullLivePending() {
      lock (_liveLock)
        return _liveProducts.Count > 0 || _liveStocks.Count > 0 || _liveSales.Count > 0;
    }

    /// <summary>
    /// Logging failures are swallowed so recording a skip reason can never throw into the caller.
    /// </summary>
    private static void ProdFullSkip(string why) {
      try { BootLog.Mark("prod-full save skip " + why); } catch { }
    }

    // 스로틀로 미뤄진 스냅샷 저장을 기다렸다가 한 번 더 시도한다 (1초~2분 대기).
    // 이미 예약된 재시도가 있으면 새로 걸지 않는다.
    private void QueueProdFullRetry(long waitTicks) {
      // The flag is set atomically, so of several callers only the first schedules a wait. It is
      // cleared before the save runs, so that save can queue the next retry itself.
      if (Interlocked.Exchange(ref _prodFullRetryQueued, 1) == 1) return;
      // Ticks become milliseconds and are clamped. A remaining 10 minutes becomes 120000 ms, so
      // the retry runs after 2 minutes, meets the throttle again and requeues with what is left.
      int ms = (int)(waitTicks / TimeSpan.TicksPerMillisecond);
      if (ms < 1000) ms = 1000;
      if (ms > 120000) ms = 120000;
      ThreadPool.QueueUserWorkItem(delegate {
        try { Thread.Sleep(ms); } catch { }
        Interlocked.Exchange(ref _prodFullRetryQueued, 0);
        try { SaveProdFullFromSpans(); } catch { }
      });
    }

    // 현재 인덱스와 스냅샷을 복제해 바이트 원본(배열 참조)과 ProdLite 행 인덱스를 결속
    // 결속이 어긋나면 스냅샷을 저장하지 않는다(파일이 오염되면 다음 기동 프리로드가 데이터를 틀리게 만든다 — 속도보다 정확성).
    private void SaveProdFullFromSpans() {
      // Nothing is saved before the product index is built. TryEnter makes an overlapping call
      // return at once instead of waiting behind a running save.
      if (!_prodIdxReady) return;
      if (!Monitor.TryEnter(_prodFullSaveLock)) return;
      try { SaveProdFullFromSpansLocked(); } finally { Monitor.Exit(_prodFullSaveLock); }
    }

    /// <summary>
    /// The cheap checks come first: shop file exists, snapshot header stale, throttle, live queue.
    /// Then _shopWriteLock is held while file stats, span bookkeeping and span bytes are read
    /// together, and the snapshot is written only after that lock is released.
    /// </summary>
    private void SaveProdFullFromSpansLocked() {
      string f = ProdFullFile();
      string shopPath = ShopFile();
      FileInfo shopInfo;
      try { shopInfo = new FileInfo(shopPath); } catch { return; }
      if (!shopInfo.Exists) return;
      // If the snapshot already carries the shop file's current time and length, there is nothing
      // new to write.
      if (ProdFullFileMatches(f, shopInfo.LastWriteTimeUtc.Ticks, shopInfo.Length)) return;
      long now = DateTime.UtcNow.Ticks;
      long throttle = TimeSpan.TicksPerSecond * 600; // 스냅샷 디스크 쓰기 간 최소 간격(10분)
      // Inside the throttle window the save is deferred, not dropped: 4 minutes after the last
      // save, the retry is asked to wait the remaining 6, which QueueProdFullRetry clamps to 2.
      if (_prodFullLastSave != 0 && now - _prodFullLastSave < throttle) { QueueProdFullRetry(throttle - (now - _prodFullLastSave)); return; }
      if (ProdFullLivePending()) { ProdFullSkip("live"); return; }
      int t0 = Environment.TickCount;
      ProdFullSnap snap;
      bool locked = false;
      try {
        Monitor.Enter(_shopWriteLock, ref locked);
        FileInfo info;
        try { info = new FileInfo(shopPath); } catch { return; }
        if (!info.Exists) return;
        long ticks = info.LastWriteTimeUtc.Ticks;
        long bytes = info.Length;
        // Span offsets are stored as int, so a shop file over int.MaxValue bytes cannot be
        // represented.
        if (bytes > int.MaxValue) return;
        // The in-memory span offsets are only trusted for the file time and length held in
        // _spanTicks and _spanBytes.
        if (ticks != _spanTicks || bytes != _spanBytes) { ProdFullSkip("file"); return; }
        // Rechecked now that the stats are read under the lock.
        if (ProdFullFileMatches(f, ticks, bytes)) return;
        int gen = _spanOkGen;
        // _spanOkGen must be positive and equal to _spanGen; only rows tagged with that generation
        // are taken below.
        if (gen <= 0 || gen != _spanGen) { ProdFullSkip("span gen"); return; }
        List<ProdLite> livePass;
        List<KeyValuePair<string, long[]>> evs;
        int spanCount;
        lock (_prodIdxLock) {
          if (_prodList == null) return;
          livePass = new List<ProdLite>(_prodList.Count);
          for (int j = 0; j < _prodList.Count; j++) {
            ProdLite row = _prodList[j];
            // Skips null rows, removed rows (Gone, set by DropProdLiteObjLocked), rows from
            // another span generation, and spans too short to hold the braces.
            if (row == null || row.Gone || row.SpanGen != gen || row.FileOff < 0 || row.FileLen < 2) continue;
            // A single row reaching past the file's end aborts the whole save rather than being
            // dropped.
            if ((long)row.FileOff + row.FileLen > bytes) { ProdFullSkip("span end"); return; }
            livePass.Add(CloneProdLite(row));
          }
          evs = _spanExtras;
          spanCount = _spanFileCount;
        }
        // Setting the timestamp before the slow part means a skip below still holds off the next
        // attempt for the throttle period.
        _prodFullLastSave = DateTime.UtcNow.Ticks;
        QueueProdFullRetry(throttle); // 이번 저장과 무관한 변경이 디바운스에 걸려 버려지지 않도록 다음 저장 발판을 미리 건다
        // Live updates may have arrived while rows were cloned, so the queue is checked again.
        if (ProdFullLivePending()) { ProdFullSkip("live"); return; }
        List<long[]> extraPass = new List<long[]>();
        if (evs != null) {
          for (int i = 0; i < evs.Count; i++) {
            // Only extra spans with an empty key are included; each value holds an inclusive start
            // and end in the shop file.
            if (evs[i].Key.Length != 0) continue;
            long[] pos = evs[i].Value;
            if (pos == null || pos.Length < 2 || pos[1] < pos[0] || pos[1] >= bytes) { ProdFullSkip("extra pos"); return; }
            extraPass.Add(pos);
          }
        }
        int n = livePass.Count + extraPass.Count;
        // The snapshot must cover every span counted for the file. A mismatch such as 998 against
        // 1000 means rows were skipped above, and the save is abandoned.
        if (n != spanCount) { ProdFullSkip("count " + n + "/" + spanCount); return; }
        int[] ord = new int[n];
        long[] key = new long[n];
        for (int i = 0; i < n; i++) {
          ord[i] = i;
          key[i] = i < livePass.Count ? livePass[i].FileOff : extraPass[i - livePass.Count][0];
        }
        // Sorting the keys with ord as items yields row indexes in file order, which the reader
        // requires since it rejects spans that do not strictly ascend.
        Array.Sort(key, ord);
        snap = new ProdFullSnap();
        snap.Ticks = ticks; snap.Bytes = bytes;
        snap.SpanCount = spanCount;
        snap.SpanWhole = true;
        snap.Starts = new int[n]; snap.Ends = new int[n]; snap.Prods = new ProdLite[n];
        snap.QBc = new string[n]; snap.QSc = new string[n]; snap.QId = new string[n];
        // Only a sample of live rows is reread from disk: with more than 1000 rows, every (count /
        // 1000)-th in file order, so 5000 rows gives every fifth. Extra spans are always read.
        int enc = livePass.Count > 1000 ? livePass.Count / 1000 : 1;
        int encIdx = 0;
        try {
          using (FileStream fs = new FileStream(shopPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
            // The open handle must see the same length recorded under the lock, otherwise the
            // offsets are not used.
            if (fs.Length != bytes) { ProdFullSkip("file len"); return; }
            int prevEnd = -1;
            for (int k = 0; k < n; k++) {
              int o = ord[k];
              ProdLite lv = null;
              int spanA;
              int spanB;
              if (o < livePass.Count) {
                lv = livePass[o];
                spanA = lv.FileOff;
                spanB = lv.FileOff + lv.FileLen - 1;
              } else {
                long[] pos = extraPass[o - livePass.Count];
                spanA = (int)pos[0];
                spanB = (int)pos[1];
              }
              // Overlapping spans would make the reader reject the file, so the save stops here.
              if (spanA <= prevEnd) { ProdFullSkip("overlap"); return; }
              prevEnd = spanB;
              snap.Starts[k] = spanA;
              snap.Ends[k] = spanB;
              // encIdx advances only for live rows, so extra spans between them do not shift the
              // sampling.
              bool encOk = lv == null || (encIdx++) % enc == 0;
              // An unsampled live row is stored as taken from livePass, with SpanGen cleared,
              // without reading its bytes.
              if (!encOk) {
                lv.SpanGen = 0;
                snap.Prods[k] = lv;
                continue;
              }
              byte[] buf = new byte[spanB - spanA + 1];
              fs.Position = spanA;
              int got = 0;
              // Read may return fewer bytes than asked, so the loop runs until the span is full; a
              // zero read means the file ended early.
              while (got < buf.Length) {
                int rd = fs.Read(buf, got, buf.Length - got);
                if (rd <= 0) { ProdFullSkip("read"); return; }
                got += rd;
              }
              if (buf[0] != (byte)'{' || buf[buf.Length - 1] != (byte)'}') { ProdFullSkip("span bytes"); return; }
              ProdLite fresh = ParseProdSpan(buf, 0, buf.Length - 1);
              // The quick byte scans give what a plain lookup of barcode, shortCode and id sees in
              // the raw JSON. They are kept only where they differ from the parsed row, matching
              // the optional mask in WriteProdFullFile.
              string ab = QuickByteStr(buf, 0, buf.Length - 1, "barcode");
              string as2 = QuickByteStr(buf, 0, buf.Length - 1, "shortCode");
              string ai = QuickByteBare(buf, 0, buf.Length - 1, "id");
              // An extra span that does not parse as a product keeps only its three quick strings,
              // the flag-0 row form.
              if (lv == null) {
                // Setting FileOff and FileLen from the span lets the reader's offset check pass
                // for this row.
                if (fresh != null) { fresh.FileOff = spanA; fresh.FileLen = spanB - spanA + 1; }
                snap.Prods[k] = fresh;
                if (fresh == null) { snap.QBc[k] = ab; snap.QSc[k] = as2; snap.QId[k] = ai; }
                else {
                  if (ab != (fresh.Barcode ?? "")) snap.QBc[k] = ab;
                  if (as2 != (fresh.ShortCode ?? "")) snap.QSc[k] = as2;
                  if (ai != ProdLiteIdKey(fresh)) snap.QId[k] = ai;
                }
              } else {
                // For a sampled live row, the parsed file bytes must equal the in-memory row; any
                // difference aborts the save and logs the row's id and barcode.
                if (fresh == null || !ProdLiteSameFields(fresh, lv)) { ProdFullSkip("memory differs from file id=" + lv.Id + " barcode=" + lv.Barcode); return; }
                if (ab != (lv.Barcode ?? "")) snap.QBc[k] = ab;
                if (as2 != (lv.ShortCode ?? "")) snap.QSc[k] = as2;
                if (ai != ProdLiteIdKey(lv)) snap.QId[k] = ai;
                lv.SpanGen = 0;
                snap.Prods[k] = lv;
              }
            }
          }
        } catch { ProdFullSkip("read error"); return; }
      } finally { if (locked) Monitor.Exit(_shopWriteLock); }
      // buildMs marks the end of building, so the log separates build time from total time
      // including the write.
      int buildMs = Environment.TickCount;
      bool ok = WriteProdFullFile(f, snap);
      // The timestamp is refreshed after the write so the throttle counts from its end.
      _prodFullLastSave = DateTime.UtcNow.Ticks;
      try { BootLog.Mark("prod-full save " + (ok ? "ok" : "failed") + " ms=" + (Environment.TickCount - t0) + " build=" + (buildMs - t0) + " n=" + snap.Starts.Length); } catch { }
    }

    /// <summary>
    /// The deleted value is read first as a bare JSON value, then as a string, so both
    /// "deleted":true and "deleted":"1" count as deleted.
    /// </summary>
    private static bool ProdLiteIsDeleted(string obj) {
      if (string.IsNullOrEmpty(obj)) return false;
      string del = ShopTicketSync.JsonBare(obj, "deleted");
      if (del.Length == 0) del = PrinterBridge.JsonStr(obj, "deleted");
      return del == "true" || del == "1";
    }

    /// <summary>
    /// The id is tried bare first, so both 42 and "42" are found; removal then runs under
    /// _prodIdxLock.
    /// </summary>
    private void RemoveProdLiteFromObj(string obj) {
      if (string.IsNullOrEmpty(obj)) return;
      string barcode = PrinterBridge.JsonStr(obj, "barcode");
      string id = ShopTicketSync.JsonBare(obj, "id");
      if (id.Length == 0) id = PrinterBridge.JsonStr(obj, "id");
      string shortCode = PrinterBridge.JsonStr(obj, "shortCode");
      string uid = PrinterBridge.JsonStr(obj, "uid");
      lock (_prodIdxLock) RemoveProdLiteLocked(barcode, id, shortCode, uid);
    }

    private void RemoveProdLiteLocked(string barcode, string id, string shortCode) {
      RemoveProdLiteLocked(barcode, id, shortCode, "");
    }

    /// <summary>
    /// Lookup order: the id (only if its row's barcode agrees with any given barcode), then the
    /// barcode, then the id again (now also accepting "0", still refused on a barcode clash). Last
    /// comes the short code, only when no barcode and no nonzero id were given.
    /// </summary>
    private void RemoveProdLiteLocked(string barcode, string id, string shortCode, string uid) {
      if (_prodByBc == null && _prodById == null) return;
      ProdLite cur = null;
      if (!string.IsNullOrEmpty(id) && id.Trim() != "0" && _prodById != null
          && _prodById.TryGetValue(id.Trim(), out cur) && cur != null
          && (string.IsNullOrEmpty(barcode) || SameCode(cur.Barcode, barcode))) {
        // 같은 번호가 바코드가 다른 옛 행과 겹칠 때 옛 행을 선택하는 것을 막는다
      } else cur = null;
      if (cur == null && !string.IsNullOrEmpty(barcode) && _prodByBc != null) _prodByBc.TryGetValue(barcode.Trim(), out cur);
      if (cur == null && !string.IsNullOrEmpty(id) && _prodById != null && _prodById.TryGetValue(id.Trim(), out cur)
          && cur != null && !string.IsNullOrEmpty(barcode) && !SameCode(cur.Barcode, barcode)) cur = null;
      if (cur == null && !string.IsNullOrEmpty(shortCode) && _prodByBc != null && string.IsNullOrEmpty(barcode))
        if (string.IsNullOrEmpty(id) || id.Trim() == "0") _prodByBc.TryGetValue(shortCode.Trim(), out cur);
      if (cur != null) {
        DropProdLiteObjLocked(cur, barcode, shortCode, id);
        // Without a uid in the JSON, the found row's uid is used so copies sharing it can be
        // purged.
        if (string.IsNullOrEmpty(uid)) uid = cur.Uid;
      }
      int pid = 0;
      if (cur != null && cur.Id > 0) pid = cur.Id;
      else if (!string.IsNullOrEmpty(id)) int.TryParse(id.Trim(), out pid);
      string bc = cur == null ? (barcode ?? "") : (cur.Barcode ?? "");
      bool purged = PurgeProdLiteCopiesLocked(cur, pid, bc, (uid ?? "").Trim(), barcode, shortCode, id);
      // The product count and index revision change only when something was removed.
      if (cur != null || purged) {
        if (_prodList != null) _shopProdCount = _prodList.Count;
        TouchProdIdxRevLocked();
      }
    }

    /// <summary>
    /// Marks the row Gone, which also keeps SaveProdFullFromSpansLocked from taking it. It then
    /// removes the row from the list, discount list, barcode group, and every key map under both
    /// its own keys and the caller's keys.
    /// </summary>
    private void DropProdLiteObjLocked(ProdLite cur, string barcode, string shortCode, string id) {
      if (cur == null) return;
      cur.Gone = true;
      if (_prodList != null) { int i = _prodList.IndexOf(cur); if (i >= 0) _prodList.RemoveAt(i); }
      if (_prodDiscount != null) { int di = _prodDiscount.IndexOf(cur); if (di >= 0) _prodDiscount.RemoveAt(di); }
      DropFromBcGroupLocked(cur.Barcode, cur);
      UnmapProdLite(_prodByBc, cur.Barcode, cur);
      UnmapShortKeyLocked(cur.ShortCode, cur);
      UnmapProdLite(_prodByBc, barcode, cur);
      UnmapShortKeyLocked(shortCode, cur);
      UnmapCodesLocked(cur, cur.Codes);
      if (_prodById != null) {
        if (cur.Id > 0) UnmapProdLite(_prodById, cur.Id.ToString(), cur);
        if (!string.IsNullOrEmpty(id)) UnmapProdLite(_prodById, id, cur);
      }
      if (_prodByName != null) {
        // Name keys are trimmed and lowercased before the lookup.
        string nk = (cur.Name ?? "").Trim().ToLowerInvariant();
        if (nk.Length > 0) UnmapProdLite(_prodByName, nk, cur);
      }
      UnindexProdLiteSearchLocked(cur);
    }

    /// <summary>
    /// Rows are copies when both have a uid and the uids are equal, regardless of id or barcode.
    /// Otherwise they need the same positive id and barcodes that match under SameCode or are empty
    /// on either side: id 42 with barcodes "A" and "" is a copy.
    /// </summary>
    private static bool IsProdLiteCopy(ProdLite p, int id, string barcode, string uid) {
      if (p == null) return false;
      string pu = (p.Uid ?? "").Trim();
      if (uid.Length > 0 && pu.Length > 0) return string.Equals(pu, uid, StringComparison.Ordinal);
      if (id <= 0 || p.Id != id) return false;
      string pb = (p.Barcode ?? "").Trim();
      string b = (barcode ?? "").Trim();
      return pb.Length == 0 || b.Length == 0 || SameCode(pb, b);
    }

    /// <summary>
    /// With no positive id and no uid nothing can be matched, so it returns false without scanning.
    /// </summary>
    private bool PurgeProdLiteCopiesLocked(ProdLite cur, int id, string barcode, string uid, string rowBarcode, string rowShortCode, string rowId) {
      List<ProdLite> all = _prodList;
      if (all == null || (id <= 0 && uid.Length == 0)) return false;
      // Matches are collected first because DropProdLiteObjLocked removes from _prodList, the same
      // list being scanned.
      List<ProdLite> drop = null;
      for (int i = all.Count - 1; i >= 0; i--) {
        ProdLite p = all[i];
        if (p == null || ReferenceEquals(p, cur)) continue;
        if (!IsProdLiteCopy(p, id, barcode, uid)) continue;
        // With a positive id, a uid match must also share that id, so a row with the same uid but
        // another id survives.
        if (p.Id != id && id > 0) continue;
        if (drop == null) drop = new List<ProdLite>();
        drop.Add(p);
      }
      if (drop == null) return false;
      for (int i = 0; i < drop.Count; i++) DropProdLiteObjLocked(drop[i], rowBarcode, rowShortCode, rowId);
      try { BootLog.Mark("prod-lite purge copies id=" + id + " n=" + drop.Count); } catch { }
      return true;
    }

    /// <summary>
    /// Removes the trimmed key only when it maps to this exact object, so another row sharing the
    /// key keeps its entry.
    /// </summary>
    private static void UnmapProdLite(Dictionary<string, ProdLite> map, string key, ProdLite cur) {
      if (map == null || string.IsNullOrEmpty(key) || cur == null) return;
      ProdLite x;
      if (map.TryGetValue(key.Trim(), out x) && ReferenceEquals(x, cur)) map.Remove(key.Trim());
    }

    /// <summary>
    /// Returns the index of the '[' opening the value of a "codes" key, or -1. An occurrence
    /// without a following colon, as in "tag":"codes", is skipped and the search resumes after it.
    /// A key whose value is not an array, such as "codes":null, returns -1 at once.
    /// </summary>
    private static int FindCodesArrayOpen(string obj) {
      if (string.IsNullOrEmpty(obj)) return -1;
      int from = 0;
      while (from < obj.Length) {
        int key = obj.IndexOf("\"codes\"", from, StringComparison.Ordinal);
        if (key < 0) break;
        // 7 is the length of the quoted "codes" token, so i starts just past its closing quote.
        int i = key + 7;
        while (i < obj.Length && (obj[i] == ' ' || obj[i] == '\t' || obj[i] == '\r' || obj[i] == '\n')) i++;
        if (i < obj.Length && obj[i] == ':') {
          i++;
          while (i < obj.Length && (obj[i] == ' ' || obj[i] == '\t' || obj[i] == '\r' || obj[i] == '\n')) i++;
          if (i < obj.Length && obj[i] == '[') return i;
          return -1;
        }
        from = key + 7;
      }
      return -1;
    }

    /// <summary>
    /// False both when the key is absent and when its value is not an array.
    /// </summary>
    internal static bool HasCodesField(string obj) { return FindCodesArrayOpen(obj) >= 0; }
  }
}
