/*
 * Keeps two logs for the host and serves them over HTTP. The first is a duplicate-void log.
 * VdRecord appends one JSON line per unique key to a file. VdUnseen, VdList and VdMarkSeen report
 * against a seen cursor that is stored in a separate file and only moves forward. All of these
 * share _vdLock, and VdLoadLocked fills _vdRows, _vdKeys and _vdSeenN on first use. The second is
 * per-customer item analysis: CiNoteSale and the timer-driven CiBackfill (started by CiBoot) add
 * sales to cust-items.jsonl and to memory under _ciLock, and CiGetAna aggregates a customer's
 * sales into a cached CiAna that HandleCustInsight's GET operations read.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;
using System.Drawing.Imaging;
using System.Reflection.Emit;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace SyraLor
{
	public sealed partial class HttpHost
	{
		/// <summary>
		/// Lazy loader; the caller must hold _vdLock. Once _vdRows is set it never reloads, so the
		/// file is read at most once per process. Any read or parse failure leaves empty lists
		/// rather than throwing.
		/// </summary>
		private void VdLoadLocked()
		{
			if (_vdRows != null) { return; }
			List<string> rows = new List<string>();
			HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				string f = VdFile();
				if (File.Exists(f))
				{
					foreach (string ln in File.ReadAllLines(f, Encoding.UTF8))
					{
						// Strips a leading byte-order mark so the first line of a file saved with
						// a BOM still starts with '{'.
						string t = (ln ?? "").Trim().TrimStart('\uFEFF');
						// Blank or non-object lines, and lines with an empty "k", are dropped, so
						// each kept row has a key in _vdKeys.
						if (t.Length < 2 || t[0] != '{') { continue; }
						string k = ShopTicketSync.JsonStr(t, "k");
						if (k.Length == 0) { continue; }
						rows.Add(t); keys.Add(k);
					}
				}
			} catch { }
			int seen = 0;
			try
			{
				string sf = VdSeenFile();
				if (File.Exists(sf))
				{
					string sj = File.ReadAllText(sf, Encoding.UTF8);
					// A missing or unparsable seenN leaves seen at 0, so every loaded row counts
					// as unseen.
					int.TryParse((ShopTicketSync.JsonBare(sj, "seenN") ?? "").Trim(), NumberStyles.Integer,
						CultureInfo.InvariantCulture, out seen);
				}
			} catch { seen = 0; }
			_vdRows = rows;
			_vdKeys = keys;
			// Clamps the cursor to [0, row count]. For example, a stored seenN of 50 with only 30
			// rows loaded gives 30; a stored -4 gives 0.
			_vdSeenN = Math.Max(0, Math.Min(seen, rows.Count));
		}

		// 同一張作廢單（碼+看這單的人）形成時記一筆 —— 否則事後追只看得到最終守衛行為，
		// 「09:48 同單第二次作廢（券＋現金）」這種重複憑證一律查不到。
		private void VdRecord(string code, double amount, double used, string neu, double neuAmt,
			VdWho first, VdWho again)
		{
			// The key pairs the code with the second viewer's Uid, or with their No when Uid is
			// empty. For example, code "A1", Uid "" and No "7" give "A1|7", so the same code seen
			// again by the same person is stored only once.
			string k = code + "|" + (again.Uid.Length > 0 ? again.Uid : again.No);
			long at = VdNowMs();
			StringBuilder sb = new StringBuilder(600);
			sb.Append("{\"k\":").Append(JsonQuote(k)).Append(",\"at\":").Append(at.ToString(CultureInfo.InvariantCulture))
				.Append(",\"time\":").Append(JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)))
				.Append(",\"code\":").Append(JsonQuote(code))
				.Append(",\"amount\":").Append(LoyNum(amount)).Append(",\"used\":").Append(LoyNum(used))
				.Append(",\"neu\":").Append(JsonQuote(neu ?? "")).Append(",\"neu_amt\":").Append(LoyNum(neuAmt));
			VdWhoJson(sb, "f_", first);
			VdWhoJson(sb, "a_", again);
			sb.Append(",\"a_uid\":").Append(JsonQuote(again.Uid)).Append('}');
			// The JSON line is built before taking the lock, so the locked section only does the
			// duplicate check and the append.
			string line = sb.ToString();
			bool lockWasTaken = false;
			try
			{
				Monitor.Enter(_vdLock, ref lockWasTaken);
				VdLoadLocked();
				// A duplicate returns here, inside the try, so the lock is released but the
				// BootLog mark below is skipped.
				if (_vdKeys.Contains(k)) { return; }
				try
				{
					Directory.CreateDirectory(StoreDir());
					using (FileStream fs = new FileStream(VdFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
					{
						// UTF8Encoding(false) writes no BOM. Flush(true) pushes the line to disk
						// before the lock is released.
						byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
						fs.Write(bytes, 0, bytes.Length);
						fs.Flush(true);
					}
				}
				catch { }
				// The in-memory add runs whether or not the file write above succeeded, because
				// that write's exceptions are swallowed.
				_vdRows.Add(line);
				_vdKeys.Add(k);
			}
			finally { if (lockWasTaken) { Monitor.Exit(_vdLock); } }
			try { BootLog.Mark("[host] vale-dup " + code + " first=" + first.No + " again=" + again.No); } catch { }
		}

		// 未檢視筆數 = 紀錄總數 - 已檢視遊標（單調只增的檔 → 遊標不可能失準，資安向）。
		private int VdUnseen()
		{
			bool lockWasTaken = false;
			int u;
			try
			{
				Monitor.Enter(_vdLock, ref lockWasTaken);
				VdLoadLocked();
				// Unseen is the row count minus the cursor. For example, 12 rows and a cursor of 9
				// give 3; the Max guards against a negative result.
				u = Math.Max(0, _vdRows.Count - _vdSeenN);
			}
			finally { if (lockWasTaken) { Monitor.Exit(_vdLock); } }
			return u;
		}

		// 未檢視數夾帶在輪詢回應裡（app-state / web-touch / cust-offers 已在打，零額外往返）；
		// 非 loop（綁定瀏覽列 POST）或從機不帶 → 客戶端值 undefined → 只更新紅點、不渲染清單。
		private string VdInfoJsonPart(bool loop)
		{
			// Returns either nothing or a fragment starting with a comma, for splicing into a JSON
			// object that is already open.
			if (!loop || HubKind() == "slave") { return ""; }
			int u = 0;
			try { u = VdUnseen(); } catch { u = 0; }
			// Any failure in VdUnseen is reported as 0 rather than breaking the enclosing
			// response.
			return ",\"valeDup\":" + u.ToString(CultureInfo.InvariantCulture);
		}

		private HttpRes VdList()
		{
			StringBuilder sb = new StringBuilder(2048);
			int total, n;
			object lockObj;
			string line;
			bool lockWasTaken = false;
			lockObj = _vdLock;
			try
			{
				Monitor.Enter(lockObj, ref lockWasTaken);
				VdLoadLocked();
				total = _vdRows.Count;
				sb.Append("{\"ok\":true,\"total\":").Append(total).Append(",\"seen\":").Append(_vdSeenN).Append(",\"rows\":[");
				n = 0;
				// Walks from the newest row backwards and stops after 200 rows, so the oldest
				// entries drop out of the list while "total" still counts them.
				for (int i = total - 1, cap = 200; i >= 0 && n < cap; i--, n++)
				{
					line = _vdRows[i];
					if (n > 0) { sb.Append(','); }
					// Cuts each stored line's final '}' and appends a "new" flag. This relies on
					// every row ending in '}', which the load and record paths ensure. For
					// example, with 5 rows and seen 3, indexes 4 and 3 are new and 2 to 0 are not.
					sb.Append(line.Substring(0, line.Length - 1)).Append(",\"new\":")
						.Append((i >= _vdSeenN) ? "true" : "false").Append('}');
				}
				sb.Append("]}");
			}
			finally { if (lockWasTaken) { Monitor.Exit(lockObj); } }
			return Json(200, sb.ToString());
		}

		// 已檢視（依伺服器時間、同機 localStorage 同步）：單調只增，遊標值錯/偏（舊值）≠ 吃掉尚未看的單。
		private HttpRes VdMarkSeen(string raw)
		{
			int n;
			// Accepts n as a bare or quoted number. A missing or bad value parses to 0, which
			// never moves the cursor.
			int.TryParse((ShopTicketSync.JsonBare(raw, "n") ?? "").Trim().Trim('"'), NumberStyles.Integer,
				CultureInfo.InvariantCulture, out n);
			object lockObj;
			lockObj = _vdLock;
			string json;
			bool lockWasTaken = false;
			try
			{
				Monitor.Enter(lockObj, ref lockWasTaken);
				VdLoadLocked();
				n = Math.Min(n, _vdRows.Count); // 可收斂以常數遊標「抵銷」未檢視數的假造值，裁到紀錄總數（實況 2026-06-24: seenN=1e9 令未檢視永為 0）
				// The cursor only advances. For example, with a cursor of 4, a request for 2
				// changes nothing and replies with seen 4.
				if (n > _vdSeenN)
				{
					json = "{\"seenN\":" + n.ToString(CultureInfo.InvariantCulture) + ",\"seenAt\":" + VdNowMs().ToString(CultureInfo.InvariantCulture) + "}";
					// The file is written before the in-memory cursor is updated. On a failed
					// write the call returns 500 and _vdSeenN keeps its old value.
					if (!WriteAtomicOk(VdSeenFile(), new UTF8Encoding(false).GetBytes(json), true))
					{
						return Json(500, "{\"ok\":false,\"error\":\"write\"}");
					}
					_vdSeenN = n;
				}
				return Json(200, "{\"ok\":true,\"seen\":" + _vdSeenN + ",\"unseen\":" + Math.Max(0, _vdRows.Count - _vdSeenN) + "}");
			}
			finally { if (lockWasTaken) { Monitor.Exit(lockObj); } }
		}

		// 本機檔案位置
		private string CiItemsFile() { return IOPath.Combine(StoreDir(), "cust-items.jsonl"); }
		private string CiCouponFile() { return IOPath.Combine(StoreDir(), "cust-coupons.json"); }
		/// <summary>
		/// Thumbnails live under _dataDir, while the item and coupon files live under StoreDir().
		/// </summary>
		private string CiThumbDir() { return IOPath.Combine(_dataDir, "ci-thumbs"); }

		/// <summary>
		/// Uses the local date in yyyy-MM-dd form, so ordinal string comparison against it follows
		/// date order.
		/// </summary>
		private static string CiToday() { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

		/// <summary>
		/// Returns b minus a in whole days. For example, a three days before b gives 3. An
		/// unparsable input also returns -1, the same value as b one day before a.
		/// </summary>
		private static int CiDaysBetween(string a, string b)
		{
			DateTime d1;
			if (!DateTime.TryParseExact(a ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d1)) { return -1; }
			DateTime d2;
			if (!DateTime.TryParseExact(b ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d2)) { return -1; }
			return (int)Math.Round((d2 - d1).TotalDays);
		}

		private static string CiCatOf(ProdLite p)
		{
			string c = p != null ? ((p.Category ?? "").Trim()) : "";
			// An empty category and the literal 未分配 both map to "", which puts both in the same
			// uncategorised bucket.
			return (c.Length > 0 && c != "未分配") ? c : "";
		}

		private static string CiSubOf(ProdLite p)
		{
			// A subcategory is reported only when CiCatOf finds a category, so products without
			// one never split by sub.
			if (p == null || CiCatOf(p).Length == 0) { return ""; }
			return (p.Sub ?? "").Trim();
		}

		/// <summary>
		/// Records one sale's item lines for a customer. Sales with cid &lt;= 0, an empty uid or an
		/// empty body are ignored. A uid already known, from disk or an earlier call, is not added
		/// again.
		/// </summary>
		private void CiNoteSale(string sale, string uid, int cid, string day, bool refund)
		{
			try
			{
				if (cid <= 0 || string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(sale)) { return; }
				CiSale s = CiParseSale(sale, uid, cid, day, refund);
				if (s == null) { return; }
				bool lockWasTaken = false;
				try
				{
					Monitor.Enter(_ciLock, ref lockWasTaken);
					CiEnsureLoadedLocked();
					if (_ciUids.Contains(uid)) { return; }
					CiAddLocked(s);
					CiAppendLocked(s);
				}
				finally { if (lockWasTaken) { Monitor.Exit(_ciLock); } }
			}
			catch { /* 分析是輔助功能，絕不影響結帳 */ }
		}

		/// <summary>
		/// Converts a sale's "items" array into lines. It keeps at most 400 lines, treats a
		/// product_id of "0" or "null" as empty, and cuts the id to 24 characters and the name to
		/// ProdCodeMaxLen. As written it always returns an object, possibly with no lines.
		/// </summary>
		private static CiSale CiParseSale(string sale, string uid, int cid, string day, bool refund)
		{
			CiSale s = new CiSale();
			s.Uid = uid;
			s.Cid = cid;
			s.Day = day ?? "";
			s.Refund = refund;
			List<string> objs;
			try { objs = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sale), "items"); }
			catch { objs = new List<string>(); }
			for (int i = 0; i < objs.Count && s.Lines.Count < 400; i++)
			{
				string o = objs[i];
				RptProd ln = new RptProd();
				ln.Bc = (ShopTicketSync.JsonStr(o, "barcode") ?? "").Trim();
				string pid = (ShopTicketSync.JsonBare(o, "product_id") ?? "").Trim().Trim('"');
				ln.Id = (pid == "0" || pid == "null") ? "" : pid;
				if (ln.Id.Length > 24) { ln.Id = ln.Id.Substring(0, 24); }
				ln.Name = ShopTicketSync.JsonStr(o, "product_name") ?? "";
				if (ln.Name.Length > ProdCodeMaxLen) { ln.Name = ln.Name.Substring(0, ProdCodeMaxLen); }
				ln.Qty = LoyDbl(o, "quantity", 0.0);
				ln.Amt = LoyDbl(o, "subtotal", 0.0);
				if (refund)
				{
					// Refunds force both values negative whatever their stored sign. For example,
					// quantity 2 and subtotal 30 become -2 and -30, and a stored -2 stays -2.
					ln.Qty = -Math.Abs(ln.Qty);
					ln.Amt = -Math.Abs(ln.Amt);
				}
				// A line needs a barcode or an id to be looked up later, and lines with zero
				// quantity and zero amount add nothing to the totals.
				if (ln.Bc.Length == 0 && ln.Id.Length == 0) { continue; }
				if (ln.Qty == 0 && ln.Amt == 0) { continue; }
				s.Lines.Add(ln);
			}
			return s;
		}

		/// <summary>
		/// The caller must hold _ciLock. Bumping the per-customer version invalidates that
		/// customer's CiGetAna cache. Clearing _ciAwayKey resets whatever state is keyed on it.
		/// </summary>
		private void CiAddLocked(CiSale s)
		{
			// 同 uid 守衛已由呼叫端保證（補搬前記憶體加入、回放集合建立時去重）
			_ciUids.Add(s.Uid);
			List<CiSale> list;
			if (!_ciByCust.TryGetValue(s.Cid, out list))
			{
				list = new List<CiSale>();
				_ciByCust[s.Cid] = list;
			}
			list.Add(s);
			int v;
			_ciVer.TryGetValue(s.Cid, out v);
			_ciVer[s.Cid] = v + 1;
			_ciAwayKey = "";
		}

		/// <summary>
		/// Writes the compact persisted form (keys b, i, n, q, a), which CiEnsureLoadedLocked reads
		/// back. The trailing newline makes each sale one line.
		/// </summary>
		private static string CiSaleLine(CiSale s)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{\"uid\":").Append(JsonQuote(s.Uid)).Append(",\"cid\":").Append(s.Cid)
				.Append(",\"day\":").Append(JsonQuote(s.Day)).Append(",\"rf\":").Append(s.Refund ? "true" : "false")
				.Append(",\"it\":[");
			for (int i = 0; i < s.Lines.Count; i++)
			{
				RptProd ln = s.Lines[i];
				if (i > 0) { sb.Append(','); }
				sb.Append("{\"b\":").Append(JsonQuote(ln.Bc)).Append(",\"i\":").Append(JsonQuote(ln.Id))
					.Append(",\"n\":").Append(JsonQuote(ln.Name)).Append(",\"q\":").Append(LoyNum(ln.Qty))
					.Append(",\"a\":").Append(LoyNum(ln.Amt)).Append('}');
			}
			sb.Append("]}\n");
			return sb.ToString();
		}

		/// <summary>
		/// Append failures are swallowed, so a sale can exist in memory without being on disk.
		/// </summary>
		private void CiAppendLocked(CiSale s)
		{
			try
			{
				Directory.CreateDirectory(StoreDir());
				byte[] body = Encoding.UTF8.GetBytes(CiSaleLine(s));
				using (FileStream fs = new FileStream(CiItemsFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
				{
					fs.Write(body, 0, body.Length);
					fs.Flush(true);
				}
			}
			catch { }
		}

		/// <summary>
		/// Runs once per process even if loading fails. It skips lines under 10 characters, lines
		/// without a uid, uids already loaded and cid &lt;= 0, then loads coupons under the same
		/// lock.
		/// </summary>
		private void CiEnsureLoadedLocked()
		{
			if (_ciLoaded) { return; }
			_ciLoaded = true; // 載入失敗也設，免得每次請求都重讀
			try
			{
				string f = CiItemsFile();
				if (File.Exists(f))
				{
					using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
					{
						string raw;
						while ((raw = sr.ReadLine()) != null)
						{
							string ln = raw.Trim();
							if (ln.Length < 10 || ln[0] != '{') { continue; }
							string uid = ShopTicketSync.JsonStr(ln, "uid");
							if (uid.Length == 0 || _ciUids.Contains(uid)) { continue; }
							CiSale s = new CiSale();
							s.Uid = uid;
							s.Cid = LoyInt(ln, "cid", 0);
							if (s.Cid <= 0) { continue; }
							s.Day = ShopTicketSync.JsonStr(ln, "day");
							s.Refund = LoyBool(ln, "rf");
							// Persisted lines are restored as written, without CiParseSale's
							// filters, because they were filtered when first recorded.
							List<string> items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(ln), "it");
							for (int i = 0; i < items.Count; i++)
							{
								RptProd x = new RptProd();
								x.Bc = ShopTicketSync.JsonStr(items[i], "b");
								x.Id = ShopTicketSync.JsonStr(items[i], "i");
								x.Name = ShopTicketSync.JsonStr(items[i], "n");
								x.Qty = LoyDbl(items[i], "q", 0.0);
								x.Amt = LoyDbl(items[i], "a", 0.0);
								s.Lines.Add(x);
							}
							CiAddLocked(s);
						}
					}
				}
			}
			catch { }
			CiLoadCouponsLocked();
		}

		// 補搬：loy-sales 有、item 沒的單，去 ticket.json（記憶體近期單 + 磁碟 idx）撈品項行 → cust-items.jsonl（永久）→ 記憶體。
		// 每輪最多 3000 筆；已找回來源的單記入已試集合，下輪不再重掃。單飛，由計時器執行緒呼叫，不碰請求主路徑。
		private void CiBackfill()
		{
			// Single-flight guard: a second call while a round runs returns at once. The flag is
			// cleared in the finally block below.
			if (Interlocked.Exchange(ref _ciBackfillBusy, 1) == 1) { return; }
			ThreadPriority oldPriority = ThreadPriority.Normal;
			try
			{
				// 補搬只是慢慢追的輔助工作：降到比預設背景執行緒還低，讓路給收銀操作。
				oldPriority = Thread.CurrentThread.Priority;
				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			}
			catch { }
			try
			{
				List<string[]> work = new List<string[]>(); // uid, cid, tno, day, refund
				bool ciLocked = false;
				try
				{
					Monitor.Enter(_ciLock, ref ciLocked);
					CiEnsureLoadedLocked();
				}
				finally { if (ciLocked) { Monitor.Exit(_ciLock); } }
				ciLocked = false;
				HashSet<string> have;
				try
				{
					Monitor.Enter(_ciLock, ref ciLocked);
					// The uid snapshot lets the loyalty scan run without holding _ciLock. Sales
					// added after this point are caught by the recheck in the final locked add.
					have = new HashSet<string>(_ciUids, StringComparer.Ordinal);
				}
				finally { if (ciLocked) { Monitor.Exit(_ciLock); } }
				bool loyLocked = false;
				try
				{
					Monitor.Enter(_loyLock, ref loyLocked);
					LoyEnsureLoaded();
					// 依 _loySaleOrder 順序收集缺品項、未試過的會員單，湊滿 3000 筆即停。
					for (int i = 0; i < _loySaleOrder.Count; i++)
					{
						LoySale ls = _loySaleOrder[i];
						if (ls.Cid <= 0 || ls.Tno.Length == 0 || have.Contains(ls.Uid) || _ciTried.Contains(ls.Uid)) { continue; }
						// Each work item is a string array: uid, cid, ticket number, day, and
						// "1"/"0" for refund. Later steps index into it by position.
						work.Add(new string[] { ls.Uid, ls.Cid.ToString(CultureInfo.InvariantCulture), ls.Tno, LoyDay(ls.Time), ls.Refund ? "1" : "0" });
						if (work.Count >= 3000) { break; }
					}
				}
				finally { if (loyLocked) { Monitor.Exit(_loyLock); } }
				for (int n = 0; n < work.Count; n++)
				{
					string[] w = work[n];
					string key = ShopTicketSync.CompactTicketKey(w[2]);
					if (key.Length == 0) { continue; }
					string sale = "";
					bool lockWasTaken = false;
					try
					{
						Monitor.Enter(_liveLock, ref lockWasTaken);
						// The in-memory recent list under _liveLock is tried first. The disk index
						// is consulted only when this returns empty.
						sale = FindSaleInListOwn(_recentSalesList, key);
					}
					finally { if (lockWasTaken) { Monitor.Exit(_liveLock); } }
					if (sale.Length == 0)
					{
						string found, dum;
						bool hit = false;
						try { hit = FindSaleByTicketDiskIdx(key, out found, out dum); }
						catch { found = ""; dum = ""; }
						// A ticket missing from disk is marked tried and skipped, so later sales
						// in the round are still backfilled. While the disk index cannot be built
						// the round ends here and is retried next round.
						if (!hit && !EnsureSalesDiskIdx()) { break; }
						if (!hit) { _ciTried.Add(w[0]); continue; } // 找不到：標已試並跳過，後面的單照常補搬
						sale = found ?? "";
					}
					_ciTried.Add(w[0]);             // 來源找回即入集合：解析出的品項可能為 0 行（已刪/測試單/不完整），下輪不重掃
					if (sale.Length == 0) { continue; }
					string suid = ShopTicketSync.JsonStr(sale, "uid");
					// A found ticket whose own uid differs from the loyalty uid is skipped. Since
					// it is already in _ciTried, it is not retried in later rounds.
					if (suid.Length > 0 && suid != w[0]) { continue; }
					int cid;
					int.TryParse(w[1], out cid);
					CiSale s = CiParseSale(sale, w[0], cid, w[3], w[4] == "1");
					if (s == null) { continue; }
					bool ciWasTaken = false;
					try
					{
						Monitor.Enter(_ciLock, ref ciWasTaken);
						if (_ciUids.Contains(s.Uid)) { continue; } // 期間已被結帳掛鉤寫入：再守一次，免重複行＋版號多 bump
						CiAddLocked(s);
						CiAppendLocked(s);
					}
					finally { if (ciWasTaken) { Monitor.Exit(_ciLock); } }
				}
			}
			catch { }
			finally
			{
				// Restores the thread priority and then releases the single-flight flag, on every
				// exit path including exceptions.
				try { Thread.CurrentThread.Priority = oldPriority; } catch { }
				Interlocked.Exchange(ref _ciBackfillBusy, 0);
			}
		}

		// 啟動補搬計時器（_ciTimer 已有則不重建）：兩分鐘後首次執行，之後每 OfferWebPeriodMs 一次；
		// 補搬後若有未用且未到期的券，推 bump 讓網頁重讀。
		private void CiBoot()
		{
			try
			{
				if (_ciTimer != null) { return; }
				_ciTimer = new System.Threading.Timer(delegate(object st)
				{
					try
					{
						if (HubKind() == "slave") { return; } // 從機：只接收 bump，自己不啟補搬/推播
						CiBackfill();
						bool need = false;
						bool lockWasTaken = false;
						try
						{
							Monitor.Enter(_ciLock, ref lockWasTaken);
							CiEnsureLoadedLocked();
							string today = CiToday();
							for (int i = 0; i < _ciCoupons.Count && !need; i++)
							{
								// Until is compared as an ordinal string against CiToday(), which
								// matches date order only for zero-padded yyyy-MM-dd values. A
								// coupon is live if it is unused and Until is today or later.
								if (!_ciCoupons[i].Used && string.CompareOrdinal(_ciCoupons[i].Until, today) >= 0) { need = true; }
							}
						}
						finally { if (lockWasTaken) { Monitor.Exit(_ciLock); } }
						if (need) { LoyWebTouch(); }
					}
					catch { }
				}, null, 120000, OfferWebPeriodMs);
			}
			catch { }
		}

		/// <summary>
		/// True for any op beginning with "ci". The length check only rejects strings shorter than
		/// the prefix.
		/// </summary>
		private bool CiIsOp(string op)
		{
			return op != null && op.Length >= 2 && op.StartsWith("ci", StringComparison.Ordinal);
		}

		/// <summary>
		/// Dispatches the ci* operations. GET operations take their parameters from the query
		/// string. POST operations take a body of 1 byte to 512 KiB. Any other method gets 405, and
		/// an unknown op gets 400.
		/// </summary>
		private HttpRes HandleCustInsight(HttpReq req, string method, string op, string raw)
		{
			ThreadPriority oldPriority = ThreadPriority.Normal;
			try
			{
				oldPriority = Thread.CurrentThread.Priority;
				// 壓後台線程：分析只由網頁發起（有人看分析才會算），再被人因此拖慢本來就說不過去；
				// 收銀操作（走一般請求執行緒與掃碼特權執行緒）會搶先。
				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			}
			catch { }
			try
			{
				string qp = req != null ? req.Path : "";
				if (method == "GET")
				{
					if (op == "ci") { return Json(200, CiAnalysisJson(CiQInt(qp, "cid"))); }
					if (op == "cirec") { return Json(200, CiRecJson(CiQInt(qp, "cid"))); }
					if (op == "cicoupons") { return Json(200, CiCouponsJson(CiQInt(qp, "cid"))); }
					if (op == "ciactive") { return Json(200, CiActiveJson(CiQInt(qp, "cid"))); }
					if (op == "cicode") { return Json(200, CiCodeJson(QueryVal(qp, "code"))); }
					if (op == "ciaway") { return Json(200, CiAwayJson()); }
					if (op == "cifacets") { return Json(200, CiFacetsJson()); }
					if (op == "cidups") { return Json(200, CiDupsJson()); }
					if (op == "cipick") { return Json(200, CiPickJson(QueryVal(qp, "cat"), QueryVal(qp, "sup"), CiQInt(qp, "away"), QueryVal(qp, "spent"))); }
					return Json(400, "{\"ok\":false,\"error\":\"op\"}");
				}
				if (method != "POST") { return Json(405, "{\"ok\":false}"); }
				if (raw.Length == 0 || raw.Length > 512 * 1024) { return Json(400, "{\"ok\":false,\"error\":\"size\"}"); }
				if (op == "cimake") { return CiMake(raw); }
				if (op == "cibatch") { return CiBatch(raw); }
				if (op == "cidrop") { return CiDrop(raw); }
				if (op == "cihide") { return CiHideOne(raw); }
				if (op == "ciprint") { return CiPrint(raw); }
				return Json(400, "{\"ok\":false,\"error\":\"op\"}");
			}
			catch (Exception ex) { return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(ex.GetType().Name) + "}"); }
			finally { try { Thread.CurrentThread.Priority = oldPriority; } catch { } }
		}

		/// <summary>
		/// A missing or non-numeric parameter yields 0, which the cid-based operations receive as
		/// an ordinary value.
		/// </summary>
		private static int CiQInt(string qp, string key)
		{
			int n;
			int.TryParse((QueryVal(qp, key) ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
			return n;
		}

		/// <summary>
		/// Rebuilds the supplier maps only when the supplier file's last-write ticks or length
		/// change. A missing file is stamped 0/-1 and produces empty maps. If the rebuild throws,
		/// the old maps and stamps are kept, so the next call tries again. Callers receive the
		/// cached dictionary instances themselves.
		/// </summary>
		private void CiSupMaps(out Dictionary<string, string> byName, out Dictionary<string, string> byCode)
		{
			bool lockWasTaken = false;
			try
			{
				Monitor.Enter(_ciSupGate, ref lockWasTaken);
				try
				{
					string sp = SuppliersStoreFile();
					long ticks = 0L, bytes = -1L;
					if (File.Exists(sp))
					{
						FileInfo fi = new FileInfo(sp);
						ticks = fi.LastWriteTimeUtc.Ticks;
						bytes = fi.Length;
					}
					if (ticks != _ciSupTicks || bytes != _ciSupBytes)
					{
						Dictionary<string, string> m1 = new Dictionary<string, string>(StringComparer.Ordinal);
						Dictionary<string, string> m2 = new Dictionary<string, string>(StringComparer.Ordinal);
						if (bytes > 0) { FillSupplierCanonMaps(File.ReadAllBytes(sp), m1, m2); }
						_ciSupByName = m1;
						_ciSupByCode = m2;
						_ciSupTicks = ticks;
						_ciSupBytes = bytes;
					}
				}
				catch { }
				byName = _ciSupByName;
				byCode = _ciSupByCode;
			}
			finally { if (lockWasTaken) { Monitor.Exit(_ciSupGate); } }
		}

		private static string CiSupKey(ProdLite p, Dictionary<string, string> byName, Dictionary<string, string> byCode)
		{
			if (p == null) { return ""; }
			// When either canonical map has entries, grouping goes through CanonSupplierBucket.
			// Otherwise the raw supplier text is lowercased and used as the key.
			if (byName.Count > 0 || byCode.Count > 0) { return CanonSupplierBucket(p.Supplier, byName, byCode); }
			// 無供應商主檔可正規化時維持舊本文小寫分群（脫機/檔壞保底）；資料裡的「其他」也算未歸供應商 → 空桶。
			return IsUnassignedSupplierToken(p.Supplier) ? "" : (p.Supplier ?? "").Trim().ToLowerInvariant();
		}

		private static string CiSupDisplay(string key, ProdLite p, Dictionary<string, string> byName)
		{
			if (key.Length == 0) { return ""; }
			string canonName;
			// Prefers the canonical name for the key. It falls back to the product's own supplier
			// text, or to the key when there is no product.
			if (byName.TryGetValue(key, out canonName) && !string.IsNullOrEmpty(canonName)) { return canonName; }
			return p != null ? (p.Supplier ?? "").Trim() : key;
		}

		/// <summary>
		/// Holds _prodIdxLock for the index lookup. Any exception returns null, which callers treat
		/// as an unknown product.
		/// </summary>
		private ProdLite CiLookup(string bc, string id)
		{
			object lockObj;
			try
			{
				bool prodWasTaken = false;
				lockObj = _prodIdxLock;
				try
				{
					Monitor.Enter(lockObj, ref prodWasTaken);
					return FindProdLiteLocked(bc ?? "", id ?? "");
				}
				finally { if (prodWasTaken) { Monitor.Exit(lockObj); } }
			}
			catch { return null; }
		}

		private List<CiSale> CiSalesOf(int cid, out int ver)
		{
			List<CiSale> src;
			bool lockWasTaken = false;
			List<CiSale> copy;
			object lockObj;
			lockObj = _ciLock;
			try
			{
				Monitor.Enter(lockObj, ref lockWasTaken);
				CiEnsureLoadedLocked();
				_ciVer.TryGetValue(cid, out ver);
				// The version and a shallow copy of the list are taken under the same lock, so
				// they match. A customer with no sales gets version 0 and an empty list.
				copy = _ciByCust.TryGetValue(cid, out src) ? new List<CiSale>(src) : new List<CiSale>();
			}
			finally { if (lockWasTaken) { Monitor.Exit(lockObj); } }
			return copy;
		}

		// 商品索引版號：索引更新後，分析快取（CiGetAna）隨之失效重算。
		private string CiProdRev()
		{
			object lockObj;
			try
			{
				bool prodWasTaken = false;
				lockObj = _prodIdxLock;
				try
				{
					Monitor.Enter(lockObj, ref prodWasTaken);
					return ProdIdxRevLocked();
				}
				finally { if (prodWasTaken) { Monitor.Exit(lockObj); } }
			}
			catch { return ""; }
		}

		/// <summary>
		/// The cache hit needs the same sales version and either the same product-index revision or
		/// an entry under 10 minutes old. The rebuild runs outside _ciLock, so two threads can
		/// compute the same customer at once, and the later store wins.
		/// </summary>
		private CiAna CiGetAna(int cid)
		{
			object cacheObj, storeObj;
			int ver;
			List<CiSale> sales = CiSalesOf(cid, out ver);
			string rev = CiProdRev();
			cacheObj = _ciLock;
			lock (cacheObj)
			{
				CiAna hit;
				if (_ciAna.TryGetValue(cid, out hit) && hit.Ver == ver && (hit.Rev == rev || CiAnaFresh(hit))) { return hit; }
			}
			Dictionary<string, string> smByName, smByCode;
			CiSupMaps(out smByName, out smByCode);
			CiAna a = new CiAna();
			a.Ver = ver;
			a.Rev = rev;
			a.At = DateTime.UtcNow.Ticks;
			for (int n = 0; n < sales.Count; n++)
			{
				CiSale s = sales[n];
				bool any = false;
				for (int i = 0; i < s.Lines.Count; i++)
				{
					RptProd ln = s.Lines[i];
					ProdLite p = CiLookup(ln.Bc, ln.Id);
					// 正規化：補搬舊單用庫存現值校正條碼/編號
					string bc = (p != null && (p.Barcode ?? "").Length > 0 ? p.Barcode : ln.Bc).Trim();
					string id = p != null ? p.Id.ToString(CultureInfo.InvariantCulture) : ln.Id;
					string cat = CiCatOf(p), sub = CiSubOf(p), sup = CiSupKey(p, smByName, smByCode);
					CiAdd(a.Cat1, cat, ln.Amt);
					// The two-level category key joins category and subcategory with a tab. For
					// example, "Tea" and "" give "Tea\t".
					CiAdd(a.Cat2, cat + "\t" + sub, ln.Amt);
					CiAdd(a.Sup, sup, ln.Amt); // 供應商子群
					// 顯示名取品項自己的供應商（同 key 多 casing → 第一個見到的）
					if (!a.SupName.ContainsKey(sup)) { a.SupName[sup] = CiSupDisplay(sup, p, smByName); }
					a.Total += ln.Amt;
					if (bc.Length > 0) { a.BoughtBc.Add(bc.ToLowerInvariant()); }
					if (id.Length > 0) { a.BoughtId.Add(id); }
					// Products are keyed by lowercase barcode, or by "#" plus id when there is no
					// barcode. For example, "AB12" gives "ab12" and id 57 gives "#57".
					string key = bc.Length > 0 ? bc.ToLowerInvariant() : ("#" + id);
					CiProdAgg pa;
					if (!a.Prods.TryGetValue(key, out pa))
					{
						pa = new CiProdAgg();
						pa.Bc = bc;
						pa.Id = id;
						a.Prods[key] = pa;
					}
					// The first non-empty name wins: the catalogue name when the product is found,
					// otherwise the name stored with the sale.
					if (pa.Name.Length == 0) { pa.Name = (p != null && (p.Name ?? "").Length > 0 ? p.Name : ln.Name); }
					pa.Qty += ln.Qty;
					pa.Amt += ln.Amt;
					if (!s.Refund)
					{
						// 次數與「最近」日期只計正向銷售，避免退貨單令她「還有」而漏報
						pa.Times++;
						// Days are yyyy-MM-dd strings, so an ordinal comparison keeps the latest
						// purchase day in Last.
						if (string.CompareOrdinal(s.Day, pa.Last) > 0) { pa.Last = s.Day; }
					}
					any = true;
				}
				// ItemSales counts only non-refund sales that contributed at least one line.
				if (any && !s.Refund) { a.ItemSales++; }
			}
			bool storeWasTaken = false;
			storeObj = _ciLock;
			try
			{
				Monitor.Enter(storeObj, ref storeWasTaken);
				_ciAna[cid] = a;
			}
			finally { if (storeWasTaken) { Monitor.Exit(storeObj); } }
			return a;
		}

		/// <summary>
		/// 10 × 60 × 1000 × 10000 ticks is 6,000,000,000 ticks, which is 600 seconds (10 minutes).
		/// </summary>
		private bool CiAnaFresh(CiAna a) { return a != null && (DateTime.UtcNow.Ticks - a.At) < (10L * 60L * 1000L * 10000L); }
		/// <summary>
		/// A missing key starts from 0, so the first call stores v itself.
		/// </summary>
		private static void CiAdd(Dictionary<string, double> m, string k, double v)
		{
			double o;
			m.TryGetValue(k, out o);
			m[k] = o + v;
		}
	}
}
