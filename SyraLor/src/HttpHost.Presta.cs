/*
 * Talks to a shop's REST web service to build a product-to-stock map, poll orders and credit
 * slips, and write stock levels, and it also gates the web-shop feature behind a per-machine
 * licence code. Every Presta request goes through PrestaReq, which sends the key as basic auth and
 * asks for JSON; PrestaList then turns each reply into a list. Mapping is a resumable state
 * machine kept in a shared state dictionary (phase, off, sa, hasComb, states): PrestaMapPage fills
 * it page by page and PrestaFinishMap reads it. Order and slip pulls keep a date_upd cursor plus a
 * page offset in the same dictionary, moved under _wsLock by WsAdvanceByTime. The licence check
 * caches its answer for 30 seconds and keeps the code in a JSON file in the store directory.
 */
namespace SyraLor {
  public sealed partial class HttpHost {
    // ─────────────────────────────────────────────
    // Presta path
    // ─────────────────────────────────────────────
    HttpHost.WsResp PrestaReq(HttpHost.WsConn c, string method, string pathAndQuery, string body, string ctype) {
      System.Collections.Generic.Dictionary<string, string> h = new System.Collections.Generic.Dictionary<string, string>();
      // The connection key is sent as the basic-auth user name with an empty password.
      h["Authorization"] = WsBasic(c.Key, "");
      // Appends output_format=JSON with '&' when the path already has a query and with '?'
      // otherwise, e.g. 'orders?limit=1' becomes 'orders?limit=1&output_format=JSON'.
      string url = c.Base + "/api/" + pathAndQuery + (pathAndQuery.IndexOf('?') >= 0 ? "&" : "?") + "output_format=JSON";
      return WsHttp(method, url, h, body, ctype);
    }

    static string PrestaQ(string key, string val) {
      // Both name and value are percent-encoded, so bracket syntax such as filter[id] or [id_ASC]
      // arrives escaped; callers append plain pieces like '&limit=0,20' unescaped.
      return System.Uri.EscapeDataString(key) + "=" + System.Uri.EscapeDataString(val);
    }

    static System.Collections.Generic.List<object> PrestaList(string body, string key) {
      // Accepts a bare array, an object whose key holds an array, or an object whose key holds a
      // single object, which is wrapped as a one-item list. Null means the body was neither array
      // nor object, and callers report that as 'format'; a missing key gives an empty list.
      object j = WsParse(body);
      if (j is System.Collections.Generic.List<object>) return (System.Collections.Generic.List<object>)j;
      System.Collections.Generic.Dictionary<string, object> r =
        j as System.Collections.Generic.Dictionary<string, object>;
      if (r == null) return null;
      object o = WsGet(r, key);
      if (o is System.Collections.Generic.List<object>) {
        return (System.Collections.Generic.List<object>)o;
      }
      if (o is System.Collections.Generic.Dictionary<string, object>) {
        return new System.Collections.Generic.List<object> {o};
      }
      return new System.Collections.Generic.List<object>();
    }

    static string PrestaText(object v) {
      // Multilingual fields arrive as a list of entries carrying 'value'; the first non-empty
      // value wins and an all-empty list gives "". Plain values go through WsS.
      System.Collections.Generic.List<object> l = v as System.Collections.Generic.List<object>;
      if (l != null) {
        for (int i = 0; i < l.Count; i++) {
          string s = WsStr(l[i] as System.Collections.Generic.Dictionary<string, object>, "value");
          if (s.Length > 0) return s;
        }
        return "";
      }
      return WsS(v);
    }

    bool PrestaBaseline(HttpHost.WsConn c, out string baseline, out string cursor, out string err) {
      // baseline becomes the highest order id and cursor the newest date_upd; they stay '0' and ''
      // for a shop with no orders. Orders with id at or below the baseline are later marked Old.
      // Either request failing returns false with err set.
      baseline = "0"; cursor = ""; err = "";
      HttpHost.WsResp r = PrestaReq(c, "GET",
        "orders?" + PrestaQ("display", "[id,date_upd]") + "&"
        + PrestaQ("sort", "[id_DESC]") + "&limit=1", null, null);
      if (!r.Ok) {
        err = WsRespErr(r); return false;
      }
      System.Collections.Generic.List<object> L = PrestaList(r.Body, "orders");
      if (L == null){
        err = "format";
        return false;
      }
      if (L.Count > 0) baseline = WsStr(L[0] as System.Collections.Generic.Dictionary<string, object>, "id");
      // The second query sorts by date_upd descending, so its first row carries the newest
      // modification time.
      r = PrestaReq(c, "GET",
        "orders?" + PrestaQ("display", "[id,date_upd]") + "&"
        + PrestaQ("sort", "[date_upd_DESC]") + "&limit=1&date=1", null, null);
      if (!r.Ok) {
        err = WsRespErr(r); return false;
      }
      L = PrestaList(r.Body, "orders");
      if (L == null){
        err = "format";
        return false;
      }
      if (L.Count > 0) cursor = WsStr(L[0] as System.Collections.Generic.Dictionary<string, object>, "date_upd");
      return true;
    }

