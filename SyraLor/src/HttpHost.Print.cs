/*
 * Handles the printing endpoints of the local HTTP host and the pushes of sales data between hub
 * devices. Slave devices forward their own recent sales and held POST bodies to the master's
 * /api/ingest. A non-slave host fans ingest bodies out to its LAN peers on thread-pool threads.
 * Ticket, phone-document and label requests are checked by scanning the JSON text, then either
 * queued for the admin window, which prints when it polls, or sent straight to the printer bridge.
 * A slave asks the master's /api/peer-check whether a device and code are paired, and caches each
 * reachable answer in a small map under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary> Slave side: forwards this device's own recent sales (made after binding) to the master. </summary>
        private void PushRecentToMaster(byte[] shop) {
            // A shop buffer under 30 bytes counts as no data, and a missing master host also ends
            // the push before any work.
            if (shop == null || shop.Length < 30) return;
            string mh = _masterHost;
            if (String.IsNullOrEmpty(mh)) return;
            // only a slave pushes its own sales up to the master.
            if (HubKind() != "slave") return;
            List<string> keep = new List<string>();
            // Of the 12 most recent sales, only those whose origin_device is this device and that
            // were created at or after the bind time are kept; an unset device id keeps nothing. A
            // sale without created_ms parses as 0, so it is dropped whenever a bind time is set,
            // and a bind time of 0 turns the time filter off.
            List<string> all = ShopTicketSync.RecentSalesList(shop, 12); var deviceId = _deviceId ?? ""; long bindAt_=BindAtMs(); foreach (string it in all) { if(deviceId.Length==0 || ShopTicketSync.JsonStr(it, "origin_device") != deviceId) continue; long cms_;long.TryParse(ShopTicketSync.JsonBare(it,"created_ms"),out cms_); if(bindAt_>0 && cms_<bindAt_) continue; keep.Add(it); }
            if (keep.Count == 0) return;
            string kind = "pc";
            string payload = ShopTicketSync.RecentSalesJsonFromList(keep, 12, 0);
            // A rebuilt payload that reports a zero count is not sent either.
            if (payload.IndexOf("\"n\":0", StringComparison.Ordinal) >= 0) return;
            string b = mh;
            if (b.IndexOf("://", StringComparison.Ordinal) < 0) b = "http://" + b;
            b = b.TrimEnd('/') + "/api/ingest?k="
                + Uri.EscapeDataString(PeerAccessCode()) + "&d=" + Uri.EscapeDataString(_deviceId ?? "")
                + "&kind=" + kind;
            // The peer access code goes both into the query string and to FetchRemoteJson, and the
            // reply is not examined.
            FetchRemoteJson("POST", b, payload, PeerAccessCode(), _deviceId, kind, "");
        }

        /// <summary> Push ingest body to every known LAN peer. Skips skipIp, loopback and peers without a push token. </summary>
        private void PushIngestToPeers(string payload, string skipIp)
        {
            // SLAVE never pushes to peers.
            if (HubKind() == "slave") return;
            // Empty bodies and bodies under 8 characters are not forwarded.
            if (string.IsNullOrEmpty(payload) || payload.Length < 8) return;
            // The body is stamped once, before the fan-out, so every peer receives the same string
            // captured by the worker closures.
            payload = CodeStockStampPayload(payload);
            List<string> targets = new List<string>();
            // Targets are collected under _peerLock after pruning, and the lock is released before
            // any network call so slow peers never hold it.
            lock (_peerLock)
            {
                PrunePeersLocked();
                for (int i = 0; i < _peers.Count; i++)
                {
                    string ip = _peers[i][0];
                    if (string.IsNullOrEmpty(ip)) continue;
                    // Loopback entries point back at this host, and skipIp lets the caller exclude
                    // one address; duplicates are dropped so each IP gets one push.
                    if (ip == "127.0.0.1" || ip == "::1") continue;
                    if (!string.IsNullOrEmpty(skipIp) && ip == skipIp) continue;
                    if (!targets.Contains(ip)) targets.Add(ip);
                }
            }
            if (targets.Count == 0) return;
            // Device id and port are copied into locals, so the queued work items use the values
            // from this call.
            string device = _deviceId ?? "";
            int port = Port;
            for (int t = 0; t < targets.Count; t++)
            {
                // Each peer gets its own thread-pool item, so pushes run in parallel and this
                // method returns without waiting for replies.
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    // Any exception is swallowed so that one failing peer cannot end a pool thread
                    // or affect the other peers.
                    try
                    {
                        string ip = state as string;
                        if (string.IsNullOrEmpty(ip)) return;
                        // The push token is looked up per IP and serves as both the k query value
                        // and the access code passed to FetchRemoteJson.
                        string tk = PushTokForIp(ip);
                        if (tk.Length == 0) return; // peer never paired with this master.
                        string url = "http://" + ip + ":" + port + "/api/ingest?k="
                            + Uri.EscapeDataString(tk) + "&d=" + Uri.EscapeDataString(device) + "&kind=pc";
                        string r = FetchRemoteJson("POST", url, payload, tk, device, "pc", "", MainPortWaitMs);
                        // When NotePushRefused returns true, no retry is made. Otherwise a missing
                        // reply, or one without "ok":true, gets exactly one retry after 300 ms,
                        // and that result also goes through NotePushRefused.
                        if (NotePushRefused(ip, r)) return;
                        if (string.IsNullOrEmpty(r) || r.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                        { Thread.Sleep(300); r = FetchRemoteJson("POST", url, payload, tk, device, "pc", "", MainPortWaitMs); NotePushRefused(ip, r); }
                    }
                    catch { }
                }, targets[t]);
            }
        }

        /// <summary> Slave-only: forward each accepted POST body to the master while the held marker file exists. </summary>
        private void PushHeldToMaster(string payload)
        {
            // Runs only on a slave, only for bodies of at least 8 characters, and only while
            // held-from-host.txt exists under store. The file is checked on every call, so
            // creating or deleting it switches forwarding on or off.
            if (HubKind() != "slave") return;
            if (string.IsNullOrEmpty(payload) || payload.Length < 8) return;
            // A file-system error while checking the marker counts as no marker.
            try
            {
                if (!File.Exists(Path.Combine(_dataDir, "store", "held-from-host.txt"))) return;
            }
            catch { return; }
            string mh = _masterHost;
            if (string.IsNullOrEmpty(mh)) return;
            // The URL is built as in PushRecentToMaster, but this call passes an explicit 4000 ms
            // timeout; the reply is ignored.
            string b = mh;
            if (b.IndexOf("://", StringComparison.Ordinal) < 0) b = "http://" + b;
            b = b.TrimEnd('/') + "/api/ingest?k="
                + Uri.EscapeDataString(PeerAccessCode()) + "&d=" + Uri.EscapeDataString(_deviceId ?? "")
                + "&kind=pc";
            FetchRemoteJson("POST", b, payload, PeerAccessCode(), _deviceId, "pc", "", 4000);
        }

        /// <summary> Strip huge base64 image blobs from catalog/customer JSON before disk persist.
        /// Keeps thumbs readable (<=240 chars). </summary>
        internal static string StripHugeAvatars(string json)
        {
            // Copies json into sb and replaces any "avatar" string value longer than 240
            // characters with an empty string; i marks the start of the next slice not yet copied.
            // A 5000-character base64 value becomes "avatar":"", while a 100-character value is
            // copied unchanged.
            StringBuilder sb = new StringBuilder(json.Length);
            int i = 0;
            while (i < json.Length)
            {
                // The key match ignores case, so "Avatar" is handled the same way.
                int q = json.IndexOf("\"avatar\"", i, StringComparison.OrdinalIgnoreCase);
                if (q < 0)
                {
                    sb.Append(json, i, json.Length - i);
                    break;
                }
                // When no colon follows the key, the rest is copied verbatim and scanning stops.
                int c = json.IndexOf(':', q + "\"avatar\"".Length);
                if (c < 0)
                {
                    sb.Append(json, i, json.Length - i);
                    break;
                }
                int v = c + 1;
                while (v < json.Length && (json[v] == ' ' || json[v] == '\t' || json[v] == '\r' || json[v] == '\n')) v++;
                // A value that is not a string (null, a number, an object) is left intact:
                // everything up to it is copied and scanning resumes there.
                if (v >= json.Length || json[v] != '"')
                {
                    sb.Append(json, i, v - i);
                    i = v;
                    continue;
                }
                // s is the first character inside the quotes, and e stops on the closing quote. A
                // backslash skips the next character, so an escaped quote does not end the value
                // early.
                int s = v + 1;
                int e = s;
                bool esc = false;
                while (e < json.Length)
                {
                    char ch = json[e];
                    if (esc) { esc = false; e++; continue; }
                    if (ch == '\\') { esc = true; e++; continue; }
                    if (ch == '"') break;
                    e++;
                }
                // Text before the key is always copied. The replacement writes the key in lower
                // case, so a long value under "Avatar" also loses the original casing and any
                // spaces around the colon.
                sb.Append(json, i, q - i);
                // The length measured is that of the raw escaped text, so escape sequences count
                // toward the 240 limit.
                if (e - s > 240)
                    sb.Append("\"avatar\":\"\"");
                else
                    sb.Append(json, q, (e < json.Length ? e + 1 : e) - q);
                // For an unterminated string, e sits at the end of the text: a short value is
                // copied to the end, and the loop then finishes.
                i = (e < json.Length ? e + 1 : e);
            }
            return sb.ToString();
        }


        // Print peer check: asks the master's /api/peer-check whether a device/code pair is paired.
        // Answers honestly (ok:false / paired:false) so a slave that cannot reach the master
        // treats the printer as absent rather than guessing.
        private static long PrintPeerNowMs()
        {
            // Returns milliseconds from UTC ticks (10000 ticks per ms); only comparisons between
            // values from this method matter, as in the cache expiry.
            return DateTime.UtcNow.Ticks / 10000L;
        }
        private string MasterBaseForPrintPeer()
        {
            string b = (_masterHost ?? "").Trim();
            b = b.Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            int slash = b.IndexOf('/');
            if (slash >= 0) b = b.Substring(0, slash);
            if (b.Length == 0) return "";
            // A host containing any colon is taken to carry its own port, so "host:9000" is kept
            // as is.
            if (b.IndexOf(':') < 0) b += ":18765";
            return "http://" + b;
        }
        private bool SlavePrintPeerOk(string device, string code)
        {
            // Overload for callers that do not need to tell an unreachable master apart from a
            // refusal.
            bool down;
            return SlavePrintPeerOk(device, code, out down);
        }
        // hostDown: the master was unreachable. Callers should then retry rather than treat the slot as gone for good.
        private bool SlavePrintPeerOk(string device, string code, out bool hostDown)
        {
            // A blank device or code is a plain refusal with hostDown false, so callers are not
            // told to retry it.
            hostDown = false;
            device = (device ?? "").Trim();
            code = (code ?? "").Trim();
            if (device.Length == 0 || code.Length == 0) return false;
            // The cache key joins device and code with a newline; each entry holds {expiry ms, 1
            // if paired else 0}.
            string ckey = device + "\n" + code;
            long now = PrintPeerNowMs();
            lock (_printPeerLock)
            {
                long[] hit;
                // An unexpired entry answers without a network call and leaves hostDown false,
                // even if the master has since become unreachable.
                if (_printPeerSeen.TryGetValue(ckey, out hit) && hit != null && hit[0] > now) return hit[1] == 1;
            }
            string mb = MasterBaseForPrintPeer();
            // No configured master is reported as host down.
            if (mb.Length == 0) { hostDown = true; return false; }
            string url = mb + "/api/peer-check?dev=" + Uri.EscapeDataString(device)
                + "&pk=" + Uri.EscapeDataString(code);
            string r = "";
            try
            {
                // Uses a 2500 ms timeout; a throw is treated the same as an empty reply.
                r = FetchRemoteJson("GET", url, "", PeerAccessCode(), _deviceId, "pc", "", 2500);
            }
            catch { r = ""; }
            // Reachable means the reply contains "ok":true, and paired also needs "paired":true.
            // Any reply without "ok":true counts as host down and is not cached, so the next call
            // asks again.
            bool reachable = !string.IsNullOrEmpty(r) && r.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
            bool paired = reachable && r.IndexOf("\"paired\":true", StringComparison.Ordinal) >= 0;
            hostDown = !reachable;
            if (reachable)
            {
                // limited cache: a refusal is short-lived, a confirmation is kept longer.
                lock (_printPeerLock)
                {
                    // Past 200 entries the whole map is cleared instead of evicting single
                    // entries. A confirmation lives 600000 ms (10 minutes) and a refusal 15000 ms
                    // (15 seconds), so a newly paired device is seen within 15 seconds.
                    if (_printPeerSeen.Count > 200) _printPeerSeen.Clear();
                    _printPeerSeen[ckey] = new long[] { now + (paired ? 600000L : 15000L), paired ? 1L : 0L };
                }
            }
            // Logging failures are ignored so they cannot change the result.
            try { BootLog.Mark("print peer check " + device + " -> " + (reachable ? (paired ? "paired" : "refused") : "host unreachable")); } catch { }
            return paired;
        }

        // Master side of the print peer check.
        private HttpRes HandlePeerCheck(HttpReq req, string callerDevice, string callerKind)
        {
            // Only a non-slave host answers, and only to callers that pass AllowDb.
            if (HubKind() == "slave") return Json(403, "{\"ok\":false,\"error\":\"not_master\"}");
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            // A loopback caller is this very PC, so it is allowed; remote callers must be paired pc peers.
            bool local = (req != null && IsLoopbackIp(req.RemoteIp));
            if (!local)
            {
                if (NormalizeKind(callerKind) != "pc" || IsBlocked(req, callerDevice) || !KeyPaired(req))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            // dev and pk come from the query string. A blank value in either leaves paired false
            // while the reply still says ok:true, which the slave reads as a reachable master
            // refusing the pair.
            string path = req != null ? req.Path : "";
            string dev = (QueryVal(path, "dev") ?? "").Trim();
            string pk = (QueryVal(path, "pk") ?? "").Trim();
            bool paired = false;
            DevKey rec = (dev.Length > 0 && pk.Length > 0) ? KeyRecOfRaw(pk) : null;
            // Paired requires a key record for pk whose Dev equals the asked device and whose Term
            // is not "master". The device must also be absent from _blocked, which is read under
            // _peerLock.
            if (rec != null && rec.Dev == dev && rec.Term != "master")
            {
                lock (_peerLock) { paired = _blocked.IndexOf(dev) < 0; }
            }
            return Json(200, "{\"ok\":true,\"paired\":" + (paired ? "true" : "false") + "}");
        }

        /// <summary>
        /// Thin pass-throughs to the printer bridge; each returns the bridge's JSON string
        /// unchanged.
        /// </summary>
        public string PrintersJson() { return _printers.ListJson(); }
        public string PairPrinterJson(string name) { return _printers.PairJson(name); }
        public string PrintNowJson(string printer, string text, string image, string paper) { return _printers.PrintJson(printer, text, image, paper); }
        public string PrintNowJson(string printer, string text, string image, string paper, string pt) { return _printers.PrintJson(printer, text, image, paper, pt); }

        // Prepends "_printToken" to a JSON object so the caller can match the print job.
        private static string WithPrintToken(string json, string token)
        {
            // With token t, {"a":1} becomes {"_printToken":"t","a":1} and {} becomes
            // {"_printToken":"t"}. Input that is not an object, or a blank token, returns the json
            // exactly as passed, untrimmed.
            string t = (json ?? "").Trim();
            if (t.Length < 2 || t[0] != '{' || String.IsNullOrEmpty(token)) return json;
            string rest = t.Substring(1).TrimStart();
            return "{\"_printToken\":" + JsonQuote(token) + (rest.StartsWith("}") ? "" : ",") + rest;
        }
        public string KickDrawerJson(string printer) { return _printers.KickDrawerJson(printer); }

        /// <summary> Prints a cashier ticket posted over HTTP; phone documents are routed to the UI print queue. </summary>
        private HttpRes HandlePrintTicket(HttpReq req)
        {
            // Checks run in order: non-empty body, at most 524288 bytes, printer not blocked, then
            // phone document, then cashier ticket. A block reason is reported with status 200 and
            // ok:false.
            byte[] body = req != null ? req.Body : null;
            if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (body.Length > 524288) return Json(400, "{\"ok\":false,\"error\":\"too large\"}");
            string raw = Encoding.UTF8.GetString(body);
            string block = _printers.TicketBlockReason();
            if (block.Length > 0) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(block) + "}");

            // A body naming a known printDoc kind goes to the UI queue and never reaches the
            // ticket checks.
            string pdoc = PhonePrintDocKind(raw);
            if (pdoc.Length > 0) return HandlePrintPhoneDoc(raw, pdoc);

            string sale = ExtractSaleJson(raw);
            if (!IsCashierTicketJson(sale)) return Json(400, "{\"ok\":false,\"error\":\"not a ticket\"}");
            // Sales recognised as web sales get ok:false instead of a print.
            if (ShopTicketSync.IsWebSale(sale)) return Json(200, "{\"ok\":false,\"error\":\"web_no_print\"}");
            return PrintTicketOnce(SnPrintHostNo(sale));
        }

        // Queued phone document kinds; validate envelope shape so junk bodies cannot share this route.
        private static string PhonePrintDocKind(string raw)
        {
            // Only the five listed kinds are accepted. Anything else, including a missing
            // printDoc, returns "" and falls through to ticket handling.
            if (string.IsNullOrEmpty(raw) || raw.IndexOf("\"printDoc\"", StringComparison.Ordinal) < 0) return "";
            string d = PrinterBridge.JsonStr(raw, "printDoc");
            if (d == "dayclose" || d == "voucher" || d == "invoice") return d;
            if (d == "vreturn" || d == "outbound") return d;
            return "";
        }

        /// <summary> Day-close / voucher / invoice documents inside {printDoc,docJson}.
        /// Queued to the UI print path; answers with a watch id. </summary>
        private HttpRes HandlePrintPhoneDoc(string raw, string doc)
        {
            // Both the outer body and the docJson string must be brace-delimited; the inner JSON
            // is quoted again into the job and not parsed.
            string t = (raw ?? "").Trim();
            if (!t.StartsWith("{") || !t.EndsWith("}")) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string inner = (PrinterBridge.JsonStr(t, "docJson") ?? "").Trim();
            if (inner.Length < 2 || !inner.StartsWith("{") || !inner.EndsWith("}")) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // Without a recently polling UI the request fails at once instead of queueing a job.
            if (!UiRecentlyPolled()) return Json(200, "{\"ok\":false,\"error\":\"no window\"}");
            // The watch id becomes the job's _printToken and is also returned to the caller, so
            // the two can be matched.
            string watchId = PrinterGuard.NewWatchId();
            // HTTP replies after queueing; the UI prints when it picks up the job.
            QueueUiPrint("{\"kind\":\"phonedoc\",\"_printToken\":" + JsonQuote(watchId) + ",\"doc\":" + JsonQuote(doc) + ",\"docJson\":" + JsonQuote(inner) + "}");
            return Json(200, "{\"ok\":true,\"watch\":" + JsonQuote(watchId) + "}");
        }
        // Label print: queued to the UI when a window is polling, otherwise printed directly
        // as text and the printer's own verdict is returned.
        private HttpRes HandlePrintLabel(HttpReq req)
        {
            byte[] body = req != null ? req.Body : null;
            if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // A label is small; reject anything large rather than parse it.
            if (body.Length > 65536) return Json(400, "{\"ok\":false,\"error\":\"too large\"}");
            string raw = Encoding.UTF8.GetString(body);
            // The product comes from a {"product":{...}} envelope or from the whole body, and it
            // needs a name or a barcode.
            string product = ExtractProductJson(raw);
            if (product.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string nm = PrinterBridge.JsonStr(product, "name");
            string bc = PrinterBridge.JsonStr(product, "barcode");
            if (nm.Length == 0 && bc.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // Block reasons are checked before either path, so a blocked printer refuses even when
            // a window could queue the job.
            string block = _printers.LabelBlockReason();
            if (block.Length > 0) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(block) + "}");
            int style = LabelStyleFromJson(raw);
            // Produces, for example, "style":2,"layout":"a","product":{...}; only whitelisted
            // extras appear before the raw product object.
            string layout = "\"style\":" + style + LabelLayoutExtra(raw) + ",\"product\":" + product;
            // Preferred path: through the admin window.
            if (UiRecentlyPolled())
            {
                // This reply only confirms the queueing, not the print itself.
                QueueUiPrint("{\"kind\":\"label\"," + layout + "}");
                return Json(200, "{\"ok\":true}");
            }
            // No window is polling: print directly and return its verdict.
            if (!_printers.HasPrinter()) return Json(200, "{\"ok\":false,\"error\":\"no printer\"}");
            string text = LabelProductText(product, style);
            string pipe;
            // Direct printing uses the default printer (empty name) on ticket paper; a throw from
            // the bridge is reported as host not ready.
            try { pipe = _printers.PrintJson("", text, "", "ticket"); }
            catch { return Json(200, "{\"ok\":false,\"error\":\"host not ready\"}"); }
            // An empty bridge reply is taken as success.
            if (string.IsNullOrEmpty(pipe)) pipe = "{\"ok\":true}";
            return Json(200, pipe);
        }

        /// <summary> {"product":{...}} envelope, or a bare {...} body as product JSON. </summary>
        private static string ExtractProductJson(string raw)
        {
            // The first "product" object found anywhere, matched without regard to case, is used.
            // Otherwise a body that starts with { and ends with } is used as is, without parsing.
            if (string.IsNullOrEmpty(raw)) return "";
            string p = ExtractJsonObject(raw, "product");
            if (p.Length > 0) return p;
            string t = raw.Trim();
            if (t.StartsWith("{") && t.EndsWith("}")) return t;
            return "";
        }

        /// <summary> Label style 0..3; missing/invalid style is the default 0. </summary>
        private static int LabelStyleFromJson(string json)
        {
            // Reads the first "style" key that is followed by a colon, and the digits may be
            // quoted. "style":2 and "style":"2" give 2, while "style":7 and "style":-1 give 0.
            if (string.IsNullOrEmpty(json)) return 0;
            string key = "\"style\"";
            int from = 0;
            while (from >= 0 && from < json.Length)
            {
                from = json.IndexOf(key, from, StringComparison.OrdinalIgnoreCase);
                if (from < 0) return 0;
                int col = from + key.Length;
                while (col < json.Length && (json[col] == ' ' || json[col] == '\t' || json[col] == '\r' || json[col] == '\n')) col++;
                // A "style" occurrence with no colon after it, such as inside a string value, is
                // skipped and the search continues past it.
                if (col < json.Length && json[col] == ':')
                {
                    int start = col + 1;
                    while (start < json.Length && (json[start] == ' ' || json[start] == '\t' || json[start] == '\r' || json[start] == '\n')) start++;
                    // Only the opening quote is skipped, and the scan stops at the first
                    // non-digit, so "style":"2x" still gives 2.
                    if (start < json.Length && json[start] == '"') start++;
                    int end = start;
                    while (end < json.Length && json[end] >= '0' && json[end] <= '9') end++;
                    if (end <= start) return 0;
                    int v;
                    if (!int.TryParse(json.Substring(start, end - start), out v)) return 0;
                    if (v < 0 || v > 3) return 0;
                    return v;
                }
                from += key.Length;
            }
            return 0;
        }

        /// <summary> Plain-text label for direct printing:
        ///  0 = name and price
        ///  3 = barcode, name, price
        ///  other = name, price, barcode </summary>
        private static string LabelProductText(string product, int style)
        {
            // Line order depends on style: style 3 puts the barcode first, style 0 leaves it out,
            // and every other style puts it last. A style-3 label without a barcode prints only
            // name and price.
            StringBuilder sb = new StringBuilder();
            string nm = PrinterBridge.JsonStr(product, "name");
            string bc = PrinterBridge.JsonStr(product, "barcode");
            string price = JsonBareOrStr(product, "price");
            if (style == 3 && bc.Length > 0) sb.AppendLine(bc);
            if (nm.Length > 0) sb.AppendLine(nm);
            if (price.Length > 0)
            {
                double pv;
                // A parseable price prints as € with two decimals, so 3.5 becomes €3.50. An
                // unparseable price prints as given, with € prepended unless it already contains
                // one.
                if (Double.TryParse(price, NumberStyles.Any, CultureInfo.InvariantCulture, out pv))
                    sb.AppendLine(("€" + pv.ToString("0.00", CultureInfo.InvariantCulture)));
                else if (price.IndexOf('€') >= 0) sb.AppendLine(price);
                else sb.AppendLine("€" + price);
            }
            switch (style)
            {
                case 0:
                    break;
                case 3:
                    break;
                default:
                    if (bc.Length > 0) sb.AppendLine(bc);
                    break;
            }
            return sb.ToString();
        }

        /// <summary> Plain ASCII print of a saved ticket. </summary>
        private string SaleTicketText(string sale)
        {
            // Lines are built in this order: header and ticket number, one name line and one
            // amount line per item, promo lines, then the total with an IVA breakdown.
            StringBuilder sb = new StringBuilder();
            CultureInfo inv = CultureInfo.InvariantCulture;
            string tn = PrinterBridge.JsonStr(sale, "ticket_number");
            if (tn.Length == 0) tn = JsonBareOrStr(sale, "ticket_number");
            // A doc_type of "return" marks a return, whose subtotals and total print as negative
            // amounts.
            bool retN = String.Equals(PrinterBridge.JsonStr(sale, "doc_type"), "return", StringComparison.OrdinalIgnoreCase);
            sb.AppendLine("SYRALOR");
            if (tn.Length > 0) sb.AppendLine(tn);
            sb.AppendLine("----------------");
            // IVA breakdown rows plus one token per item line.
            List<string> sTok = new List<string>();
            List<SmIva.Row> sRows = null;
            // SmIva.FromSale receives the rate rounded to a whole percent and fills sTok in item
            // order. If it throws, sRows stays null and the single-rate split below is used.
            try { sRows = SmIva.FromSale(sale, (int)Math.Round(PrintIvaRate()), sTok); }
            catch { sRows = null; }
            try
            {
                // An exception anywhere in the item section abandons the remaining item lines, but
                // the total block is still printed.
                List<string> lines = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sale), "items");
                for (int i = 0; i < lines.Count; i++)
                {
                    string it = lines[i];
                    // The name falls back through product_name_es, product_name, name and title;
                    // an item with none of them prints no name line.
                    string name = ShopTicketSync.JsonStr(it, "product_name_es");
                    if (name.Length == 0) name = ShopTicketSync.JsonStr(it, "product_name");
                    if (name.Length == 0) name = ShopTicketSync.JsonStr(it, "name");
                    if (name.Length == 0) name = ShopTicketSync.JsonStr(it, "title");
                    string qty = PrintItemField(it, "quantity", "qty");
                    string unit = PrintItemField(it, "unit_price", "price");
                    string sub = PrintItemField(it, "subtotal", "");
                    if (name.Length > 0) sb.AppendLine(name);
                    if (qty.Length > 0 || unit.Length > 0 || sub.Length > 0)
                    {
                        // When PrintSmLine returns null, the line is "  qty x unit" plus the
                        // subtotal when present, for example "  2 x 1.50 EUR  3.00 EUR".
                        string sm = PrintSmLine(it, qty, unit, sub, retN, inv);
                        if (sm == null)
                        {
                            sm = "  " + qty + " x " + PrintMoneyText(unit, false, inv);
                            if (sub.Length > 0) sm = sm + "  " + PrintMoneyText(sub, retN, inv);
                        }
                        // The token for item i is appended only when the breakdown exists and has
                        // a non-empty token at that index, which keeps tokens aligned with items.
                        if (sRows != null && i < sTok.Count && sTok[i].Length > 0) sm = sm + " " + sTok[i];
                        sb.AppendLine(sm);
                    }
                }
                PrintSmPromoLines(sb, lines, inv);
            }
            catch { }
            // An unparseable or infinite total is printed verbatim after "TOTAL".
            string total = ShopTicketSync.JsonBare(sale, "total");
            if (total.Length == 0) total = JsonBareOrStr(sale, "total");
            sb.AppendLine("----------------");
            if (total.Length > 0)
            {
                double tv;
                if (double.TryParse(total.Trim().Trim('"'), NumberStyles.Any, inv, out tv)
                    && !double.IsNaN(tv) && !double.IsInfinity(tv))
                {
                    // A return total is forced negative whatever sign it was stored with.
                    if (retN) tv = -Math.Abs(tv);
                    double iva = PrintIvaRate();
                    // Single-rate split: with a total of 121.00 and IVA 21, base = round(121 /
                    // 1.21, 2) = 100.00 and cuota = 121.00 - 100.00 = 21.00. Taking the cuota as
                    // the difference makes base and cuota add up to the total.
                    double baseE = Math.Round(tv / (1.0 + iva / 100.0), 2);
                    double cuotaE = Math.Round(tv - baseE, 2);
                    // When SmIva rows exist, the total comes first and the per-rate rows replace
                    // the single-rate split.
                    if (sRows != null)
                    {
                        sb.AppendLine("TOTAL " + PrintMoney(tv, inv));
                        sb.AppendLine("----------------");
                        SmIva.AppendLines(sb, sRows);
                    }
                    else
                    {
                        sb.AppendLine("Base imponible  " + PrintMoney(baseE, inv));
                        sb.AppendLine("IVA " + Math.Round(iva).ToString(inv) + "%  " + PrintMoney(cuotaE, inv));
                        sb.AppendLine("TOTAL " + PrintMoney(tv, inv));
                    }
                }
                else
                {
                    sb.AppendLine("TOTAL " + total);
                }
            }
            return sb.ToString();
        }

        private static string PrintItemField(string item, string key, string oldKey)
        {
            // Reads key, then the older key name when the first is empty, and returns the trimmed
            // value.
            string v = ShopTicketSync.JsonBare(item, key);
            if (v.Length == 0 && oldKey.Length > 0) v = ShopTicketSync.JsonBare(item, oldKey);
            return (v ?? "").Trim();
        }

        private static string PrintMoney(double v, CultureInfo inv)
        {
            // Amounts that round to zero are forced to 0, so -0.004 prints as 0.00 EUR rather than
            // -0.00 EUR.
            if (Math.Abs(v) < 0.005) v = 0;
            return v.ToString("0.00", inv) + " EUR";
        }

        private static string PrintMoneyText(string raw, bool negative, CultureInfo inv)
        {
            double v;
            // Text that is empty or not a finite number is returned unchanged ("" for null).
            // Otherwise it goes through PrintMoney, negated for returns.
            if (string.IsNullOrEmpty(raw) || !double.TryParse(raw.Trim().Trim('"'), NumberStyles.Any, inv, out v)
                || double.IsNaN(v) || double.IsInfinity(v))
                return raw ?? "";
            if (negative) v = -Math.Abs(v);
            return PrintMoney(v, inv);
        }

        /// <summary> ShopSettings ivaRate, else 21. </summary>
        private double PrintIvaRate()
        {
            try
            {
                string settPath = ShopSettingsFile();
                string sp = StoreFile.ReadText(settPath);
                if (sp != null)
                {
                    string ir = ShopTicketSync.JsonBare(sp, "ivaRate").Trim().Trim('"');
                    double v;
                    // The rate must parse and lie strictly between 0 and 100. A missing file or
                    // field, a bad value, or any read error gives 21.
                    if (ir.Length > 0 && double.TryParse(ir, NumberStyles.Any, CultureInfo.InvariantCulture, out v) && v > 0 && v < 100)
                        return v;
                }
            }
            catch { }
            return 21;
        }

        /// <summary> Bare {...} receipt body, or {"sale":{...}} envelope. </summary>
        private static string ExtractSaleJson(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Same rule as ExtractProductJson with the "sale" key: the envelope's sale object,
            // else the whole body if it is brace-delimited.
            string sale = ExtractJsonObject(raw, "sale");
            if (sale.Length > 0) return sale;
            string t = raw.Trim();
            if (t.StartsWith("{") && t.EndsWith("}")) return t;
            return "";
        }

        private static bool IsCashierTicketJson(string json)
        {
            // A ticket needs an identity (uid or ticket_number), an "items" key, an amount (total
            // or paid_amount) and a payment (payment_method or paid_amount). A lone paid_amount
            // satisfies both of the last two.
            if (string.IsNullOrEmpty(json)) return false;
            string uid = PrinterBridge.JsonStr(json, "uid");
            string tnum = PrinterBridge.JsonStr(json, "ticket_number");
            if (tnum.Length == 0) tnum = JsonBareOrStr(json, "ticket_number");
            if (uid.Length == 0 && tnum.Length == 0) return false;
            if (json.IndexOf("\"items\"", StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (!JsonHasField(json, "total") && !JsonHasField(json, "paid_amount")) return false;
            if (!JsonHasField(json, "payment_method") && !JsonHasField(json, "paid_amount")) return false;
            string docT = PrinterBridge.JsonStr(json, "doc_type");
            // A missing doc_type counts as ticket, and only ticket and return pass.
            if (docT.Length == 0) docT = "ticket";
            if (!String.Equals(docT, "ticket", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(docT, "return", StringComparison.OrdinalIgnoreCase))
                return false;
            // Invoice documents are not printed as tickets.
            if (json.IndexOf("\"invoiceDoc\":true", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary> Balanced object following "key":. </summary>
        private static string ExtractJsonObject(string json, string key)
        {
            if (json == null || key == null) return "";
            string k = "\"" + key + "\"";
            // Finds the first occurrence of the quoted key anywhere in the text, without regard to
            // case and even inside a nested object, and requires an object as its value.
            int p = json.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (p < 0) return "";
            int colon = json.IndexOf(':', p + k.Length);
            if (colon < 0) return "";
            int start = colon + 1;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t' || json[start] == '\r' || json[start] == '\n')) start++;
            if (start >= json.Length || json[start] != '{') return "";
            // Counts braces outside strings and skips escaped characters inside them. For
            // {"sale":{"a":{"b":"}"}}} it returns {"a":{"b":"}"}}; unbalanced input returns "".
            int depth = 0;
            bool inStr = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    if (c == '\\' && i + 1 < json.Length) { i++; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return json.Substring(start, i - start + 1);
                }
            }
            return "";
        }

        /// <summary> true when the text carries an explicit "importUpsert":true flag. </summary>
        private static bool IngestHasImportUpsert(string s)
        {
            if (String.IsNullOrEmpty(s)) return false;
            // Matches case-insensitively, and only with no space or one space after the colon.
            if (s.IndexOf("\"importUpsert\":true", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.IndexOf("\"importUpsert\": true", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary> TRUE when a large /api/ingest body is a bare product dump: its head opens a
        /// products array, it submits no sales or stocks, and neither head nor tail carries the
        /// importUpsert flag. </summary>
        private static bool IngestLooksProductDump(byte[] body)
        {
            // Only the first 480 bytes and the last 240 bytes are decoded. Because bodies reaching
            // this point are at least 20000 bytes, both windows are always full.
            if (body == null || body.Length < 20000) return false; // small bodies: never a dump
            int win = body.Length < 480 ? body.Length : 480;
            string head;
            try { head = Encoding.UTF8.GetString(body, 0, win); } catch { return false; }
            // An importUpsert flag in either window means the body is not a dump.
            if (IngestHasImportUpsert(head)) return false;
            string tail = "";
            if (body.Length > 480)
            {
                int tw = 240; if (tw > body.Length) tw = body.Length;
                try { tail = Encoding.UTF8.GetString(body, body.Length - tw, tw); } catch { tail = ""; }
                if (IngestHasImportUpsert(tail)) return false;
            }
            // A sales or stocks array opening in the head also rules out a dump. Otherwise the
            // body is a dump only when a products array with an object opens within the first 480
            // bytes, so an array starting further in does not qualify.
            if (head.IndexOf("\"sales\":[{", StringComparison.Ordinal) >= 0 || head.IndexOf("\"sales\": [{", StringComparison.Ordinal) >= 0) return false;
            if (head.IndexOf("\"stocks\":[{", StringComparison.Ordinal) >= 0 || head.IndexOf("\"stocks\": [{", StringComparison.Ordinal) >= 0) return false;
            if (head.IndexOf("\"products\":[{", StringComparison.Ordinal) < 0)
                return head.IndexOf("\"products\": [{", StringComparison.Ordinal) >= 0;
            return true;
        }

        /// <summary> /api/label-paper: the label paper profile. Remote callers must be paired;
        /// POST saves the body, otherwise the current profile is returned. </summary>
        private HttpRes HandleLabelPaper(HttpReq req, string method)
        {
            // Token-gate for REMOTE callers only.
            if (!IsLoopbackIp(req.RemoteIp))
            {
                // slave stores must satisfy a print peer check against the master.
                string pd = (req.DeviceId != null ? req.DeviceId : QueryVal(req.Path, "d"));
                // Loopback callers skip all checks. A remote slave store is checked with the
                // master via SlavePrintPeerOk, using the header device and code or the d and k
                // query values, so an unreachable master means refusal. A master uses AllowDb, and
                // a blocked device is refused either way.
                bool okPair;
                if (HubKind() == "slave")
                {
                    string pk = (req.AuthCode != null ? req.AuthCode.Trim() : (QueryVal(req.Path, "k") ?? "").Trim());
                    okPair = !IsBlocked(req, pd) && SlavePrintPeerOk((pd ?? "").Trim(), pk);
                }
                else okPair = !IsBlocked(req, pd) && AllowDb(req);
                if (!okPair) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (method == "POST")
            {
                byte[] sb = req.Body;
                // A saved profile is limited to 4096 bytes; any method other than POST reads the
                // current profile.
                if (sb != null && sb.Length > 4096) return Json(400, "{\"ok\":false,\"error\":\"too large\"}");
                return Json(200, _printers.SaveLabelPaperJson(BodyText(sb)));
            }
            return Json(200, _printers.LabelPaperJson());
        }

        /// <summary> Extra JSON fragment the label carries beyond "style"/"product": "layout"
        /// and "arrow". Only known values pass through, so a stray field can never reach the printer. </summary>
        private static string LabelLayoutExtra(string raw)
        {
            // Layout "a" with arrow "up" gives ,"layout":"a","arrow":"up", and an unknown value
            // such as layout "z" is dropped. The fragment starts with a comma because it is
            // appended right after the style number.
            string lay = (PrinterBridge.JsonStr(raw, "layout") ?? "").Trim();
            string ar = (PrinterBridge.JsonStr(raw, "arrow") ?? "").Trim();
            string x = "";
            if (lay == "lr" || lay == "a" || lay == "b" || lay == "c") x += ",\"layout\":\"" + lay + "\"";
            if (ar == "none" || ar == "up" || ar == "down") x += ",\"arrow\":\"" + ar + "\"";
            // The fixed alignment specimen passes through untouched.
            if ((PrinterBridge.JsonStr(raw, "test") ?? "").Trim() == "align") x += ",\"test\":\"align\"";
            return x;
        }
    }
}
