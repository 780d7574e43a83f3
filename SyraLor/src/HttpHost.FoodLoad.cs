/*
 * Builds JSON replies for the claw-machine reports and lookups, and serves the restaurant food
 * API. The claw methods scan the shared in-memory _clawDocs list, filter it by type code, day and
 * machine, sum coin, prize and cost figures, and write the JSON by hand with invariant-culture
 * round-trip numbers. HandleFood checks access, industry and hub role, parses any POST body, then
 * routes on the path after /api/food/. Every food branch first runs FoodLoadLocked under
 * _foodLock, so layout, open tabs and seen uids are loaded once from the food directory. Each
 * reply carries _foodRev so clients can skip an unchanged floor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.ServiceProcess;
using System.IO.Compression;

namespace SyraLor {
public sealed partial class HttpHost {

/// <summary>
/// A day that is missing or not eight characters long falls back to today in yyyyMMdd form.
/// </summary>
HttpRes ClawTodayLocked(string day) {
if(string.IsNullOrEmpty(day) || day.Length != 8)
day = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
// bill and eur come from CS docs (coins sold and the euros paid), meter from PD docs, and prz and
// cost from JP docs.
double bill = 0, eur = 0, meter = 0, prz = 0, cost = 0;
var pr = new Dictionary<string, double[]>(StringComparer.Ordinal);
var list = new List<Dictionary<string, object>>();
foreach (var o in _clawDocs) {
if (CS(o, "day") != day) continue;
list.Add(o);
// Void docs still go into the returned docs list, but they add nothing to any total.
if (ClawVoid(o)) continue;
var t = CS(o, "t"); var mid = CS(o, "mid");
// pr holds [PD coins, JP qty, JP cost] per machine id. A slot is created the first time a machine
// id is seen, even on a CS doc, so such machines show up with zeros.
if (mid.Length > 0 && !pr.ContainsKey(mid)) pr[mid] = new double[3];
if (t == "CS") { bill += CN(o, "coins"); eur += CN(o, "eur"); }
else if (t == "PD") { meter += CN(o, "coins"); pr[mid][0] += CN(o, "coins"); }
else if (t == "JP") {
prz += CN(o, "qty"); cost += CN(o, "cost");
pr[mid][1] += CN(o, "qty"); pr[mid][2] += CN(o, "cost");
}
}
// avg = EUR per coin sold this day; fall back to the last 30 days while
// the day has no coin sale yet.
double avg = bill > 0 ? eur / bill
          : ClawAvgCoinLocked(DateTime.Now.AddDays(-30).ToString("yyyyMMdd", CultureInfo.InvariantCulture), day);
// Builds the per object by hand, keyed by machine id, with cost rounded through ClawR2.
var per = new StringBuilder();
bool first = true;
foreach (var kv in pr) {
if (!first) per.Append(',');
first = false;
per.Append(PrinterBridge.JsonQuote(kv.Key)).Append(":{\"coins\":")
.Append(kv.Value[0].ToString("R", CultureInfo.InvariantCulture))
.Append(",\"prizes\":").Append(kv.Value[1].ToString("R", CultureInfo.InvariantCulture))
.Append(",\"cost\":").Append(ClawR2(kv.Value[2]).ToString("R", CultureInfo.InvariantCulture)).Append('}');
}
// _clawDocs is walked from oldest to newest, so the reverse puts the newest first before the list
// is cut to ProdCodeMaxLen entries.
list.Reverse(); // newest first
if (list.Count > ProdCodeMaxLen) list.RemoveRange(ProdCodeMaxLen, list.Count - ProdCodeMaxLen);
// avg is rounded to four decimals. For example, 50 coins sold for 12.50 EUR gives 0.25.
return Json(200, "{\"ok\":true,\"day\":" + PrinterBridge.JsonQuote(day)
+ ",\"coinsSold\":" + bill.ToString("R", CultureInfo.InvariantCulture)
+ ",\"coinEur\":" + ClawR2(eur).ToString("R", CultureInfo.InvariantCulture)
+ ",\"machCoins\":" + meter.ToString("R", CultureInfo.InvariantCulture)
+ ",\"prizes\":" + prz.ToString("R", CultureInfo.InvariantCulture)
+ ",\"cost\":" + ClawR2(cost).ToString("R", CultureInfo.InvariantCulture)
+ ",\"avg\":" + Math.Round(avg, 4).ToString("R", CultureInfo.InvariantCulture)
+ ",\"per\":{" + per + "},\"docs\":" + ClawJ(list) + "}");
}

// Date range report over non-void docs: totals per machine, the per-day
// income/cost rows of the selected machine, its top prize product, and
// the refill/count nav counters.
HttpRes ClawReportLocked(string from, string to, string mid) {
// Missing or malformed bounds default to the current month so far: from keeps today's first six
// characters (year and month) and appends 01.
var today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
if (string.IsNullOrEmpty(from) || from.Length != 8) from = today.Substring(0, 6) + "01";
if (string.IsNullOrEmpty(to) || to.Length != 8) to = today;
// A single average over the whole range values every PD coin below, so the per-day incomes share
// one rate.
double avg = ClawAvgCoinLocked(from, to);
// per machine: coins; per day (this machine): income/cost; top prize; counts
var pm = new Dictionary<string, double[]>(StringComparer.Ordinal); // coins,qty,cost
var byDay = new SortedDictionary<string, double[]>(StringComparer.Ordinal); // income,cost
var topQty = new Dictionary<string, double>(StringComparer.Ordinal);
int refills = 0, counts = 0;
foreach (var o in _clawDocs) {
var day = CS(o, "day");
// Days are yyyyMMdd strings, so ordinal order matches date order and both bounds are inclusive.
if (string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0 || ClawVoid(o))
continue;
var t = CS(o, "t"); var m = CS(o, "mid");
// Refills count TR docs moving stock into the selected machine. This is checked before the PD/JP
// filter so that transfers are seen.
if (t == "TR" && CS(o, "to") == mid && !string.IsNullOrEmpty(mid)) refills++;
if (t != "PD" && t != "JP") continue;
// pm collects totals for every machine, not just the selected one, for the rows table.
if (!pm.ContainsKey(m)) pm[m] = new double[3];
if (t == "PD") pm[m][0] += CN(o, "coins");
else { pm[m][1] += CN(o, "qty"); pm[m][2] += CN(o, "cost"); }
// Only docs of the selected machine feed counts, the per-day rows and the prize ranking.
if (string.IsNullOrEmpty(mid) || m != mid) continue;
if (t == "PD") counts++;
if (!byDay.ContainsKey(day)) byDay[day] = new double[2];
// Daily income is collected coins times the range average. For example, 200 coins at 0.25 gives
// 50.
if (t == "PD") byDay[day][0] += CN(o, "coins") * avg; // collected x avg
else {
byDay[day][1] += CN(o, "cost");
foreach (var li in CL(o, "lines")) {
var l = li as Dictionary<string, object>;
// Prize quantities are summed per line name across all JP docs of the machine.
var pid = CS(l, "name"); topQty[pid] = (topQty.ContainsKey(pid) ? topQty[pid] : 0) + CN(l, "qty");
}
}
}
var rows = new StringBuilder();
bool f = true;
// Rows follow the order of _clawMachines. A listed machine without docs gets a zero row, and docs
// for machines not in that list produce no row.
foreach (var m in _clawMachines) {
var g = m as Dictionary<string, object>;
var mid2 = CS(g, "id");
var v = pm.ContainsKey(mid2) ? pm[mid2] : new double[3];
// cpp is floored at 1 so the division never hits zero. plays is whole games: 25 coins at cpp 2
// gives 12.
double inc = ClawR2(v[0] * avg); double cpp = Math.Max(1, CN(g, "cpp"));
if (!f) rows.Append(',');
f = false;
rows.Append("{\"mid\":").Append(PrinterBridge.JsonQuote(mid2))
.Append(",\"coins\":").Append(v[0].ToString("R", CultureInfo.InvariantCulture))
.Append(",\"income\":").Append(inc.ToString("R", CultureInfo.InvariantCulture))
.Append(",\"plays\":").Append(Math.Floor(v[0] / cpp).ToString("R", CultureInfo.InvariantCulture))
.Append(",\"prizes\":").Append(v[1].ToString("R", CultureInfo.InvariantCulture))
.Append(",\"cost\":").Append(ClawR2(v[2]).ToString("R", CultureInfo.InvariantCulture)).Append('}');
}
var days = new StringBuilder();
f = true;
// byDay is an ordinal SortedDictionary, so day rows come out in ascending date order.
foreach (var kv in byDay) {
if (!f) days.Append(',');
f = false;
days.Append("{\"day\":").Append(PrinterBridge.JsonQuote(kv.Key))
.Append(",\"income\":").Append(ClawR2(kv.Value[0]).ToString("R", CultureInfo.InvariantCulture))
.Append(",\"cost\":").Append(ClawR2(kv.Value[1]).ToString("R", CultureInfo.InvariantCulture)).Append('}');
}
var top = "";
double topV = 0;
// The strict comparison keeps the first name that reaches the maximum on ties. With no prize
// lines, top stays empty and topQty stays 0.
foreach (var kv in topQty)
if (kv.Value > topV) { topV = kv.Value; top = kv.Key; }
return Json(200, "{\"ok\":true,\"from\":" + PrinterBridge.JsonQuote(from)
+ ",\"to\":" + PrinterBridge.JsonQuote(to)
+ ",\"avg\":" + Math.Round(avg, 4).ToString("R", CultureInfo.InvariantCulture)
+ ",\"rows\":[" + rows + "],\"days\":[" + days + "]"
+ ",\"top\":" + PrinterBridge.JsonQuote(top)
+ ",\"topQty\":" + topV.ToString("R", CultureInfo.InvariantCulture)
+ ",\"refills\":" + refills.ToString(CultureInfo.InvariantCulture)
+ ",\"counts\":" + counts.ToString(CultureInfo.InvariantCulture) + "}");
}

/// <summary>
/// Prepares a count form for one machine: stock at its last PD count, movements since then, and the
/// quantity currently located there, per product.
/// </summary>
HttpRes ClawPdPrepLocked(string mid) {
var m0 = ClawMachine(mid ?? "");
if (m0 == null) return ClawErr("no_machine", null);
Dictionary<string, object> last = null;
// Scanning from the end finds the most recent PD for this machine.
for (int i = _clawDocs.Count - 1; i >= 0; i--) {
var o = _clawDocs[i];
if (CS(o, "t") == "PD" && CS(o, "mid") == mid) { last = o; break; }
}
// An empty since means the machine has never been counted, so every later doc qualifies.
var since = last != null ? CS(last, "at") : "";
var lastSot = new Dictionary<string, double>(StringComparer.Ordinal);
if (last != null) foreach (var li in CL(last, "lines")) {
var l = li as Dictionary<string, object>;
// lastSot maps product id to the cnt recorded at the last count, and is empty when there was none.
lastSot[CS(l, "pid")] = CN(l, "cnt");
}
// moves after the last count: TR in (+qty), TR out (-qty); manual JP
// are summed apart (+qty).
var mov = new Dictionary<string, double>(StringComparer.Ordinal);
var man = new Dictionary<string, double>(StringComparer.Ordinal);
foreach (var o in _clawDocs) {
// Docs stamped at or before the last count are skipped. This relies on at values sorting by time
// under ordinal comparison.
if (string.CompareOrdinal(CS(o, "at"), since) <= 0 && since.Length > 0) continue;
var t = CS(o, "t");
double sign = 0;
// A TR into this machine adds and a TR out of it subtracts. The to side is checked first, and
// transfers not touching the machine get 0 and are skipped.
if (t == "TR") sign = CS(o, "to") == mid ? 1 : (CS(o, "from") == mid ? -1 : 0);
bool man_ = t == "JP" && CS(o, "src") == "manual" && CS(o, "mid") == mid;
if (sign == 0 && !man_) continue;
foreach (var li in CL(o, "lines")) {
var l = li as Dictionary<string, object>;
var pid = CS(l, "pid");
if (man_) man[pid] = (man.ContainsKey(pid) ? man[pid] : 0) + CN(l, "qty");
else mov[pid] = (mov.ContainsKey(pid) ? mov[pid] : 0) + sign * CN(l, "qty");
}
}
// assortment: products of this machine; expect = quantity located there.
var rows = new StringBuilder();
bool f = true;
// Only products that ClawProd can resolve get a row. A product absent from the movement maps
// reports 0 for before, added and manual.
foreach (var pid in ClawMachinePids(mid)) {
var p = ClawProd(pid, "");
if (p == null) continue;
if (!f) rows.Append(',');
f = false;
rows.Append("{\"pid\":").Append(PrinterBridge.JsonQuote(pid))
.Append(",\"bc\":").Append(PrinterBridge.JsonQuote(p.Bc))
.Append(",\"name\":").Append(PrinterBridge.JsonQuote(p.Name))
.Append(",\"cost\":").Append(ClawR2(p.Cost).ToString("R", CultureInfo.InvariantCulture))
.Append(",\"before\":").Append((lastSot.ContainsKey(pid) ? lastSot[pid] : 0.0).ToString("R", CultureInfo.InvariantCulture))
.Append(",\"added\":").Append((mov.ContainsKey(pid) ? mov[pid] : 0.0).ToString("R", CultureInfo.InvariantCulture))
.Append(",\"manual\":").Append((man.ContainsKey(pid) ? man[pid] : 0.0).ToString("R", CultureInfo.InvariantCulture))
.Append(",\"expect\":").Append(ClawLocQty(pid, mid).ToString("R", CultureInfo.InvariantCulture)).Append('}');
}
// Meter readings come from the machine record itself, not from any doc.
return Json(200, "{\"ok\":true,\"mid\":" + PrinterBridge.JsonQuote(mid)
+ ",\"lastAt\":" + PrinterBridge.JsonQuote(last != null ? CS(last, "at") : "")
+ ",\"lastNo\":" + PrinterBridge.JsonQuote(last != null ? CS(last, "no") : "")
+ ",\"meterCoin\":" + CN(m0, "meterCoin").ToString("R", CultureInfo.InvariantCulture)
+ ",\"meterPrize\":" + CN(m0, "meterPrize").ToString("R", CultureInfo.InvariantCulture)
+ ",\"rows\":[" + rows + "]}");
}

HttpRes ClawDocsLocked(string t, string day, string mid) {
var list = new List<Dictionary<string, object>>();
// Walks newest first and stops at 200 matches.
for (int i = _clawDocs.Count - 1; i >= 0 && list.Count < 200; i--) {
var o = _clawDocs[i];
if (!string.IsNullOrEmpty(t) && CS(o, "t") != t) continue;
if (!string.IsNullOrEmpty(day) && CS(o, "day") != day) continue;
// Empty filters match everything. A machine filter matches a doc whose mid, to or from equals it,
// so transfers appear for both machines.
if (!string.IsNullOrEmpty(mid) && CS(o, "mid") != mid && CS(o, "to") != mid && CS(o, "from") != mid) continue;
list.Add(o);
}
return Json(200, "{\"ok\":true,\"docs\":" + ClawJ(list) + "}");
}

HttpRes ClawProdInfoLocked(string code, string id) {
var p = ClawProd(id ?? "", code ?? "");
if (p == null) return ClawErr("no_prod", null);
var loc = ClawLocOf(p.Id);
if (loc == null) loc = new Dictionary<string, object>();
// Warehouse stock is total stock minus everything placed in locations. For example, stock 30 with
// 12 located gives wh 18.
double whStock = p.Stock - ClawLocSum(p.Id);
return Json(200, "{\"ok\":true,\"p\":{\"id\":" + PrinterBridge.JsonQuote(p.Id)
+ ",\"bc\":" + PrinterBridge.JsonQuote(p.Bc)
+ ",\"name\":" + PrinterBridge.JsonQuote(p.Name)
+ ",\"z\":" + PrinterBridge.JsonQuote(p.NameZh)
+ ",\"cost\":" + ClawR2(p.Cost).ToString("R", CultureInfo.InvariantCulture)
+ ",\"price\":" + ClawR2(p.Price).ToString("R", CultureInfo.InvariantCulture)
+ ",\"stock\":" + p.Stock.ToString("R", CultureInfo.InvariantCulture)
+ ",\"wh\":" + whStock.ToString("R", CultureInfo.InvariantCulture)
+ ",\"loc\":" + ClawJ(loc) + "}}");
}
private bool FoodOn() {
// Any failure reading the license counts as not restaurant, so the API answers 404.
try { return HostLicense.Industry(_dataDir) == "restaurant"; } catch { return false; }
}
private string FoodDir() { return Path.Combine(StoreDir(), "food"); }
private HttpRes HandleFood(string path, string method, HttpReq req) {
// Checks run in order: access code, restaurant industry, then a slave hub refuses with 409.
if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
if (!FoodOn()) return Json(404, "{\"ok\":false,\"error\":\"not_food\"}");
if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
// op is the path remainder without the query, so /api/food/state?rev=5 gives state.
string op = path.Substring("/api/food/".Length);
int qi = op.IndexOf('?'); if (qi >= 0) op = op.Substring(0, qi);
Dictionary<string, object> root = null;
if (method == "POST") {
var b = req != null ? req.Body : null;
if (b == null || b.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
// Bodies over 2 MiB (2097152 bytes) are refused before parsing.
if (b.Length > 2097152) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
try { root = MiniJson.Parse(Encoding.UTF8.GetString(b)) as Dictionary<string, object>; }
catch { root = null; }
if (root == null) return Json(400, "{\"ok\":false,\"error\":\"bad_body\"}");
} else if (method != "GET") {
return Json(405, "{\"ok\":false}");
}
string qpath = req != null ? req.Path : "";
// Menu ops only hold the lock while loading; the Food7 handlers then run outside it. Their
// exceptions come back as 200 with ok false rather than 500.
if (op == "menu" || op == "menu-act" || op == "menu-file") {
lock (_foodLock) {
if (!FoodLoadLocked()) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
}
try {
if (op == "menu-file" && method == "GET") return Food7File(qpath);
if (method != "POST") return Json(405, "{\"ok\":false}");
return op == "menu" ? Food7Menu(req, root) : Food7Act(req, root);
} catch (Exception ex) {
return Json(200, "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message ?? "error") + "}");
}
}
// Printing follows the same pattern: load under the lock, then call Food6PrintLocked after
// releasing it.
if (op == "print" && method == "POST") {
lock (_foodLock) {
if (!FoodLoadLocked()) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
}
try { return Food6PrintLocked(req, root); }
catch (Exception ex) { return Json(200, "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message ?? "error") + "}"); }
}
try {
// State, day and op requests run entirely inside the lock, and any exception is logged and
// answered with 500.
lock (_foodLock) {
if (!FoodLoadLocked()) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
if (method == "GET") {
if (op == "state") return FoodStateLocked(QueryVal(qpath, "rev"));
if (op == "day") return Food5DayLocked(QueryVal(qpath, "day"));
return Json(404, "{\"ok\":false,\"error\":\"op\"}");
}
string uid = CS(root, "uid");
if (!ClawUidOk(uid)) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
// A uid already seen, whether from the logs or an earlier request, is answered as a duplicate with
// the current floor, and the op is not applied again.
if (_foodUids.Contains(uid)) return FoodReplyLocked(true, null);
if (op == "op" && CS(root, "op") == "hpclaim") {
// Change-host claim: accepted only from this host's own loopback.
if (req == null || !IsLoopbackIp(req.RemoteIp))
return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
}
if (op == "op") return FoodOpLocked(root);
return Json(404, "{\"ok\":false,\"error\":\"op\"}");
}
}
catch (Exception ex) {
try { BootLog.Mark("food " + op + " error " + ex.GetType().Name + " " + ex.Message); } catch { }
return Json(500, "{\"ok\":false,\"error\":\"server\"}");
}
}
/// <summary>
/// After the first success this returns at once. On failure _foodLoaded stays false, so the next
/// request tries the whole load again.
/// </summary>
private bool FoodLoadLocked() {
if (_foodLoaded) return true;
try {
string dir = FoodDir();
Directory.CreateDirectory(dir);
_foodLayout = ClawReadObj(Path.Combine(dir, "layout.json"));
// A missing layout, or one without a tables list, is replaced by the default and written back.
if (_foodLayout == null || MiniJson.Get(_foodLayout, "tables") as List<object> == null) {
_foodLayout = FoodDefaultLayout();
WriteAtomicOk(Path.Combine(dir, "layout.json"), Encoding.UTF8.GetBytes(ClawJ(_foodLayout)));
}
Food2Load(dir);
Food7Load(dir);
// open.json is the snapshot of open tabs. Ops logged after it
// (seq beyond the snapshot's) are replayed from the op logs of the
// previous and the current month; every logged uid is remembered
// so retried ops are recognised as duplicates.
var open = ClawReadObj(Path.Combine(dir, "open.json"));
_foodTabs = new List<Dictionary<string, object>>();
_foodSeq = 0;
if (open != null) {
_foodSeq = (long)CN(open, "seq");
foreach (var t in CL(open, "tabs")) {
var m = t as Dictionary<string, object>;
// Tabs without a tid are dropped from the snapshot.
if (m != null && CS(m, "tid").Length > 0) _foodTabs.Add(m);
}
}
_foodUids = new HashSet<string>(StringComparer.Ordinal);
var now = DateTime.Now;
// Only the previous and current month logs are read, so ops from older months are never replayed.
var months = new[] { now.AddMonths(-1).ToString("yyyyMM", CultureInfo.InvariantCulture),
now.ToString("yyyyMM", CultureInfo.InvariantCulture) };
long snap = _foodSeq;
int replayed = 0;
foreach (var ym in months) {
var file = Path.Combine(dir, "ops-" + ym + ".jsonl");
if (!File.Exists(file)) continue;
foreach (var line in File.ReadAllLines(file, Encoding.UTF8)) {
if (line.Length < 2) continue;
Dictionary<string, object> op;
try { op = MiniJson.Parse(line) as Dictionary<string, object>; } catch { op = null; }
if (op == null) continue;
string ouid = CS(op, "uid");
// Uids are recorded even for ops already inside the snapshot, so retries of those ops are still
// caught.
if (ouid.Length > 0) _foodUids.Add(ouid);
long s = (long)CN(op, "seq");
if (s <= snap) continue; // already reflected in the snapshot
string dup;
// The duplicate flag is not needed during replay.
FoodApplyLocked(op, out dup);
if (s > _foodSeq) _foodSeq = s;
replayed++;
}
}
_foodLoaded = true;
// The revision is UTC milliseconds at load time, so a reload always gives clients a new rev.
_foodRev = DateTime.UtcNow.Ticks / 10000;
if (replayed > 0) {
// Persist the recovered state so the next boot is clean.
FoodSaveOpenLocked();
WriteAtomicOk(Path.Combine(dir, "layout.json"), Encoding.UTF8.GetBytes(ClawJ(_foodLayout)));
Food2SaveCfg();
try { BootLog.Mark("food replay " + replayed); } catch { }
}
return true;
} catch (Exception ex) {
try { BootLog.Mark("food load " + ex.Message); } catch { }
return false;
}
}

/// <summary>
/// Builds three zones: salon tables 1 to 12, bar seats B1 to B8 with one seat each, and round
/// terrace tables T1 to T6. Non-bar tables seat 2 when their index is a multiple of 3 and 4
/// otherwise, so salon-3 seats 2 and salon-4 seats 4.
/// </summary>
private static Dictionary<string, object> FoodDefaultLayout() {
var zones = new List<object>();
var tables = new List<object>();
var spec = new[] { new[] { "salon", "Salón", "", "12", "T" }, new[] { "barra", "Barra", "1", "8", "B" },
new[] { "terraza", "Terraza", "", "6", "T" } };
int zi = 0;
foreach (var z in spec) {
var zo = new Dictionary<string, object>();
zo["id"] = z[0]; zo["name"] = z[1]; zo["sort"] = (double)(zi++); zo["bar"] = (z[2] == "1");
zones.Add(zo);
int n = int.Parse(z[3], CultureInfo.InvariantCulture);
for (int i = 1; i <= n; i++) {
var t = new Dictionary<string, object>();
string no = z[2] == "1" ? ("B" + i) : (z[0] == "terraza" ? ("T" + i) : i.ToString(CultureInfo.InvariantCulture));
t["id"] = z[0] + "-" + i; t["zone"] = z[0]; t["no"] = no;
t["seats"] = (double)(z[2] == "1" ? 1 : (i % 3 == 0 ? 2 : 4));
t["shape"] = z[0] == "terraza" ? "rd" : "sq"; t["sort"] = (double)i;
tables.Add(t);
}
}
var root = new Dictionary<string, object>();
root["zones"] = zones; root["tables"] = tables; root["v"] = 1.0;
return root;
}

private void FoodSaveOpenLocked() {
var o = new Dictionary<string, object>();
// seq is stored as a double so it reads back through CN as a JSON number.
o["seq"] = (double)_foodSeq; o["tabs"] = _foodTabs;
WriteAtomicOk(Path.Combine(FoodDir(), "open.json"), Encoding.UTF8.GetBytes(ClawJ(o)));
}

// state: full floor unless the client already has this rev.
private HttpRes FoodStateLocked(string sinceRev) {
long rev;
// A same reply is sent only when rev parses and equals _foodRev exactly. Anything else, including
// an empty rev, gets the full floor.
if (long.TryParse(sinceRev ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out rev)
&& rev == _foodRev)
return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + _foodRev.ToString(CultureInfo.InvariantCulture) + "}");
return FoodReplyLocked(false, null);
}

private HttpRes FoodReplyLocked(bool dup, Dictionary<string, object> extra) {
// Sends the whole floor state on every call: layout, tabs, cfg and dishes, plus rev and the local
// time.
var sb = new StringBuilder();
sb.Append("{\"ok\":true");
if (dup) sb.Append(",\"dup\":true");
sb.Append(",\"rev\":").Append(_foodRev.ToString(CultureInfo.InvariantCulture));
sb.Append(",\"now\":").Append(PrinterBridge.JsonQuote(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
sb.Append(",\"layout\":").Append(ClawJ(_foodLayout));
sb.Append(",\"tabs\":").Append(ClawJ(_foodTabs));
sb.Append(",\"cfg\":").Append(ClawJ(_foodCfg));
sb.Append(",\"dishes\":").Append(ClawJ(_foodDishes));
sb.Append(",\"hostPrint\":true");
// Extra entries are appended after the fixed keys, each serialised with ClawJ.
if (extra != null) foreach (var kv in extra)
sb.Append(',').Append(PrinterBridge.JsonQuote(kv.Key)).Append(':').Append(ClawJ(kv.Value));
sb.Append('}');
return Json(200, sb.ToString());
}
}
}