    /// <summary>
    /// Runs one step of catalogue mapping driven by st: phase goes products, combinations,
    /// stock_availables, states, each fetched 100 rows at a time from offset off. Products and
    /// combinations become WsItems keyed 'p&lt;id&gt;' and 'c&lt;product&gt;:&lt;id&gt;'; stock
    /// rows only fill st['sa']; the states phase classifies order states and is the only one that
    /// sets more to false. A failed or malformed reply returns null with err and leaves st
    /// unchanged.
    /// </summary>
    System.Collections.Generic.List<HttpHost.WsItem> PrestaMapPage(
      HttpHost.WsConn c, System.Collections.Generic.Dictionary<string, object> st, out bool more, out string err) {
      more = true; err = "";
      string phase = WsStr(st, "phase");
      if (phase.Length == 0) phase = "products";
      // off is stored back into st as a double below, hence the numeric read and cast.
      int off = (int)WsNum(st, "off");
      System.Collections.Generic.List<HttpHost.WsItem> outplaces = new System.Collections.Generic.List<HttpHost.WsItem>();
      if (phase == "states") {
        // A failed states request is not an error: kinds stays empty and is still stored, so
        // PrestaStateKind falls back to its fixed id table.
        HttpHost.WsResp sr = PrestaReq(c, "GET", "order_states?" + PrestaQ("display", "full"), null, null);
        System.Collections.Generic.Dictionary<string, object> kinds = new System.Collections.Generic.Dictionary<string, object>(
          System.StringComparer.Ordinal);
        if (sr.Ok) {
          System.Collections.Generic.List<object> L = PrestaList(sr.Body, "order_states")
            ?? new System.Collections.Generic.List<object>();
          for (int i = 0; i < L.Count; i++) {
            System.Collections.Generic.Dictionary<string, object> d = L[i] as System.Collections.Generic.Dictionary<string, object>;
            if (d == null) continue;
            string sid = WsStr(d, "id");
            string tpl = PrestaText(WsGet(d, "template")).ToLowerInvariant();
            // Each state becomes 'c' (cancelled), 's' (sold) or 'p' (pending), with cancel checked
            // first, e.g. a state with paid set whose template contains 'refund' is 'c'. Ids 6 and
            // 7 are 'c' whatever their template says.
            bool can = sid == "6" || sid == "7"
              || tpl.IndexOf("cancel", System.StringComparison.Ordinal) >= 0
              || tpl.IndexOf("refund", System.StringComparison.Ordinal) >= 0;
            bool sold = WsBool(d, "paid") || WsBool(d, "shipped") || WsBool(d, "delivery");
            kinds[sid] = can ? "c" : sold ? "s" : "p";
          }
        }
        // Replaces any earlier state map; PrestaPull and PrestaPullSlips read it from st.
        st["states"] = kinds;
        more = false;
        return outplaces;
      }
      string ep = phase;
      // Field list per phase; any phase other than products or combinations is treated as the
      // stock_availables fetch.
      string fields = phase == "products" ? "[id,reference,ean13,upc,isbn,name]"
        : (phase == "combinations" ? "[id,id_product,reference,ean13,upc,isbn]"
          : "[id,id_product,id_product_attribute]");
      // limit=off,100 is offset then count, e.g. off=200 fetches the 201st to 300th rows; sorting
      // by ascending id keeps the paging stable between calls.
      HttpHost.WsResp rp = PrestaReq(c, "GET",
        ep + "?" + PrestaQ("display", fields) + "&" + PrestaQ("sort", "[id_ASC]")
        + "&limit=" + off + ",100", null, null);
      if (!rp.Ok) {
        err = WsRespErr(rp); return null;
      }
      System.Collections.Generic.List<object> R = PrestaList(rp.Body,
        ep == "stock_availables" ? "stock_availables" : ep);
      if (R == null) {
        err = "format";
        return null;
      }
      // sa maps 'product:attribute' to a stock_available id and hasComb marks product ids that
      // have combinations; PrestaFinishMap reads both after mapping.
      System.Collections.Generic.Dictionary<string, object> sa = WsDict(st, "sa");
      System.Collections.Generic.Dictionary<string, object> withCombo = WsDict(st, "hasComb");
      for (int j = 0; j < R.Count; j++) {
        System.Collections.Generic.Dictionary<string, object> it = R[j] as System.Collections.Generic.Dictionary<string, object>;
        if (it == null) continue;
        if (phase == "products") {
          HttpHost.WsItem pr = new HttpHost.WsItem();
          pr.Key = "p" + WsStr(it, "id");
          pr.Sku = WsStr(it, "reference").Trim();
          pr.Codes = WsCodes(WsStr(it, "ean13"), WsStr(it, "upc"), WsStr(it, "isbn"));
          pr.Name = PrestaText(WsGet(it, "name"));
          outplaces.Add(pr);
        } else if (phase == "combinations") {
          string pid = WsStr(it, "id_product");
          HttpHost.WsItem co = new HttpHost.WsItem();
          co.Key = "c" + pid + ":" + WsStr(it, "id");
          co.Sku = WsStr(it, "reference").Trim();
          co.Codes = WsCodes(WsStr(it, "ean13"), WsStr(it, "upc"), WsStr(it, "isbn"));
          outplaces.Add(co);
          // Marks the parent product so PrestaFinishMap flags it instead of giving it a stock id.
          withCombo[pid] = true;
        } else {
          // Attribute 0 is the product-level stock row, e.g. '12:0' for a plain product, '12:34'
          // for combination 34 of product 12.
          sa[WsStr(it, "id_product") + ":" + WsStr(it, "id_product_attribute")] = WsStr(it, "id");
        }
      }
      // A full page of 100 means more rows may follow at the next offset; a short page resets off
      // and moves to the next phase. A phase whose row count is an exact multiple of 100 ends with
      // one extra empty request.
      if (R.Count >= 100) st["off"] = (double)(off + 100);
      else {
        st["off"] = 0.0;
        st["phase"] = phase == "products" ? "combinations"
          : (phase == "combinations" ? "stock_availables" : "states");
      }
      return outplaces;
    }

