/*
 * Keeps an in-memory snapshot of sales, vouchers, products, catalog entries, suppliers, stock rows
 * and vendor-return documents, each stored as a raw JSON object string, and saves it to
 * live-tickets.json in the data directory. Incoming batches go through the Adopt...Locked methods,
 * which match rows by uid, code, key, name, id or barcode. They replace or insert rows and mirror
 * them into capped recent lists. Product, catalog, supplier and stock changes are also recorded as
 * sequenced notes, which CopyLiveNotesLocked hands out by sequence number. Methods ending in
 * Locked run with _liveLock held by their caller. A recent-sales cache is warmed from the sales
 * file or from the tail of the shop file, and _recentSalesWarmGate lets only one thread do that
 * disk scan at a time.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO.Compression;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace SyraLor {
  public sealed partial class HttpHost {

    /// <summary>
    /// Marks the recent-sales cache ready without touching disk. If no cache bytes exist yet, they
    /// are first built from whatever is already in _recentSalesList, so EnsureRecentSalesCache
    /// stops trying to load.
    /// </summary>
    void MarkRecentSalesReady() {
      lock (_liveLock) {
        if (_recentSalesCache==null) RebuildRecentSalesCacheLocked();
        _recentSalesFromDisk=true;
      }
    }

    /// <summary>一次只允許一個 warm 做磁碟掃描；已從磁碟載入且快取在就直接回。</summary>
    void EnsureRecentSalesCache() {
      // Fast path before taking the gate. It is checked again inside the gate because another
      // thread may have finished the load while this one waited.
      lock (_liveLock) { if (_recentSalesFromDisk && _recentSalesCache!=null) return; }
      lock (_recentSalesWarmGate) {
        lock (_liveLock) { if (_recentSalesFromDisk && _recentSalesCache!=null) return; }
        // Only the gate is held during the disk read, not _liveLock, so live operations are not
        // blocked by the scan.
        LoadRecentSalesFromDisk();
      }
    }

    // 先讀 sales 檔；沒有就從 shop 檔尾端找 sales 陣列（8MB → 24MB → 整檔）。
    void LoadRecentSalesFromDisk() {
      string salesFile=SalesFile();
      // The sales file is accepted only when FindSalesArrayOpen locates a sales array in it. A
      // read error or a missing array falls through to the shop file.
      if (File.Exists(salesFile)) {
        try {
          var sfi=new FileInfo(salesFile);
          byte[] sb=File.ReadAllBytes(salesFile);
          if (sb!=null && ShopTicketSync.FindSalesArrayOpen(sb)>=0) {
            RememberRecentSales(sb, sfi.LastWriteTimeUtc.Ticks, sfi.Length);
            _recentSalesFromDisk=true;
            return;
          }
        } catch {}
      }
      string shop=ShopFile();
      // With no shop file there is nothing to scan, so the cache is marked ready from memory.
      if (!File.Exists(shop)) { MarkRecentSalesReady(); return; }
      try {
        var big=new FileInfo(shop);
        // Once the shop is split its sales live in the sales file, so a split shop file over
        // 2,000,000 bytes is not scanned. The cache is marked ready using only what is in memory.
        if (big.Length>2000000L && ShopSplitMarked() && !ShopStillBundledPeek()) { MarkRecentSalesReady(); return; }
      } catch { return; }
      FileInfo info;
      try { info=new FileInfo(shop); } catch { return; }
      byte[] buf=null;
      // Tail reads grow from 8388608 to 25165824 bytes and stop at the first buffer in which a
      // sales array opening is found. An exception leaves buf null, so the next size is tried.
      try { buf=ReadFileTail(shop,8388608); } catch { buf=null; }
      if (buf==null || ShopTicketSync.FindSalesArrayOpen(buf)<0) {
        try { buf=ReadFileTail(shop,25165824); } catch { buf=null; }
      }
      if (buf==null || ShopTicketSync.FindSalesArrayOpen(buf)<0) {
        try {
          // Last resort reads the whole file, opened with ReadWrite and Delete sharing so a
          // concurrent writer is not blocked. The length is clamped to int.MaxValue because array
          // sizes are int. If the file shrinks during the read, buf is trimmed to the bytes
          // actually received.
          using (var fs=new FileStream(shop,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
            long len=fs.Length; if (len>int.MaxValue) len=int.MaxValue;
            buf=new byte[(int)len];
            int got=0;
            while (got<buf.Length) { int n=fs.Read(buf,got,buf.Length-got); if (n<=0) break; got+=n; }
            if (got<buf.Length) { var t=new byte[got]; Buffer.BlockCopy(buf,0,t,0,got); buf=t; }
          }
        } catch { return; }
      }
      if (buf==null) return;
      // The buffer is remembered even when no sales array was found. The from-disk flag is set
      // only when one was, so a later EnsureRecentSalesCache scans again.
      RememberRecentSales(buf, info.LastWriteTimeUtc.Ticks, info.Length);
      if (ShopTicketSync.FindSalesArrayOpen(buf)>=0) _recentSalesFromDisk=true;
    }

    /// <summary>
    /// Returns the last min(length, maxBytes) bytes. Example: a 10,000,000-byte file with maxBytes
    /// 8388608 seeks to 1,611,392 and reads 8,388,608 bytes, while a 3,000-byte file is returned
    /// whole. An empty path, maxBytes below 1 or an empty file gives a zero-length array, and a
    /// short read returns only what arrived.
    /// </summary>
    static byte[] ReadFileTail(string file, int maxBytes) {
      if (string.IsNullOrEmpty(file) || maxBytes<1) return new byte[0];
      using (var fs=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
        long len=fs.Length;
        if (len<=0) return new byte[0];
        int want=(int)Math.Min(len,(long)maxBytes);
        fs.Seek(len-want,SeekOrigin.Begin);
        byte[] buf=new byte[want];
        int got=0;
        while (got<want) { int n=fs.Read(buf,got,want-got); if (n<=0) break; got+=n; }
        if (got==want) return buf;
        if (got<=0) return new byte[0];
        var t=new byte[got]; Buffer.BlockCopy(buf,0,t,0,got);
        return t;
      }
    }

    /// <summary>
    /// Appends rows from src to the end of _recentSalesList in order, stopping once the list
    /// reaches cap. Empty rows, rows without a uid and uids already in have are skipped. Uniqueness
    /// is judged only by have, which the method also updates, so the caller must seed it with the
    /// uids already in the list.
    /// </summary>
    void AppendUniqueSalesLocked(List<string> src, Dictionary<string,bool> have, int cap) {
      if (src==null) return;
      for (int i=0;i<src.Count;i++) {
        if (_recentSalesList.Count>=cap) return;
        string s=src[i]; if (string.IsNullOrEmpty(s)) continue;
        string uid=ShopTicketSync.JsonStr(s,"uid");
        if (uid.Length==0 || have.ContainsKey(uid)) continue;
        have[uid]=true; _recentSalesList.Add(s);
      }
    }

    void RebuildRecentSalesCacheLocked() {
      // Re-serialises the whole _recentSalesList into UTF-8 bytes. The cache is a separate copy,
      // so it does not reflect list changes until this runs again.
      _recentSalesCache=Encoding.UTF8.GetBytes(ShopTicketSync.RecentSalesJsonFromList(_recentSalesList,ProdCodeMaxLen,0L));
    }

    string LiveTicketsFile() { return Path.Combine(_dataDir,"live-tickets.json"); }
    /// <summary>
    /// Double-checked once-only load. The ready flag is set even when LoadLiveTickets throws, so a
    /// broken file is not retried. Only the thread that did the load then checks, under _liveLock,
    /// whether any stock rows exist and schedules a merge. Exceptions from scheduling are
    /// swallowed.
    /// </summary>
    void EnsureLiveTicketsLoaded() { if (_liveTicketsReady) return; bool donez=false; lock (_liveTicketsLoadLock) { if (_liveTicketsReady) return; try { LoadLiveTickets(); } catch {} _liveTicketsReady=true; donez=true; } if (!donez) return; bool w; lock (_liveLock) w = _liveStocks.Count>0; if (w) try { ScheduleLiveMerge(); } catch {} }
    void LoadLiveTickets() {
      try {
        string f = LiveTicketsFile(); if (!File.Exists(f)) return;
        byte[] b = File.ReadAllBytes(f);
        // Each array is pulled from the raw bytes independently. When "vendorReturns" yields
        // nothing, "supplierReturns" is read instead.
        var sales = ShopTicketSync.ObjectsInArray(b,"sales");
        var vouchers = ShopTicketSync.ObjectsInArray(b,"vouchers");
        var products = ShopTicketSync.ObjectsInArray(b,"products");
        var catalog = ShopTicketSync.ObjectsInArray(b,"catalog");
        var suppliers = ShopTicketSync.ObjectsInArray(b,"suppliers");
        var stocks = ShopTicketSync.ObjectsInArray(b,"stocks");
        var vendorReturns = ShopTicketSync.ObjectsInArray(b,"vendorReturns");
        if (vendorReturns.Count==0) vendorReturns = ShopTicketSync.ObjectsInArray(b,"supplierReturns");
        lock (_liveLock) {
          // Muting stops rows restored from the file from being handed to clients as new notes.
          // The finally clears the mute even when an adopt throws.
          _liveNoteMute = true;
          try {
            AdoptLiveSalesLocked(sales, vouchers);
            AdoptLiveProductsLocked(products);
            AdoptLiveCatalogLocked(catalog);
            AdoptLiveSuppliersLocked(suppliers);
            AdoptLiveStocksLocked(stocks);
            AdoptLiveVendorReturnsLocked(vendorReturns);
            RebuildRecentSalesCacheLocked();
          } finally { _liveNoteMute=false; }
        }
      } catch {}
    }

    /// <summary>
    /// Returns, in input order, the rows whose uid is neither in the live sales nor in
    /// _recentSalesList. Empty and uid-less rows are dropped, and no state is changed.
    /// </summary>
    List<string> UnknownLiveSalesLocked(List<string> sales) {
      var outp = new List<string>();
      if (sales==null) return outp;
      for (int i=0;i<sales.Count;i++){string s=sales[i]; if(string.IsNullOrEmpty(s))continue; string uid=ShopTicketSync.JsonStr(s,"uid"); if(uid.Length==0)continue; if(!LiveSaleHasUidLocked(uid) && !ListHasUid(_recentSalesList,uid))outp.Add(s);}
      return outp;
    }

    // 把一批 sales/vouchers 並入記憶體快照，uid/code 去重；回 true = 有新增需落盤。
    bool AdoptLiveSalesLocked(List<string> sales, List<string> vouchers) {
      bool added=false;
      if (sales!=null) {
        // Walking backward while inserting at index 0 puts the batch at the front in its original
        // order: [A,B] becomes [A,B,old...]. Within one batch the later copy of a uid is adopted
        // and the earlier one then fails the recent-list check. Afterwards only _recentSalesList
        // is trimmed to ProdCodeMaxLen, from the oldest end.
        for (int i=sales.Count-1;i>=0;i--) {
          string s=sales[i]; if(string.IsNullOrEmpty(s))continue;
          string uid=ShopTicketSync.JsonStr(s,"uid"); if(uid.Length==0)continue;
          if(!LiveSaleHasUidLocked(uid) && !ListHasUid(_recentSalesList,uid)){ _liveSales.Insert(0,s); _liveSaleUids.Add(uid); _recentSalesList.Insert(0,s); PlNoteSale(s); added=true; }
        }
        while(_recentSalesList.Count>ProdCodeMaxLen) _recentSalesList.RemoveAt(_recentSalesList.Count-1);
      }
      if (vouchers!=null) {
        for (int i=0;i<vouchers.Count;i++) {
          string v=vouchers[i]; if(string.IsNullOrEmpty(v))continue;
          string code=ShopTicketSync.JsonStr(v,"code"); if(code.Length==0)continue;
          int at=-1;
          // Existing vouchers are matched by code, ignoring case, with a linear search.
          for(int j=0;j<_liveVouchers.Count;j++) if(string.Equals(ShopTicketSync.JsonStr(_liveVouchers[j],"code"),code,StringComparison.OrdinalIgnoreCase)){at=j;break;}
          // An active incoming voucher never reopens one that is closed in memory. An unseen
          // active voucher is dropped if the store file or the recent list shows it closed. A
          // closed incoming voucher is ignored when VdIsSecondUse holds for the existing row.
          // Every voucher that passes these checks is moved to the front of _recentVouchers, even
          // when nothing changed.
          bool active=!ShopTicketSync.VoucherClosed(v);
          if(active&&at>=0&&ShopTicketSync.VoucherClosed(_liveVouchers[at]))continue;
          if(active&&at<0&&(VoucherClosedOnDisk(code)||RecentVoucherClosedLocked(code)))continue;
          if(!active&&at>=0&&VdIsSecondUse(v,_liveVouchers[at]))continue;
          if(at>=0){ if(_liveVouchers[at]!=v){ _liveVouchers[at]=v; added=true; } }
          else { _liveVouchers.Insert(0,v); added=true; if(v.IndexOf("\"in_app\"",StringComparison.Ordinal)>=0)LoyWebSchedule(3000); }
          RememberRecentList(_recentVouchers,v,ProdCodeMaxLen);
        }
      }
      return added;
    }

    /// <summary>磁碟上已有這張券結案記錄 → 活票檔陳舊副本不可再開它。
    /// 以 mtime/len 快取，只在檔變時重抄。</summary>
    bool VoucherClosedOnDisk(string code) {
      if (string.IsNullOrEmpty(code)) return false;
      try {
        string f = VouchersStoreFile();
        var fi=new FileInfo(f);
        if(!fi.Exists)return ClosedVoucherCachedHas(code);
        long ticks=fi.LastWriteTimeUtc.Ticks;
        if(_closedVoucherCodes==null||fi.Length!=_closedVoucherLen||ticks!=_closedVoucherTicks){
          byte[] b=ReadBytesOrNull(f); if(b==null)return ClosedVoucherCachedHas(code);
          var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          var vs=ShopTicketSync.ObjectsInArray(b,"vouchers");
          for(int i=0;i<vs.Count;i++) if(ShopTicketSync.VoucherClosed(vs[i])){ string c=ShopTicketSync.JsonStr(vs[i],"code"); if(c.Length>0)set.Add(c); }
          _closedVoucherCodes=set; _closedVoucherLen=fi.Length; _closedVoucherTicks=ticks;
        }
        return _closedVoucherCodes.Contains(code);
      } catch { return ClosedVoucherCachedHas(code); }
    }
    /// <summary>
    /// The field is copied to a local so the null check and Contains use the same set.
    /// </summary>
    bool ClosedVoucherCachedHas(string code){ var c=_closedVoucherCodes; return c!=null && c.Contains(code); }

    /// <summary>記憶體 recent 內已結案的券 — 也擋陳舊快照。</summary>
    bool RecentVoucherClosedLocked(string code){
      for(int i=0;i<_recentVouchers.Count;i++){
        string v=_recentVouchers[i];
        if(string.Equals(ShopTicketSync.JsonStr(v,"code"),code,StringComparison.OrdinalIgnoreCase)&&ShopTicketSync.VoucherClosed(v))return true;
      }
      return false;
    }

    /// <summary>
    /// A uid on both rows decides alone. Otherwise a matching id other than "0" means same, taking
    /// the bare value first and the quoted string second. Otherwise equal barcodes, ignoring case,
    /// mean same, except when both rows have different non-"0" ids and IsDupBarcode holds for the
    /// first barcode. Example: {"id":5,"barcode":"X"} and {"id":7,"barcode":"x"} match only if
    /// IsDupBarcode("X") is false.
    /// </summary>
    static bool SameLiveProduct(string a, string b) {
      if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
      string ua = ShopTicketSync.JsonStr(a,"uid"), ub = ShopTicketSync.JsonStr(b,"uid");
      if (ua.Length>0 && ub.Length>0) return ua==ub;
      string ia = ShopTicketSync.JsonBare(a,"id"), ib = ShopTicketSync.JsonBare(b,"id");
      if (ia.Length==0) ia = ShopTicketSync.JsonStr(a,"id");
      if (ib.Length==0) ib = ShopTicketSync.JsonStr(b,"id");
      if (ia.Length>0 && ia!="0" && ia==ib) return true;
      string ba = ShopTicketSync.JsonStr(a,"barcode"), bb = ShopTicketSync.JsonStr(b,"barcode");
      if (ia.Length>0 && ib.Length>0 && ia!="0" && ib!="0" && ia!=ib && IsDupBarcode(ba)) return false;
      return ba.Length>0 && string.Equals(ba,bb,StringComparison.OrdinalIgnoreCase);
    }

    bool AdoptLiveProductsLocked(List<string> products) { return AdoptLiveProductsLocked(products,false); }
    /// <summary>
    /// A matched row is merged with MergeLivePatchRow, or replaced outright when that returns null.
    /// Its old key is removed before the new one is added so _liveProdKeys stays in step. Batches
    /// over 16 rows update _recentProducts once through RememberRecentBatch instead of row by row.
    /// Each row is noted even when unchanged.
    /// </summary>
    bool AdoptLiveProductsLocked(List<string> products, bool keepAll) {
      if (products==null || products.Count==0) return false;
      bool added=false;
      bool big=products.Count>16;
      for (int i=0;i<products.Count;i++) {
        string row=products[i]; if(string.IsNullOrEmpty(row))continue;
        int at=LiveKeyFind(_liveProdKeys,_liveProducts,row);
        if(at>=0){ string prev=_liveProducts[at]; string merged=MergeLivePatchRow(prev, row) ?? row; if(prev!=merged){ LiveKeyRemove(_liveProdKeys,prev); _liveProducts[at]=merged; LiveKeyAdd(_liveProdKeys,merged); added=true; } }
        else { _liveProducts.Insert(0,row); LiveKeyAdd(_liveProdKeys,row); added=true; }
        if(!big) RememberRecentList(_recentProducts,row,ProdCodeMaxLen);
        NoteLiveLocked("product",row);
        // A product that ProdLiteIsDeleted reports as deleted also takes its matching stock rows
        // with it.
        if(ProdLiteIsDeleted(row) && DropLiveStockRowsLocked(row))added=true;
      }
      if(big)RememberRecentBatch(_recentProducts,products,ProdCodeMaxLen);
      return added;
    }

    bool DropLiveStockRowsLocked(string p) {
      if(string.IsNullOrEmpty(p))return false; bool added=false;
      // Removes at most 8 matching live stock rows, one LiveKeyFind per pass, keeping the key
      // index in step. It then removes every SameLiveProduct match from _recentStocks.
      for (int g=0;g<8;g++) {
        int f=LiveKeyFind(_liveStockKeys,_liveStocks,p); if(f<0)break;
        LiveKeyRemove(_liveStockKeys,_liveStocks[f]);_liveStocks.RemoveAt(f);added=true;
      }
      for(int i=_recentStocks.Count-1;i>=0;i--)if(SameLiveProduct(_recentStocks[i],p)){_recentStocks.RemoveAt(i);added=true;}
      return added;
    }

    /// <summary>
    /// Same when the non-empty keys are equal, or when one row's oldKey equals the other's key,
    /// which follows a rename. Example: {"key":"B","oldKey":"A"} matches {"key":"A"}. Comparison is
    /// case-sensitive.
    /// </summary>
    static bool SameLiveCatalog(string a, string b) {
      if (string.IsNullOrEmpty(a)||string.IsNullOrEmpty(b)) return false;
      string ka = ShopTicketSync.JsonStr(a,"key"), kb = ShopTicketSync.JsonStr(b,"key");
      if (ka.Length>0 && ka==kb) return true;
      string oa = ShopTicketSync.JsonStr(a,"oldKey"), ob = ShopTicketSync.JsonStr(b,"oldKey");
      return (oa.Length>0 && oa==kb) || (ob.Length>0 && ob==ka);
    }

    /// <summary>把一行推到最前段（先刪重複），截到 cap 筆</summary>
    void RememberRecentList(List<string> list, string row, int cap) {
      if (list==null||string.IsNullOrEmpty(row))return;
      // A row is treated as a duplicate if its text is identical or if any of the catalog, product
      // or supplier comparers match, whatever kind the list holds. Every duplicate is removed
      // before the row goes to the front.
      for (int i=list.Count-1;i>=0;i--) if(list[i]==row||SameLiveCatalog(list[i],row)||SameLiveProduct(list[i],row)||SameLiveSupplier(list[i],row))list.RemoveAt(i);
      list.Insert(0,row);
      while(list.Count>cap)list.RemoveAt(list.Count-1);
    }

    void NoteLiveLocked(string kind, string json) {
      // Sequence numbers only grow. Trimming drops the oldest notes from the front, so Seq stays
      // ascending along the list.
      if (_liveNoteMute) return;
      if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(json)) return;
      _liveNoteSeq++;
      var n=new LiveNote(); n.Seq=_liveNoteSeq; n.Kind=kind; n.Json=json; _liveNotes.Add(n);
      if (_liveNotes.Count>LiveNoteCap) _liveNotes.RemoveRange(0,_liveNotes.Count-LiveNoteCap);
    }

    long CopyLiveNotesLocked(long since, string epochQuery, List<string> products, List<string> catalog, List<string> suppliers, List<string> customers) { return CopyLiveNotesLocked(since,epochQuery,products,catalog,suppliers,customers,null); }
    /// <summary>
    /// Copies notes with Seq above since into the list for their kind; a null list skips that kind.
    /// It returns _liveNoteSeq for the client's next call. Example: since 40 with notes 38 to 45
    /// copies 41 to 45 and returns 45. A client judged behind gets since reset to 0, and only the
    /// last LiveNoteResyncTail notes are scanned.
    /// </summary>
    long CopyLiveNotesLocked(long since, string epochQuery, List<string> products, List<string> catalog, List<string> suppliers, List<string> customers, List<string> stocks) {
      int start=0;
      if(LiveClientBehindLocked(epochQuery,since)){since=0;start=_liveNotes.Count-LiveNoteResyncTail;if(start<0)start=0;}
      for (int i=start;i<_liveNotes.Count;i++) { var n=_liveNotes[i]; if(n==null||n.Seq<=since||string.IsNullOrEmpty(n.Json))continue;
        if(n.Kind=="product"){if(products!=null)products.Add(n.Json);}
        else if(n.Kind=="catalog"){if(catalog!=null)catalog.Add(n.Json);}
        else if(n.Kind=="supplier"){if(suppliers!=null)suppliers.Add(n.Json);}
        else if(n.Kind=="customer"){if(customers!=null)customers.Add(n.Json);}
        else if(n.Kind=="stock"&&stocks!=null)stocks.Add(n.Json);
      }
      return _liveNoteSeq;
    }

    static bool CatalogRowDeleted(string s) {
      if(string.IsNullOrEmpty(s))return false;
      // The bare "deleted" value counts as deleted only when it is true or 1.
      string d=ShopTicketSync.JsonBare(s,"deleted");
      return d=="true"||d=="1";
    }

    void DropLiveCatalogLocked(string s) {
      if(string.IsNullOrEmpty(s))return;
      for (int i=_liveCatalog.Count-1;i>=0;i--) if(SameLiveCatalog(_liveCatalog[i],s))_liveCatalog.RemoveAt(i);
      for (int i=_recentCatalog.Count-1;i>=0;i--) if(SameLiveCatalog(_recentCatalog[i],s))_recentCatalog.RemoveAt(i);
    }

    bool AdoptLiveCatalogLocked(List<string> catalog) {
      if (catalog==null||catalog.Count==0) return false;
      bool added=false;
      for (int i=0;i<catalog.Count;i++) { string s=catalog[i]; if(string.IsNullOrEmpty(s))continue;
        // For a deleted row, matches are removed from the live and recent lists. The tombstone
        // itself is then put in the recent list and noted, so clients learn of the deletion. It
        // always counts as a change.
        if(CatalogRowDeleted(s)) { DropLiveCatalogLocked(s); RememberRecentList(_recentCatalog,s,ProdCodeMaxLen); NoteLiveLocked("catalog",s); added=true; continue; }
        // Otherwise the row replaces its match or goes to the front. After the batch the live
        // catalog is cut to 200 from the end.
        int at=-1; for(int j=0;j<_liveCatalog.Count;j++)if(SameLiveCatalog(_liveCatalog[j],s)){at=j;break;}
        if(at>=0){ if(_liveCatalog[at]!=s){ _liveCatalog[at]=s;added=true; } }
        else { _liveCatalog.Insert(0,s);added=true; }
        RememberRecentList(_recentCatalog,s,ProdCodeMaxLen); NoteLiveLocked("catalog",s);
      }
      while(_liveCatalog.Count>200)_liveCatalog.RemoveAt(_liveCatalog.Count-1);
      return added;
    }

    /// <summary>
    /// Codes on both rows are compared with SupplierCodesEqual. Failing that, the name and oldName
    /// of one row are compared with the name and oldName of the other in all four pairings,
    /// ignoring case, so a rename on either side still matches.
    /// </summary>
    static bool SameLiveSupplier(string a, string b) {
      if (string.IsNullOrEmpty(a)||string.IsNullOrEmpty(b)) return false;
      string ca=ShopTicketSync.JsonStr(a,"code"), cb=ShopTicketSync.JsonStr(b,"code");
      if(ca.Length>0&&cb.Length>0&&ShopTicketSync.SupplierCodesEqual(ca,cb))return true;
      string na=ShopTicketSync.JsonStr(a,"name"), nb=ShopTicketSync.JsonStr(b,"name");
      string oa=ShopTicketSync.JsonStr(a,"oldName"), ob=ShopTicketSync.JsonStr(b,"oldName");
      if(na.Length>0 && (string.Equals(na,nb,StringComparison.OrdinalIgnoreCase)||string.Equals(na,ob,StringComparison.OrdinalIgnoreCase)))return true;
      if(oa.Length>0 && (string.Equals(oa,nb,StringComparison.OrdinalIgnoreCase)||string.Equals(oa,ob,StringComparison.OrdinalIgnoreCase)))return true;
      return false;
    }

    static bool SupplierRowDeleted(string s) {
      if(string.IsNullOrEmpty(s))return false;
      string d=ShopTicketSync.JsonBare(s,"deleted");
      return d=="true"||d=="1";
    }

    void DropLiveSupplierLocked(string s) {
      if(string.IsNullOrEmpty(s))return;
      for (int i=_liveSuppliers.Count-1;i>=0;i--) if(SameLiveSupplier(_liveSuppliers[i],s))_liveSuppliers.RemoveAt(i);
      for (int i=_recentSuppliers.Count-1;i>=0;i--) if(SameLiveSupplier(_recentSuppliers[i],s))_recentSuppliers.RemoveAt(i);
    }

    bool AdoptLiveSuppliersLocked(List<string> suppliers) {
      if (suppliers==null||suppliers.Count==0) return false;
      bool added=false;
      for (int i=0;i<suppliers.Count;i++) {
        string s=suppliers[i]; if(string.IsNullOrEmpty(s))continue;
        // A deleted supplier is dropped and noted unless IsUnassignedSupplierCode holds for its
        // code. Either way the tombstone is neither stored nor remembered.
        if(SupplierRowDeleted(s)) {
          string sc=ShopTicketSync.JsonStr(s,"code");
          if(!ShopTicketSync.IsUnassignedSupplierCode(sc)){ DropLiveSupplierLocked(s); NoteLiveLocked("supplier",s); added=true; }
          continue;
        }
        int at=-1;
        for(int j=0;j<_liveSuppliers.Count;j++)if(SameLiveSupplier(_liveSuppliers[j],s)){at=j;break;}
        if(at>=0){ if(_liveSuppliers[at]!=s){ _liveSuppliers[at]=s;added=true; } }
        else { _liveSuppliers.Insert(0,s);added=true; }
        RememberRecentList(_recentSuppliers,s,ProdCodeMaxLen); NoteLiveLocked("supplier",s);
      }
      while(_liveSuppliers.Count>200)_liveSuppliers.RemoveAt(_liveSuppliers.Count-1);
      return added;
    }

    bool AdoptLiveStocksLocked(List<string> stocks) { return AdoptLiveStocksLocked(stocks,false); }
    /// <summary>
    /// When both rows carry stockUpdatedAt and the current value orders after the incoming one in
    /// an ordinal string comparison, the incoming row is skipped entirely, with no note and no
    /// recent entry. Equal or missing timestamps let the incoming row replace the current one.
    /// </summary>
    bool AdoptLiveStocksLocked(List<string> stocks, bool keepAll) {
      if (stocks==null||stocks.Count==0) return false;
      bool added=false;
      bool big=stocks.Count>16;
      // For batches over 16 rows, rs collects the accepted rows for a single RememberRecentBatch
      // call.
      var rs=big?new List<string>(stocks.Count):null;
      for (int i=0;i<stocks.Count;i++) {
        string row=stocks[i]; if(string.IsNullOrEmpty(row))continue;
        int at=LiveKeyFind(_liveStockKeys,_liveStocks,row);
        if(at>=0){
          string cur=_liveStocks[at];
          string a=ShopTicketSync.JsonStr(cur,"stockUpdatedAt"),b=ShopTicketSync.JsonStr(row,"stockUpdatedAt");
          if(a.Length>0&&b.Length>0&&string.CompareOrdinal(a,b)>0)continue;
          if(cur!=row){ LiveKeyRemove(_liveStockKeys,cur);_liveStocks[at]=row;LiveKeyAdd(_liveStockKeys,row);added=true; }
        } else { _liveStocks.Insert(0,row);LiveKeyAdd(_liveStockKeys,row);added=true; }
        if(!big)RememberRecentList(_recentStocks,row,ProdCodeMaxLen);else rs.Add(row);
        NoteLiveLocked("stock",row);
      }
      if(big)RememberRecentBatch(_recentStocks,rs,ProdCodeMaxLen);
      return added;
    }

    /// <summary>供應商退貨單：以 uid/number 去重插前。</summary>
    bool AdoptLiveVendorReturnsLocked(List<string> docs) {
      if (docs==null||docs.Count==0) return false;
      bool added=false;
      for (int i=0;i<docs.Count;i++) {
        string d=docs[i]; if(string.IsNullOrEmpty(d))continue;
        string u=ShopTicketSync.JsonStr(d,"uid"), n=ShopTicketSync.JsonStr(d,"number");
        if(u.Length==0&&n.Length==0)continue;
        bool dup=false;
        for (int j=0;j<_liveVendorReturns.Count;j++) {
          string e=_liveVendorReturns[j];
          if(u.Length>0&&ShopTicketSync.JsonStr(e,"uid")==u){dup=true;break;}
          if(n.Length>0&&ShopTicketSync.JsonStr(e,"number")==n){dup=true;break;}
        }
        if(dup)continue;
        _liveVendorReturns.Insert(0,d); added=true;
      }
      while(_liveVendorReturns.Count>ProdCodeMaxLen)_liveVendorReturns.RemoveAt(_liveVendorReturns.Count-1);
      return added;
    }

    /// <summary>
    /// Linear scan with exact, case-sensitive uid equality.
    /// </summary>
    static bool ListHasUid(List<string> list, string uid) {
      if (list==null||string.IsNullOrEmpty(uid))return false;
      for (int i=0;i<list.Count;i++) if(ShopTicketSync.JsonStr(list[i],"uid")==uid)return true;
      return false;
    }

    /// <summary>
    /// Stored rows are joined verbatim as array elements, not re-encoded, so the output is
    /// well-formed only when every row is a complete JSON value. Array names match those
    /// LoadLiveTickets reads.
    /// </summary>
    string SnapshotLiveTicketsJsonLocked() {
      var sb=new StringBuilder();
      sb.Append("{\"sales\":[");
      for (int i=0;i<_liveSales.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveSales[i]);}
      sb.Append("],\"vouchers\":[");
      for (int i=0;i<_liveVouchers.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveVouchers[i]);}
      sb.Append("],\"products\":[");
      for (int i=0;i<_liveProducts.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveProducts[i]);}
      sb.Append("],\"catalog\":[");
      for (int i=0;i<_liveCatalog.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveCatalog[i]);}
      sb.Append("],\"suppliers\":[");
      for (int i=0;i<_liveSuppliers.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveSuppliers[i]);}
      sb.Append("],\"stocks\":[");
      for (int i=0;i<_liveStocks.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveStocks[i]);}
      sb.Append("],\"vendorReturns\":[");
      for (int i=0;i<_liveVendorReturns.Count;i++){if(i>0)sb.Append(',');sb.Append(_liveVendorReturns[i]);}
      sb.Append("]}");
      return sb.ToString();
    }

    /// <summary>
    /// Returns false for empty json or when the write throws.
    /// </summary>
    bool WriteLiveTicketsFile(string json) {
      if(string.IsNullOrEmpty(json))return false;
      try { return WriteAtomicOk(LiveTicketsFile(), Encoding.UTF8.GetBytes(json), false); } catch { return false; }
    }

    /// <summary>
    /// Each save takes a new revision and snapshots at that moment. Under _liveFileWriteLock the
    /// write is skipped if a revision at least as new has already reached the file, so revision 4
    /// arriving after 5 was written does nothing. _liveFileRev advances only on a successful write,
    /// so after a failure the next save writes again.
    /// </summary>
    void SaveLiveTicketsLocked() {
      _liveMemRev++;
      int rev=_liveMemRev;
      string json=SnapshotLiveTicketsJsonLocked();
      lock (_liveFileWriteLock) {
        if(_liveFileRev>=rev)return;
        if(WriteLiveTicketsFile(json))_liveFileRev=rev;
      }
    }
  }
}
