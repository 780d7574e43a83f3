/*
 * Finds shop products from a photo. The image goes to the remote /img/find service; its barcode
 * rows are matched against shop products, and its 768-dimension embedding is compared with stored
 * int8 vectors of the shop's own images. When few confident hits remain, the AI categories suggest
 * shop products of the same category. Hits from all three routes merge in one dictionary keyed by
 * product that keeps the best score, get ranked with a bonus for own-vector matches, are cut to
 * five, and are written both as the response JSON and as a compact record in _pfRecs. The vector
 * map _pfVecs is guarded by _pfLock, loaded lazily from the PFV1 file and written back by
 * PfVecSave when dirty, while PfIdxKick and PfIdxRun keep at most one background index thread
 * alive through busy and again flags.
 */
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
        // ===================== 拍照识品（云路 + 本店向量路） ======================
        //
        // • 云路：/img/find 命中行按条码反查本店商品（PfShopByCodeLocked），本店查不到的码
        //   进 "yun" 列表，后台用 YunImg.HasCache / Fetch 补拉缓存图，不写本地商品。
        // • 本店路：AI 返回的 768 维向量与本店自有图向量（_pf_vec.bin）做 int8 余弦重排。
        // • 可信候选不足时，按 AI 分类联想本店同类商品。
        //
        // ---------------- 本店图片向量（_pf_vec.bin · PFV1 · int8 + scale · 768d）----------------
        //   'P','F','V','1'                                        4 bytes magic
        //   int32 LE  count                                        记录数
        //   重复 count 次：
        //     string(7-bit 长度前缀 utf-8) fname                  安全文件名
        //     int64 LE  size                                      文件字节数（change 检测）
        //     int64 LE  mtime                                     change 检测
        //     float32 LE scale                                    量化比例 maxAbs/127
        //     byte[768] int8                                      int8 量化向量
        //
        // ---------------- 返回字段 ----------------
        //
        //   "fid"                     本次拍照记录号
        //   "shop":[{s,src,p}]        本店候选（最多 5 个） src=own|yun|cat
        //   "yun":[{b,cos}]           本店无此码的云库行（cos≥0.6，最多 5 个）
        //   "cls":[{cat,sub,es,p}]    AI 分类联想（最多 3 个）
        //   "unsure":bool             首位分 <0.8（本店向量首位 ≥0.72 且领先 ≥0.05 时除外）
        //   "vecN":i                  本店向量条数
        //   "idxLeft":i               本店有图但尚无向量的文件数
        //
        private HttpRes PfFind(HttpReq req, Dictionary<string, object> body)
        {
            string img = WsStr(body, "image");
            // A data URL prefix is dropped up to the first comma, so "data:image/jpeg;base64,AAAA"
            // becomes "AAAA"; a "data:" string with no comma gives -1 and stays whole.
            int cut = img.StartsWith("data:", StringComparison.Ordinal) ? img.IndexOf(',') : -1;
            if (cut >= 0) img = img.Substring(cut + 1);
            // Accepts between 200 and 1,536,000 characters of base64; anything outside gets a 400
            // before any remote call is made.
            if (img.Length < 200 || img.Length > 1500 * 1024)
                return Json(400, "{\"ok\":false,\"error\":\"image\"}");

            string ak, sk;
            // Without upload credentials nothing is sent and the caller gets the empty "lic" mode
            // reply.
            if (!KbUpCreds(out ak, out sk)) return PfMode("lic");
            int pft;
            string pfr = KbUpPost("/img/find", "{\"image\":" + JsonQuote(img) + ",\"k\":30,\"vec\":true}", ak, sk, out pft);
            img = null;                                                 // 请求发出后释放 base64
            Dictionary<string, object> pfo = pfr != null ? WsParse(pfr) as Dictionary<string, object> : null;
            // Outcome mapping: no response is "net", HTTP 200 with ok true is "ai", 503 and 429
            // are "busy", 404 is "none", 403 is "key", and anything else, including a 200 whose ok
            // is not true, is "err".
            string pfOut = pfr == null ? "net" : ((pft == 200 && pfo != null && WsGet(pfo, "ok") is bool && (bool)WsGet(pfo, "ok")) ? "ai"
                : (pft == 503 ? "busy" : (pft == 404 ? "none" : (pft == 429 ? "busy" : (pft == 403 ? "key" : "err")))));
            // Last service outcome and its local time are kept in shared fields before any early
            // return, so non-AI results are recorded too.
            _pfSrv = pfOut;
            _pfSrvAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (pfOut != "ai") return PfMode(pfOut);

            // pq is null when the vector is missing, has the wrong length or is all zero, which
            // skips the own-vector route below.
            float[] pq = PfVecOf(WsArr(WsGet(pfo, "vec")));
            List<object> rows = WsArr(WsGet(pfo, "rows")) ?? new List<object>();
            List<object> clsL = WsArr(WsGet(pfo, "top")) ?? new List<object>();

            Dictionary<ProdLite, PfHit> hits = new Dictionary<ProdLite, PfHit>();
            List<KeyValuePair<string, double>> yun = new List<KeyValuePair<string, double>>();
            HashSet<string> seenYun = new HashSet<string>(StringComparer.Ordinal);
            // A failure to build the product index is ignored; lookups then run on whatever index
            // state exists.
            try { EnsureProductIndex(); } catch { }
            lock (_prodIdxLock)
            {
                // 1) 云库命中行按条码反查本店商品；本店没有的进 yun 列表。
                for (int i = 0; i < rows.Count; i++)
                {
                    Dictionary<string, object> yr = rows[i] as Dictionary<string, object>;
                    if (yr == null) continue;
                    string yb = YunImg.NormBarcode(WsStr(yr, "b"));
                    double yc = WsNum(yr, "cos");
                    // Rows below cosine 0.5 are dropped; rows between 0.5 and PfYunMin can still
                    // score shop products but never enter the yun list.
                    if (yb.Length == 0 || yc < 0.5) continue;
                    if (!seenYun.Add(yb)) continue;                    // 同码两张图只排一次
                    List<ProdLite> byb = PfShopByCodeLocked(yb);
                    if (byb.Count == 0)
                    {
                        // Only codes with no shop product reach yun, capped at five in the order
                        // the service returned the rows.
                        if (yc >= PfYunMin && yun.Count < 5) yun.Add(new KeyValuePair<string, double>(yb, yc));
                        continue;
                    }
                    // Every shop product sharing the code takes the cloud cosine as its score with
                    // source "yun".
                    for (int k = 0; k < byb.Count; k++) PfAdd(hits, byb[k], yc, "yun");
                }
            }

            // 2) 本店向量路：本店自有图的 int8 向量与查询向量求余弦。
            List<ProdLite> own = null;
            int v = 0, idxLeft = 0;
            if (pq != null)
            {
                // The product snapshot is taken before entering _pfLock, so that lock covers only
                // the vector map.
                own = AcSnapshot();
                lock (_pfLock)
                {
                    PfVecLoadLocked();
                    v = _pfVecs.Count;
                    // idxLeft counts distinct image files without a vector, not products, so two
                    // products sharing one image add one; the case-insensitive comparer matches
                    // the vector map's keys.
                    HashSet<string> noVec = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < own.Count; i++)
                    {
                        ProdLite p = own[i];
                        if (p == null || p.Gone) continue;
                        string fn = PfOwnFile(p);
                        if (fn == null) continue;
                        PfVec pv;
                        if (!_pfVecs.TryGetValue(fn, out pv))
                        {
                            if (noVec.Add(fn)) idxLeft++;
                            continue;
                        }
                        double s = PfDot(pv, pq);
                        // Own-image scores below PfYunMin are discarded rather than stored as weak
                        // hits.
                        if (s >= PfYunMin) PfAdd(hits, p, s, "own");
                    }
                }
            }

            // 3) 可信候选不足 5 个时，按 AI 分类联想本店同类商品。
            int good = 0;
            // Only hits at or above PfYunMin count as confident; weak "yun" hits from rows between
            // 0.5 and PfYunMin do not.
            foreach (PfHit h in hits.Values) if (h.S >= PfYunMin) good++;
            if (good < 5 && clsL.Count > 0)
            {
                if (own == null) own = AcSnapshot();
                // At most the first two AI classes are tried, and the 12-hit limit is checked per
                // class, so one class adding up to six products can push the total past 12.
                for (int i = 0; i < clsL.Count && i < 2 && hits.Count < 12; i++)
                {
                    Dictionary<string, object> o = clsL[i] as Dictionary<string, object>;
                    if (o == null) continue;
                    double cp = WsNum(o, "p");
                    if (cp < 0.12) continue;
                    Dictionary<string, object> q = new Dictionary<string, object>(StringComparer.Ordinal);
                    q["c1"] = WsStr(o, "cat");
                    q["c2"] = WsStr(o, "sub");
                    q["es2"] = WsStr(o, "es");
                    string[] sc = null;
                    try { sc = YlkShopCat(q); } catch { sc = null; }
                    // A null result or an empty first element means no matching shop category;
                    // sc[1], when non-empty, narrows by subcategory.
                    if (sc == null || sc[0].Length == 0) continue;
                    for (int k = 0, added = 0; k < own.Count && added < 6; k++)
                    {
                        ProdLite p = own[k];
                        if (p == null || p.Gone || !YlkEq(p.Category, sc[0])) continue;
                        if (sc[1].Length > 0 && !YlkEq(p.Sub, sc[1])) continue;
                        if (hits.ContainsKey(p)) continue;
                        // Category guesses score 0.3 plus 0.2 times the class probability capped
                        // at 1, so p=0.5 gives 0.4 and p=1 gives the maximum 0.5.
                        PfAdd(hits, p, 0.3 + 0.2 * Math.Min(1d, cp), "cat");
                        added++;
                    }
                }
            }

            List<PfHit> cr = new List<PfHit>(hits.Values);
            // Sorts by rank descending, breaking ties by ascending product id so equal scores come
            // out in a stable order; the rank bonus affects order only, and the reported S stays
            // the raw score.
            cr.Sort(delegate(PfHit x, PfHit y)
            {
                int c = PfRank(y).CompareTo(PfRank(x));
                return c != 0 ? c : x.P.Id.CompareTo(y.P.Id);
            });
            if (cr.Count > 5) cr.RemoveRange(5, cr.Count - 5);

            // ---- 分桶 & 出参 ----
            double topHit = cr.Count > 0 ? cr[0].S : (yun.Count > 0 ? yun[0].Value : 0d);
            bool unsure = topHit < 0.8;
            // A clear own-vector winner overrides unsure: top own 0.75 against second 0.69 leads
            // by 0.06 and becomes sure, while a second of 0.72 leads by only 0.03 and stays
            // unsure.
            if (unsure && cr.Count > 0 && cr[0].Src == "own" && cr[0].S >= 0.72)
            {
                double second = cr.Count > 1 ? cr[1].S : 0d;
                if (cr[0].S - second >= 0.05) unsure = false;
            }

            // fid is "pf", a local yyMMddHHmmss stamp and the first six hex characters of a new
            // GUID.
            string fid = "pf" + DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 6);
            // sb builds the HTTP reply with full product JSON; ai builds a compact copy with id,
            // barcode, score and source that is stored in the record.
            StringBuilder sb = new StringBuilder(4096);
            StringBuilder ai = new StringBuilder(512);
            sb.Append("{\"ok\":true,\"mode\":\"ai\",\"fid\":").Append(JsonQuote(fid)).Append(",\"shop\":[");
            ai.Append("{\"top\":[");
            // Product fields are serialized under the same lock used for the barcode lookups.
            lock (_prodIdxLock)
            {
                for (int i = 0; i < cr.Count; i++)
                {
                    PfHit h = cr[i];
                    if (i > 0) { sb.Append(','); ai.Append(','); }
                    sb.Append("{\"s\":").Append(NumInv(Math.Round(h.S, 4))).Append(",\"src\":").Append(JsonQuote(h.Src)).Append(",\"p\":").Append(ProdLiteObjectJson(h.P)).Append('}');
                    ai.Append("{\"id\":").Append(h.P.Id.ToString(CultureInfo.InvariantCulture)).Append(",\"b\":").Append(JsonQuote(h.P.Barcode ?? "")).Append(",\"s\":").Append(NumInv(Math.Round(h.S, 4))).Append(",\"src\":").Append(JsonQuote(h.Src)).Append('}');
                }
            }
            sb.Append("],\"yun\":[");
            ai.Append("],\"yun\":[");
            for (int i = 0; i < yun.Count; i++)
            {
                if (i > 0) { sb.Append(','); ai.Append(','); }
                string side = "{\"b\":" + JsonQuote(yun[i].Key) + ",\"cos\":" + NumInv(Math.Round(yun[i].Value, 4)) + "}";
                sb.Append(side); ai.Append(side);
            }
            sb.Append("],\"cls\":[");
            ai.Append("],\"cls\":[");
            // Up to three classes are written; entries that are not objects are skipped without
            // using a slot.
            for (int i = 0, wrote = 0; i < clsL.Count && wrote < 3; i++)
            {
                Dictionary<string, object> o = clsL[i] as Dictionary<string, object>;
                if (o == null) continue;
                if (wrote > 0) { sb.Append(','); ai.Append(','); }
                string side = "{\"cat\":" + JsonQuote(WsStr(o, "cat")) + ",\"sub\":" + JsonQuote(WsStr(o, "sub"))
                    + ",\"es\":" + JsonQuote(WsStr(o, "es")) + ",\"p\":" + NumInv(Math.Round(WsNum(o, "p"), 4)) + "}";
                sb.Append(side); ai.Append(side);
                wrote++;
            }
            sb.Append("],\"unsure\":").Append(unsure ? "true" : "false")
              .Append(",\"vecN\":").Append(v.ToString(CultureInfo.InvariantCulture))
              .Append(",\"idxLeft\":").Append(idxLeft.ToString(CultureInfo.InvariantCulture)).Append('}');
            ai.Append("]}");

            // Any src other than "file" is recorded as "camera".
            string src = WsStr(body, "src") == "file" ? "file" : "camera";
            // Ticks is UTC so the 24-hour pruning below is not affected by local clock shifts; Top
            // keeps the score used for the unsure decision.
            PfRec rec = new PfRec { Fid = fid, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Ai = ai.ToString(), Top = topHit, Ticks = DateTime.UtcNow.Ticks };
            rec.In = "{\"src\":" + JsonQuote(src) + ",\"shopN\":" + cr.Count.ToString(CultureInfo.InvariantCulture)
                + ",\"yunN\":" + yun.Count.ToString(CultureInfo.InvariantCulture) + ",\"vecN\":" + v.ToString(CultureInfo.InvariantCulture) + "}";
            lock (_pfLock)
            {
                // Above 300 records, every record older than 24 hours is removed plus the first
                // 100 the enumeration yields, whatever their age.
                if (_pfRecs.Count > 300)
                {
                    long oldTicks = DateTime.UtcNow.AddHours(-24).Ticks;
                    List<string> drop = new List<string>();
                    foreach (KeyValuePair<string, PfRec> kv in _pfRecs) if (kv.Value.Ticks < oldTicks || drop.Count < 100) drop.Add(kv.Key);
                    for (int i = 0; i < drop.Count; i++) _pfRecs.Remove(drop[i]);
                }
                _pfRecs[fid] = rec;
            }
            PfRevEv(rec, req);
            if (yun.Count > 0)                                          // 本店无此码的云库行 → 后台拉图缓存
            {
                // An exception from YlkYunOn is treated as the cloud feature being off.
                bool yunOn = false; try { yunOn = YlkYunOn(); } catch { }
                if (yunOn)
                {
                    // The data directory and a separate barcode list are captured so the pool work
                    // item does not read the yun list or instance fields later.
                    string d = _dataDir;
                    List<string> bcs = new List<string>();
                    for (int i = 0; i < yun.Count; i++) bcs.Add(yun[i].Key);
                    ThreadPool.QueueUserWorkItem(delegate(object _)
                    {
                        for (int i = 0; i < bcs.Count; i++)
                        {
                            try
                            {
                                // Only barcodes without a cached image are fetched; each failure
                                // is swallowed so one bad code does not stop the rest.
                                if (!YunImg.HasCache(d, bcs[i])) YunImg.Fetch(d, bcs[i]);
                            }
                            catch { }
                        }
                    });
                }
            }
            // Each AI-answered find also nudges the index builder, which itself checks activation,
            // pause and busy state.
            PfIdxKick();
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Non-AI outcomes reply with ok true, the mode string, empty lists and unsure set, so
        /// clients can handle them like an empty result.
        /// </summary>
        private HttpRes PfMode(string mode) { return Json(200, "{\"ok\":true,\"mode\":" + JsonQuote(mode) + ",\"shop\":[],\"yun\":[],\"cls\":[],\"unsure\":true}"); }

        // 排序分：本店向量命中（≥PfYunMin）另加 PfOwnBonus。
        private static double PfRank(PfHit h)
        {
            // Own-vector hits at or above PfYunMin get PfOwnBonus added for ordering, so they can
            // outrank a slightly higher cloud or category score.
            double own = (h.Src == "own" && h.S >= PfYunMin) ? PfOwnBonus : 0d;
            return h.S + own;
        }

        private static void PfAdd(Dictionary<ProdLite, PfHit> hits, ProdLite p, double s, string src)
        {
            if (p == null || p.Gone) return;
            PfHit h;
            // A product keeps its highest score, and the source follows that score; an equal later
            // score leaves the earlier source in place.
            if (hits.TryGetValue(p, out h)) { if (s > h.S) { h.S = s; h.Src = src; } return; }
            h = new PfHit(); h.P = p; h.S = s; h.Src = src; hits[p] = h;
        }

        // 条码反查本店商品：依次试原码、13 位去前导 0、12 位补前导 0，先查条码组再查单品。
        private List<ProdLite> PfShopByCodeLocked(string b)
        {
            List<ProdLite> found = new List<ProdLite>();
            List<string> codes = new List<string>();
            codes.Add(b);
            if (b.Length == 13 && b[0] == '0') codes.Add(b.Substring(1));
            if (b.Length == 12) codes.Add("0" + b);
            for (int i = 0; i < codes.Count && found.Count == 0; i++)
            {
                List<ProdLite> grp = null;
                try { grp = BcGroupLocked(codes[i]); } catch { grp = null; }
                if (grp != null)
                {
                    for (int k = 0; k < grp.Count; k++)
                    {
                        if (grp[k] != null && !grp[k].Gone && !found.Contains(grp[k])) found.Add(grp[k]);
                    }
                }
                if (found.Count > 0) break;
                ProdLite one = null;
                try { one = FindProdLiteLocked(codes[i], null); } catch { one = null; }
                if (one != null && !one.Gone) found.Add(one);
            }
            return found;
        }

        // 本店自有图（img/xxx）对应的文件名；非本店图或文件名不安全返回 null。
        private static string PfOwnFile(ProdLite p)
        {
            // For example "img/abc.jpg?v=3" yields "abc.jpg", which is also the key used in the
            // vector map.
            string image = p.Image ?? "";
            if (!image.StartsWith("img/", StringComparison.OrdinalIgnoreCase)) return null;
            string name = image.Substring(4);
            int q = name.IndexOf('?');
            if (q >= 0) name = name.Substring(0, q);
            if (!ProductImages.SafeFileName(name)) return null;
            return name;
        }

        // AI 返回的向量 → 单位化 float[768]；维数不符或全零返回 null。
        private static float[] PfVecOf(List<object> arr)
        {
            // Scales to unit length, so a vector starting 3, 4 with the rest zero becomes 0.6,
            // 0.8, making later dot products cosines.
            if (arr == null || arr.Count != PfDim) return null;
            float[] vec = new float[PfDim];
            double sum = 0d;
            for (int i = 0; i < PfDim; i++)
            {
                vec[i] = (float)WsD(arr[i]);
                sum += (double)vec[i] * vec[i];
            }
            // A squared length at or below 1e-9 counts as zero, because normalizing it would
            // divide by almost nothing.
            if (sum <= 1e-9) return null;
            float inv = (float)(1d / Math.Sqrt(sum));
            for (int i = 0; i < PfDim; i++) vec[i] *= inv;
            return vec;
        }

        // float 向量 → int8 + scale（scale = maxAbs/127）。
        private static PfVec PfQuant(float[] v)
        {
            float max = 0f;
            for (int i = 0; i < v.Length; i++)
            {
                float a = Math.Abs(v[i]);
                if (a > max) max = a;
            }
            if (max <= 0f) return null;
            PfVec pv = new PfVec();
            // The largest magnitude maps to exactly 127; with max 0.254 the scale is 0.002, so 0.1
            // stores as 50 and the clamp only guards rounding.
            pv.Scale = max / 127f;
            pv.Q = new sbyte[v.Length];
            for (int i = 0; i < v.Length; i++)
                pv.Q[i] = (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round((double)(v[i] / pv.Scale))));
            return pv;
        }

        // int8 向量与单位化查询向量的余弦。
        private static double PfDot(PfVec v, float[] q)
        {
            // The scale cancels out: dividing the dot product by the int8 vector's own length
            // gives the cosine against the unit query, so a stored vector pointing the same way
            // scores about 1.
            if (v.Q == null || v.Q.Length != q.Length) return 0d;
            double dot = 0d, norm = 0d;
            for (int i = 0; i < q.Length; i++)
            {
                double x = v.Q[i];
                dot += x * q[i];
                norm += x * x;
            }
            // An all-zero stored vector gives 0 instead of dividing by zero.
            if (!(norm > 0d)) return 0d;
            return dot / Math.Sqrt(norm);
        }

        private void PfVecLoadLocked()
        {
            // Loads only once; after any attempt _pfVecs is non-null, so a missing or unreadable
            // file leaves an empty or partial map that is not re-read.
            if (_pfVecs != null) return;
            Dictionary<string, PfVec> map = new Dictionary<string, PfVec>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = PfVecFile();
                if (File.Exists(path))
                {
                    using (BinaryReader r = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                    {
                        // A file whose first four characters are not "PFV1" is ignored and yields
                        // an empty map.
                        if (new string(r.ReadChars(4)) == "PFV1")
                        {
                            int count = r.ReadInt32();
                            for (int i = 0; i < count; i++)
                            {
                                string name = r.ReadString();
                                PfVec pv = new PfVec();
                                pv.Size = r.ReadInt64();
                                pv.Mtime = r.ReadInt64();
                                pv.Scale = r.ReadSingle();
                                byte[] raw = r.ReadBytes(PfDim);
                                // A truncated vector ends loading; records read before it are
                                // kept.
                                if (raw.Length != PfDim) break;
                                pv.Q = new sbyte[PfDim];
                                Buffer.BlockCopy(raw, 0, pv.Q, 0, PfDim);
                                map[name] = pv;
                            }
                        }
                    }
                }
            }
            catch { }
            _pfVecs = map;
        }

        private void PfVecSave()
        {
            byte[] data;
            lock (_pfLock)
            {
                // Serializes the map inside the lock but writes the file outside it, so lookups
                // are not blocked by disk I/O.
                if (_pfVecs == null || !_pfVecDirty) return;
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
                    {
                        w.Write("PFV1".ToCharArray());
                        // The record count precedes the records, which the loader depends on to
                        // know how many to read.
                        w.Write(_pfVecs.Count);
                        foreach (KeyValuePair<string, PfVec> kv in _pfVecs)
                        {
                            w.Write(kv.Key);
                            w.Write(kv.Value.Size);
                            w.Write(kv.Value.Mtime);
                            w.Write(kv.Value.Scale);
                            byte[] raw = new byte[PfDim];
                            Buffer.BlockCopy(kv.Value.Q, 0, raw, 0, PfDim);
                            w.Write(raw);
                        }
                    }
                    data = ms.ToArray();
                }
                // Dirty is cleared before the write; a failed write or an exception sets it again
                // so a later save retries.
                _pfVecDirty = false;
            }
            try
            {
                Directory.CreateDirectory(PfDir());
                if (!WriteAtomicOk(PfVecFile(), data, true))
                {
                    lock (_pfLock) { _pfVecDirty = true; }
                }
            }
            catch
            {
                lock (_pfLock) { _pfVecDirty = true; }
            }
        }

        // 建索引的静默窗口：每小时 12~25 分与 3:00~4:20 不建；其余时段收银静默 ≥3s 才算静默。
        private static bool PfIdxQuietNow()
        {
            DateTime now = DateTime.Now;
            // Minutes 12 to 25 of every hour are never quiet.
            if (now.Minute >= 12 && now.Minute <= 25) return false;
            int mins = now.Hour * 60 + now.Minute;
            // 180 to 259 minutes past midnight covers 3:00 up to, but not including, 4:20.
            if (mins >= 180 && mins < 260) return false;
            // Outside those windows the cashier must have been idle for at least three seconds,
            // compared in ticks.
            return CashierQuietTicks() >= TimeSpan.FromSeconds(3).Ticks;
        }

        private void PfIdxStart()
        {
            // Only one timer is created; later calls do nothing.
            if (_pfIdxTimer != null) return;
            _pfIdxTimer = new Timer(delegate(object _)
            {
                try
                {
                    // The timer kicks only once the role is known and this node is not a slave; it
                    // first fires after SlvAlignEveryMs and then every 600,000 ms, which is ten
                    // minutes.
                    if (_roleKnown && HubKind() != "slave") PfIdxKick();
                }
                catch { }
            }, null, SlvAlignEveryMs, 600000);
        }

        /// <summary>
        /// Unlike the timer, this path does not wait for the role to be known; it only skips slave
        /// nodes, and all exceptions are swallowed.
        /// </summary>
        private void PfIdxKickSoon()
        {
            try
            {
                if (HubKind() != "slave") PfIdxKick();
            }
            catch { }
        }

        private void PfIdxKick()
        {
            try
            {
                // Nothing is indexed unless the settings report Active; an exception reading them
                // also stops the kick.
                if (!HaiGetSet().Active) return;
            }
            catch { return; }
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _pfIdxPauseUntil)) return;
            // If a run is already busy, the again flag asks the running thread for another pass
            // instead of starting a second thread.
            if (Interlocked.CompareExchange(ref _pfIdxBusy, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _pfIdxAgain, 1);
                return;
            }
            // The index thread is a low-priority background thread, so it does not keep the
            // process alive.
            new Thread(PfIdxRun) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "photofind-idx" }.Start();
        }

        private void PfIdxRun()
        {
            try
            {
                // At most 20 passes per thread, so constant kicks cannot keep one thread looping
                // forever.
                for (int i = 0; i < 20; i++)
                {
                    // Clearing again before each pass means only kicks that arrive during that
                    // pass cause another one.
                    Interlocked.Exchange(ref _pfIdxAgain, 0);
                    PfIdxOnce();
                    if (Interlocked.CompareExchange(ref _pfIdxAgain, 0, 0) == 0) break;
                    // A pause set during a pass ends the loop early.
                    if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _pfIdxPauseUntil)) break;
                }
            }
            catch { }
            finally
            {
                // The busy flag is released in finally, so an exception in a pass does not block
                // future kicks.
                Interlocked.Exchange(ref _pfIdxBusy, 0);
            }
        }
    }
}