    /// <summary>
    /// Annotates mapped item dictionaries (key in 'k') once all phases are done: a product with
    /// combinations gets parent='1', a plain product gets x set to the stock id of '&lt;pid&gt;:0',
    /// and a combination gets x set to the stock id of its own pair. PrestaPush later uses x as the
    /// stock row to update.
    /// </summary>
    void PrestaFinishMap(System.Collections.Generic.List<object> items, System.Collections.Generic.Dictionary<string, object> st) {
      System.Collections.Generic.Dictionary<string, object> sa = WsDict(st, "sa");
      System.Collections.Generic.Dictionary<string, object> withCombo = WsDict(st, "hasComb");
      for (int i = 0; i < items.Count; i++) {
        System.Collections.Generic.Dictionary<string, object> d = items[i] as System.Collections.Generic.Dictionary<string, object>;
        string ek = WsStr(d, "k");
        if (ek.StartsWith("p", System.StringComparison.Ordinal)) {
          string pid = ek.Substring(1);
          if (withCombo.ContainsKey(pid)) { d["parent"] = "1"; }
          else d["x"] = WsS(WsGet(sa, pid + ":0"));
        } else if (ek.StartsWith("c", System.StringComparison.Ordinal)) {
          // Keys look like 'c<pid>:<cid>', so the text between 'c' and the first colon is the
          // product id, e.g. 'c12:34' gives pid '12' and cid '34'.
          int c = ek.IndexOf(':');
          string pid = ek.Substring(1, c - 1);
          string cid = ek.Substring(c + 1);
          d["x"] = WsS(WsGet(sa, pid + ":" + cid));
        }
      }
    }

    static string PrestaStateKind(
      System.Collections.Generic.Dictionary<string, object> states, string id) {
      object v;
      // The map learned in the states phase wins. Without a map, or for an id not in it, a fixed
      // table is used: 6 and 7 are cancelled; 2, 3, 4, 5, 9 and 11 are sold; anything else is
      // pending.
      if (states != null && states.TryGetValue(id, out v)) {
        return WsS(v);
      }
      if (id == "6" || id == "7") return "c";
      if (id == "2" || id == "3" || id == "4" || id == "5" || id == "9" || id == "11") return "s";
      return "p";
    }

    System.Collections.Generic.List<HttpHost.WsOrder> PrestaPull(
      HttpHost.WsConn c, System.Collections.Generic.Dictionary<string, object> st, out string err) {
      // Fetches one page of 20 full orders changed since the cursor, oldest change first, converts
      // them and advances cursor and page in st. On failure it returns null with err before st is
      // touched, so the same page is requested again next time.
      err = "";
      // page is the row offset stored by PrestaAdvance, e.g. '40' for the third page at the same
      // cursor.
      string curC = WsStr(st, "cursor"); int page = (int)WsLong(WsStr(st, "page"));
      string q = "orders?" + PrestaQ("display", "full") + "&"
        + PrestaQ("sort", "[date_upd_ASC]") + "&limit=" + page + "," + 20 + "&date=1";
      // The lower bound is the cursor minus one second, so orders stamped in the cursor's own
      // second are fetched again rather than missed; the same order can therefore come back on a
      // later poll.
      if (curC.Length > 0) q += "&" + PrestaQ("filter[date_upd]", "[" + WsMinus1s(curC) + ",2999-12-31 23:59:59]");
      HttpHost.WsResp r = PrestaReq(c, "GET", q, null, null);
      if (!r.Ok) {
        err = WsRespErr(r);
        return null;
      }
      System.Collections.Generic.List<object> L = PrestaList(r.Body, "orders");
      if (L == null) {
        err = "format";
        return null;
      }
      // Orders whose id is at or below the baseline recorded by PrestaBaseline are marked Old.
      long baseline = WsLong(WsStr(st, "baseline"));
      System.Collections.Generic.Dictionary<string, object> states;
      // A null map is allowed and makes PrestaStateKind use its fixed table.
      lock (_wsLock) states = WsGet(st, "states") as System.Collections.Generic.Dictionary<string, object>;
      System.Collections.Generic.List<HttpHost.WsOrder> outplaces = new System.Collections.Generic.List<HttpHost.WsOrder>();
      string maxMod = "";
      for (int i = 0; i < L.Count; i++) {
        System.Collections.Generic.Dictionary<string, object> o = L[i] as System.Collections.Generic.Dictionary<string, object>;
        if (o == null) continue;
        HttpHost.WsOrder ord = PrestaOrderOf(o, states, baseline);
        // Tracks the newest date_upd on the page by string comparison, which orders timestamps
        // correctly when they share one fixed-width format.
        maxMod = WsMaxStr(maxMod, ord.Modified);
        outplaces.Add(ord);
      }
      // A page of 20 means more rows may follow for the same time window.
      bool full = L.Count >= 20;
      lock (_wsLock) PrestaAdvance(st, "cursor", "page", page, full, maxMod);
      return outplaces;
    }

    static void PrestaAdvance(System.Collections.Generic.Dictionary<string, object> st,
        string curKey, string pageKey, int off, bool full, string maxMod) {
            // Offsets move in steps of 20, e.g. off=20 gives next page '40', and '0' restarts at
            // the first row.
            WsAdvanceByTime(st, curKey, pageKey, full, maxMod, "0", (off + 20).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    static void WsAdvanceByTime(System.Collections.Generic.Dictionary<string, object> st,
        string curKey, string pageKey, bool full, string maxMod, string firstPage, string nextPage) {
      // A short page moves the cursor to the newest time seen, never backwards, and clears page so
      // the next poll starts fresh. A full page whose newest time is past the cursor moves the
      // cursor there and restarts at firstPage. A full page with no newer time, where all its rows
      // share the cursor's second, keeps the cursor and steps to nextPage, so the same 20 rows are
      // not fetched forever.
      string cur = WsStr(st, curKey);
      st["pendCursor"] = "";
      if (!full) {
        st[curKey] = WsMaxStr(cur, maxMod);
        st[pageKey] = "";
        return;
      }
      if (string.CompareOrdinal(maxMod, cur) > 0) {
        st[curKey] = maxMod;
        st[pageKey] = firstPage;
      } else st[pageKey] = nextPage;
    }

    static HttpHost.WsOrder PrestaOrderOf(
      System.Collections.Generic.Dictionary<string, object> o,
      System.Collections.Generic.Dictionary<string, object> states,
      long baseline) {
      // Turns one order object into a WsOrder, with its lines taken from associations.order_rows.
      HttpHost.WsOrder ord = new HttpHost.WsOrder();
      ord.Id = WsStr(o, "id");
      ord.Number = WsStr(o, "reference");
      string sid = WsStr(o, "current_state");
      string kind = PrestaStateKind(states, sid);
      ord.Status = sid;
      ord.Sold = kind == "s";
      ord.Cancelled = kind == "c";
      // Example: with baseline 1500, order 1500 is Old and order 1501 is not.
      ord.Old = WsLong(ord.Id) <= baseline;
      ord.Total = WsNum(o, "total_paid");
      ord.Modified = WsStr(o, "date_upd");
      System.Collections.Generic.List<object> rows = WsArr(WsPath(o, "associations.order_rows"));
      for (int i = 0; i < rows.Count; i++) {
        System.Collections.Generic.Dictionary<string, object> r = rows[i] as System.Collections.Generic.Dictionary<string, object>;
        if (r == null) continue;
        HttpHost.WsLine ln = new HttpHost.WsLine();
        ln.LineId = WsStr(r, "id");
        string pid = WsStr(r, "product_id");
        // An attribute id that is empty or '0' means a plain product; the keys match the mapping,
        // e.g. 'p12' or 'c12:34'.
        string aid = WsStr(r, "product_attribute_id");        ln.RemoteKey = aid.Length > 0 && aid != "0" ? "c" + pid + ":" + aid : "p" + pid;
        ln.Sku = WsStr(r, "product_reference").Trim();
        ln.Codes = WsCodes(WsStr(r, "product_ean13"), WsStr(r, "product_upc"), WsStr(r, "product_isbn"));
        ln.Name = WsStr(r, "product_name");
        ln.Qty = WsNum(r, "product_quantity");
        // The unit price is taken tax-inclusive, like total_paid above.
        ln.Unit = WsNum(r, "unit_price_tax_incl");
        ord.Lines.Add(ln);
      }
      return ord;
    }

    bool PrestaBaselineSlips(HttpHost.WsConn c, out string slipCursor, out string err) {
      // Like the date step of PrestaBaseline, but for credit slips: only the newest slip date_upd
      // is kept, and it stays '' when there are none.
      slipCursor = ""; err = "";
      HttpHost.WsResp r = PrestaReq(c, "GET",
        "order_slip?" + PrestaQ("display", "[id,date_upd]") + "&"
        + PrestaQ("sort", "[date_upd_DESC]") + "&limit=1&date=1", null, null);
      if (!r.Ok) {
        err = WsRespErr(r); return false;
      }
      System.Collections.Generic.List<object> L = PrestaList(r.Body, "order_slips");
      if (L == null){
        err = "format";
        return false;
      }
      if (L.Count > 0) slipCursor = WsStr(L[0] as System.Collections.Generic.Dictionary<string, object>, "date_upd");
      return true;
    }

    bool PrestaPullSlips(HttpHost.WsConn c, System.Collections.Generic.Dictionary<string, object> st, out string err) {
      // Polls one page of 20 credit slips changed since slipCursor and collects their distinct
      // order ids. Each of those orders already recorded as done is fetched again with refund
      // quantities and handed to WsProcessOrder; orders not yet done are skipped. Any failure
      // returns false before the cursor moves, so the whole page is retried and orders already
      // handled in it are processed again.
      err = "";
      string curS; int page;
      lock (_wsLock) {
        // The slip cursor and page share st with other writers, so they are read under _wsLock.
        curS = WsStr(st, "slipCursor"); page = (int)WsLong(WsStr(st, "slipPage"));
      }
      string q = "order_slip?" + PrestaQ("display", "[id,id_order,date_upd]") + "&"
        + PrestaQ("sort", "[date_upd_ASC]") + "&limit=" + page + "," + 20 + "&date=1";
      if (curS.Length > 0) q += "&" + PrestaQ("filter[date_upd]", "[" + WsMinus1s(curS) + ",2999-12-31 23:59:59]");
      HttpHost.WsResp r = PrestaReq(c, "GET", q, null, null);
      if (!r.Ok) {
        err = WsRespErr(r); return false;
      }
      System.Collections.Generic.List<object> L = PrestaList(r.Body, "order_slips");
      if (L == null){
        err = "format";
        return false;
      }
      string maxMod = "";
      System.Collections.Generic.List<string> oids = new System.Collections.Generic.List<string>();
      for (int i = 0; i < L.Count; i++) {
        System.Collections.Generic.Dictionary<string, object> d = L[i] as System.Collections.Generic.Dictionary<string, object>;
        if (d == null) continue;
        maxMod = WsMaxStr(maxMod, WsStr(d, "date_upd"));
        string oid = WsStr(d, "id_order");
        // Several slips for one order collapse to one entry, kept in first-seen order.
        if (oid.Length > 0 && !oids.Contains(oid)) oids.Add(oid);
      }
      long baseline; System.Collections.Generic.Dictionary<string, object> states;
      lock (_wsLock) { baseline = WsLong(WsStr(st, "baseline")); states = WsGet(st, "states") as System.Collections.Generic.Dictionary<string, object>; }
      for (int i = 0; i < oids.Count; i++) {
        bool done; object seenFor;
        lock (_wsLock) {
          // Seen records are keyed by connection tag and order id, e.g. '<tag>:245'; only a record
          // whose st is 'done' qualifies.
          System.Collections.Generic.Dictionary<string, object> sw = WsSeenFor("presta")
            .TryGetValue(c.Tag + ":" + oids[i], out seenFor) ? seenFor as System.Collections.Generic.Dictionary<string, object> : null;
          done = sw != null && WsStr(sw, "st") == "done";
        }
        if (!done) continue;
        HttpHost.WsResp or = PrestaReq(c, "GET",
          "orders?" + PrestaQ("display", "full") + "&" + PrestaQ("filter[id]", "[" + oids[i] + "]"), null, null);
        if (!or.Ok) {
          err = WsRespErr(or);
          return false;
        }
        System.Collections.Generic.List<object> L2 = PrestaList(or.Body, "orders");
        if (L2 == null){
          err = "format";
          return false;
        }
        // An order that no longer matches the id filter is skipped.
        if (L2.Count == 0) continue;
        HttpHost.WsOrder ord = PrestaOrderOf(L2[0] as System.Collections.Generic.Dictionary<string, object>, states, baseline);
        // PrestaRefundLines sets err itself; a null result aborts the page.
        ord.Refunded = PrestaRefundLines(c, ord.Id, out err);
        if (ord.Refunded == null){
          return false;
        }
        if (!WsProcessOrder("presta", c, st, ord, out err)) {
          return false;
        }
      }
      bool full = L.Count >= 20;
      lock (_wsLock) PrestaAdvance(st, "slipCursor", "slipPage", page, full, maxMod);
      return true;
    }

    System.Collections.Generic.Dictionary<string, double> PrestaRefundLines(
      HttpHost.WsConn c, string orderId, out string err) {
      // Sums refunds over every slip of one order. Each order-line id maps to its total refunded
      // quantity, and '$amt' holds the absolute money refunded, rounded to 2 decimals. For
      // example, slips of 10.00 plus 4.50 shipping and 5.00 give '$amt' 19.5.
      err = "";
      HttpHost.WsResp r = PrestaReq(c, "GET",
        "order_slip?" + PrestaQ("display", "full") + "&" + PrestaQ("filter[id_order]", "[" + orderId + "]"), null, null);
      if (!r.Ok) {
        err = WsRespErr(r);
        return null;
      }
      System.Collections.Generic.List<object> L = PrestaList(r.Body, "order_slips");
      // Falls back to the singular key when the plural key yields nothing.
      if (L == null || L.Count == 0) L = PrestaList(r.Body, "order_slip");
      if (L == null){
        err = "format";
        return null;
      }
      System.Collections.Generic.Dictionary<string, double> refunded = new System.Collections.Generic.Dictionary<string, double>(
        System.StringComparer.Ordinal);
      double amt = 0.0;
      for (int i = 0; i < L.Count; i++) {
        System.Collections.Generic.Dictionary<string, object> sl = L[i] as System.Collections.Generic.Dictionary<string, object>;
        // Two field sets are accepted: the tax-inclusive product and shipping totals when present,
        // otherwise amount plus shipping_cost_amount.
        if (sl != null && sl.ContainsKey("total_products_tax_incl")) {
          amt += WsNum(sl, "total_products_tax_incl") + WsNum(sl, "total_shipping_tax_incl");
        } else if (sl != null) {
          amt += WsNum(sl, "amount") + WsNum(sl, "shipping_cost_amount");
        }
        System.Collections.Generic.List<object> dets = WsArr(WsPath(L[i], "associations.order_slip_details"));
        for (int d = 0; d < dets.Count; d++) {
          System.Collections.Generic.Dictionary<string, object> det = dets[d] as System.Collections.Generic.Dictionary<string, object>;
          string lid = WsStr(det, "id_order_detail");
          // Quantities may be signed, so absolute values are summed per id_order_detail; rows with
          // no line id or a zero quantity are skipped.
          double q = System.Math.Abs(WsNum(det, "product_quantity"));
          if (lid.Length == 0 || q <= 0) continue;
          double prev; refunded.TryGetValue(lid, out prev);
          refunded[lid] = prev + q;
        }
      }
      // '$amt' sits in the same dictionary as the line ids, so readers have to tell it apart from
      // them.
      refunded["$amt"] = System.Math.Round(System.Math.Abs(amt), 2);
      return refunded;
    }

    bool[] PrestaPush(HttpHost.WsConn c,
      System.Collections.Generic.List<string> keys,
      System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> ents,
      System.Collections.Generic.List<double> qty, out string err) {
      // Sets absolute stock quantities for at most the first 10 entries per call, each by a GET
      // then a PUT of stock_availables/<x>, where x is the id set by PrestaFinishMap. done[i]
      // marks which entries succeeded, and entries without x stay false. Errors set err and the
      // loop moves on; the result is null only when keys is non-empty, nothing succeeded and some
      // error was recorded.
      err = "";
      bool[] done = new bool[keys.Count];
      bool soft = false;
      for (int i = 0; i < keys.Count && i < 10; i++) {
        string x = WsStr(ents[i], "x");
        if (x.Length == 0) continue;
        HttpHost.WsResp g = PrestaReq(c, "GET", "stock_availables/" + x, null, null);
        if (!g.Ok) {
          err = WsRespErr(g);
          continue;
        }
        System.Collections.Generic.Dictionary<string, object> sa = WsGet(WsParse(g.Body)
          as System.Collections.Generic.Dictionary<string, object>, "stock_available")
          as System.Collections.Generic.Dictionary<string, object>;
        if (sa == null){
          err = "format";
          continue;
        }
        // Stock rows with depends_on_stock set to 1 are not written, and that case is reported in
        // err.
        if (WsStr(sa, "depends_on_stock") == "1") {
          err = "depends_on_stock";
          continue;
        }
        System.Text.StringBuilder xml = new System.Text.StringBuilder();
        xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><prestashop xmlns:xlink=\"http://www.w3.org/1999/xlink\"><stock_available>");
        // The PUT sends the existing fields back so they keep their values; missing ones become
        // '0', or '' for location.
        string[] pn = new string[]{"id", "id_product", "id_product_attribute",
          "id_shop", "id_shop_group", "depends_on_stock", "out_of_stock", "location"};
        for (int p = 0; p < pn.Length; p++) {
          string v = sa.ContainsKey(pn[p]) ? WsStr(sa, pn[p])
            : (pn[p] == "location" ? "" : "0");
          // Each value goes in a CDATA section, and dropping ']]>' stops a value from closing that
          // section early.
          xml.Append('<').Append(pn[p]).Append("><![CDATA[").Append(v.Replace("]]>", ""))
             .Append("]]></").Append(pn[p]).Append('>');
        }
        // The long cast truncates toward zero, e.g. 3.9 is sent as 3.
        xml.Append("<quantity><![CDATA[").Append((long)qty[i]).Append("]]></quantity>");
        xml.Append("</stock_available></prestashop>");
        System.Collections.Generic.Dictionary<string, string> h = new System.Collections.Generic.Dictionary<string, string>();
        h["Authorization"] = WsBasic(c.Key, "");
        // PrestaReq is not used here, so the XML PUT carries no output_format parameter.
        HttpHost.WsResp put = WsHttp("PUT", c.Base + "/api/stock_availables/" + x, h,
          xml.ToString(), "text/xml; charset=utf-8");
        if (!put.Ok) {
          err = WsRespErr(put);
          continue;
        }
        done[i] = true;
        soft = true;
      }
      return soft || keys.Count == 0 || err.Length == 0 ? done : null;
    }
    // ─────────────────────────────────────────────
    // license gate
    // ─────────────────────────────────────────────
    string WsLicFile() { return System.IO.Path.Combine(this.StoreDir(), "webshop-licence.json"); }
    /// <summary>
    /// Reads the licence JSON once and keeps it in _wsLic; callers hold _wsLicLock.
    /// </summary>
    System.Collections.Generic.Dictionary<string, object> WsLicLoadLocked() {
      if (_wsLic == null) _wsLic = WsReadJsonFile(WsLicFile());
      return _wsLic;
    }

    void WsLicSaveLocked() {
      if (_wsLic != null) WsWriteJsonFile(WsLicFile(), _wsLic);
    }

    /// <summary>
    /// Gives this machine an 8-character id: the action key from OfferWebLicence when it is exactly
    /// 8 characters, otherwise an 8-digit number hashed from DeviceId, or from 'dev' when that is
    /// empty.
    /// </summary>
    string WsLicMachine() {
      string mach, actionKey;
      OfferWebLicence(out mach, out actionKey);
      if (actionKey != null && actionKey.Length == 8) return actionKey;      string d = DeviceId();
      if (string.IsNullOrEmpty(d)) d = "dev";
      // A 32-bit xor-then-multiply hash with wrap-around; h % 90000000 + 10000000 lands in
      // 10000000–99999999, so the result always has 8 digits.
      uint h = 2166136261;
      for (int i = 0; i < d.Length; i++) h = unchecked(((h ^ d[i]) * 16777619));
      return (10000000 + h % 90000000).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    bool WsAnyEnabledLocked() {
      // True when any platform in WsPlats has enabled set in _wsCfg.
      for (int i = 0; i < WsPlats.Length; i++)
        if (WsBool(WsSub(_wsCfg, WsPlats[i]), "enabled")) return true;
      return false;
    }

    HttpHost.WsLicInfo WsLicNowLocked() {
      // Builds the licence status for this machine. A tamper trip refuses at once; otherwise the
      // stored code is parsed for the 'webshop' purpose. Why is 'none', 'expired', 'purpose' or
      // 'bad', and Allowed always equals Ok.
      HttpHost.WsLicInfo inattemptnance = new HttpHost.WsLicInfo();
      inattemptnance.Machine = WsLicMachine();
      string code;
      lock (_wsLicLock) code = WsStr(WsLicLoadLocked(), "code");
      inattemptnance.HasCode = code.Length > 0;
      // The tamper check comes before parsing, so even a valid code is refused, while HasCode is
      // still reported.
      if (TamperState.Tripped) { inattemptnance.Why = "tampered"; inattemptnance.Allowed = false; return inattemptnance; }
      if (inattemptnance.HasCode) {
        // A master licence, or one for another purpose, is reported as 'purpose' even when it
        // parses.
        LicenseHit hit = LicenseCrypto.ParseFor(code, inattemptnance.Machine, "webshop");
        inattemptnance.Exp = hit.ExpiresAt ?? "";
        if (hit.Reason == "expired") inattemptnance.Why = "expired";
        else if (hit.Reason == "purpose") inattemptnance.Why = "purpose";
        else if (!hit.Ok)
          inattemptnance.Why = "bad";
        else if (hit.Kind == "master" || hit.Purpose != "webshop")
          inattemptnance.Why = "purpose";
        else inattemptnance.Ok = true;
      } else inattemptnance.Why = "none";
      inattemptnance.Allowed = inattemptnance.Ok;
      return inattemptnance;
    }

    bool WsLicAllowed() {
      // Answers from the cache when the last check was under 30 seconds ago; otherwise it loads
      // config, recomputes and refreshes the cache. WsLicForget and WsLicSet zero _wsLicCheckAt to
      // force a fresh check.
      long now = WsNowMs();
      lock (_wsLicLock) if (now - _wsLicCheckAt < 30000) return _wsLicAllowCache;
      bool ok;
      // WsLicNowLocked takes _wsLicLock inside _wsLock, so that is the lock order on this path.
      lock (_wsLock) {
        WsLoadLocked();
        ok = WsLicNowLocked().Allowed;
      }
      lock (_wsLicLock) { _wsLicAllowCache = ok; _wsLicCheckAt = now; }
      return ok;
    }
    void WsLicForget() { lock (_wsLicLock) _wsLicCheckAt = 0; }

    string WsLicSet(string code) { return WsLicSet(code, null); }
    /// <summary>
    /// Stores a licence code and returns null on success, or a JSON error string otherwise. An
    /// empty code clears the licence only with the chain owner's password. A pack code must be for
    /// 'webshop', and non-pack codes are parsed without a purpose check.
    /// </summary>
    string WsLicSet(string code, string password) {
      // Normalize may return null; both a null input and a null result become ''.
      code = LicenseCrypto.Normalize(code ?? "") ?? "";
      if (code.Length == 0) {
        if (string.IsNullOrEmpty(password)) return "{\"ok\":false,\"error\":\"lic_empty\"}";
        if (!ChainOwnerPasswordOk(password)) return "{\"ok\":false,\"error\":\"bad_password\"}";
      }
      if (code.Length > 0) {
        bool pack = LicenseCrypto.IsPackCode(code);
        string expect = WsLicMachine();
        LicenseHit hit = pack ? LicenseCrypto.ParseFor(code, expect, "webshop")
          : LicenseCrypto.Parse(code, expect);
        if (pack && hit.Reason == "purpose") return "{\"ok\":false,\"error\":\"lic_purpose\"}";
        if (hit.Ok && (hit.Kind == "master" || hit.Purpose != "webshop")) {
          return "{\"ok\":false,\"error\":\"lic_purpose\"}";
        }
        if (!hit.Ok) return "{\"ok\":false,\"error\":" + JsonQuote(hit.Reason == "expired"
          ? "lic_expired" : "lic_bad") + "}";
        if (pack) {
          string cur;
          lock (_wsLicLock) cur = WsStr(WsLicLoadLocked(), "code");
          if (cur.Length > 0) {
            LicenseHit ch = LicenseCrypto.ParseFor(cur, expect, "webshop");
            // Expiry strings are compared ordinally. If the stored valid webshop code expires no
            // earlier than the new pack code, null is returned and nothing is stored, e.g. equal
            // expiries keep the current code.
            if (ch.Ok && ch.Kind != "master" && ch.Purpose == "webshop"
              && string.CompareOrdinal(ch.ExpiresAt ?? "", hit.ExpiresAt ?? "") >= 0)
              return null;
          }
        }
        // The parsed code from the hit is what gets saved.
        code = hit.Code;
      }
      lock (_wsLicLock) {
        System.Collections.Generic.Dictionary<string, object> li = WsLicLoadLocked();
        li["code"] = code;
        if (code.Length > 0) li["setAt"] = WsLocalStamp(System.DateTime.Now);
        WsLicSaveLocked();
        // Zeroing the check time makes the next WsLicAllowed recompute instead of using its
        // 30-second cache.
        _wsLicCheckAt = 0;
      }
      // WebShopWake runs after _wsLicLock has been released.
      WebShopWake(null);
      return null;
    }

    void WsLicStatusJsonLocked(System.Text.StringBuilder sb) {
      // Appends a 'lic' JSON object with no leading comma, holding the WsLicNowLocked fields plus
      // anyOn.
      HttpHost.WsLicInfo li = WsLicNowLocked();
      sb.Append("\"lic\":{");
      sb.Append("\"ok\":").Append(li.Ok ? "true" : "false");
      sb.Append(",\"allowed\":").Append(li.Allowed ? "true" : "false");
      sb.Append(",\"why\":").Append(JsonQuote(li.Why));
      sb.Append(",\"exp\":").Append(JsonQuote(li.Exp));
      sb.Append(",\"hasCode\":").Append(li.HasCode ? "true" : "false");
      sb.Append(",\"anyOn\":").Append(WsAnyEnabledLocked() ? "true" : "false");
      sb.Append(",\"machine\":").Append(JsonQuote(li.Machine));
      sb.Append('}');
    }

    string LicRemoteFile() {
      return System.IO.Path.Combine(this.StoreDir(), "lic-remote.json");
    }

    string LicRemoteRead(string key) {
      // Returns '' when the file is missing, unreadable, not a JSON object or lacks the key,
      // because every exception is swallowed.
      try {
        string p = LicRemoteFile();
        if (!System.IO.File.Exists(p)) return "";
        System.Collections.Generic.Dictionary<string, object> o = MiniJson.Parse(
          System.IO.File.ReadAllText(p, System.Text.Encoding.UTF8))
          as System.Collections.Generic.Dictionary<string, object>;
        return o == null ? "" : (MiniJson.Str(o, key) ?? "");
      } catch { return ""; }
    }

    void LicRemoteWrite(string regDay, string regKey, string applied) {
      // Rewrites lic-remote.json with regDay, regKey, applied and the current pullAt. Writing a
      // .tmp file and then replacing or moving it swaps the whole file in one step, so readers see
      // either the old content or the new. Errors are ignored.
      try {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("{\"regDay\":").Append(JsonQuote(regDay ?? ""));
        sb.Append(",\"regKey\":").Append(JsonQuote(regKey ?? ""));
        sb.Append(",\"applied\":").Append(JsonQuote(applied ?? ""));
        sb.Append(",\"pullAt\":").Append(JsonQuote(LicRemotePullAtLocked()
          .ToString(System.Globalization.CultureInfo.InvariantCulture)));
        sb.Append("}\n");
        string p = LicRemoteFile();
        string tmp = p + ".tmp";
        System.IO.File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(false));
        if (System.IO.File.Exists(p)) System.IO.File.Replace(tmp, p, null);
        else System.IO.File.Move(tmp, p);
      }
      catch { }
    }
  }
}
