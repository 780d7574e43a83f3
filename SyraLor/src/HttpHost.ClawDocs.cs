/*
 * Keeps a claw-machine ledger and applies its effects to shared in-memory state. Transfers (TR),
 * machine closings (PD) and prize records (JP) become documents that are appended as JSON lines to
 * monthly docs files and adopted into _clawDocs and _clawDocByUid in the same step. Per-product
 * quantities held at each machine live in _clawLoc, which is saved to loc.json. The machine list
 * is saved to machines.json and daily counters to seq.json. Shop stock changes only through
 * ClawStockAdd during a closing, and none of these methods takes a lock itself. Field readers such
 * as CS and CN turn loosely typed request JSON into plain values.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Aplica una línea de docs.jsonl al modelo: op=set cambia un campo del doc por uid; un doc nuevo se añade una sola vez.
        void ClawDocAdoptLocked(Dictionary<string,object> o){string op=CS(o,"op");string uid=CS(o,"uid");if(uid.Length==0)return;if(op=="set"){Dictionary<string,object> h;if(_clawDocByUid.TryGetValue(uid,out h))h[CS(o,"k")]=MiniJson.Get(o,"v");return;}if(op.Length>0)return;if(_clawDocByUid.ContainsKey(uid))return;_clawDocByUid[uid]=o;_clawDocs.Add(o);}
        /// <summary>
        /// Returns null when the file is absent, holds only whitespace, or parses to something
        /// other than a JSON object.
        /// </summary>
        static Dictionary<string,object> ClawReadObj(string file){if(!File.Exists(file))return null;string t=File.ReadAllText(file,Encoding.UTF8).Trim();if(t.Length==0)return null;return MiniJson.Parse(t) as Dictionary<string,object>;}
        /// <summary>
        /// Rewrites the whole file in one go through WriteAtomicOk and reports whether that
        /// succeeded. _clawRev is bumped whether or not the write worked.
        /// </summary>
        bool ClawWriteObj(string name,object o){string file=Path.Combine(ClawDir(),name);bool ok=WriteAtomicOk(file,Encoding.UTF8.GetBytes(ClawJ(o)));_clawRev++;return ok;}
        /// <summary>
        /// Appends to a file named prefix-yyyyMM.jsonl, so each month starts a new file. It writes
        /// UTF-8 without a BOM and ends each record with a newline, which keeps every line a
        /// standalone JSON object.
        /// </summary>
        void ClawAppend(string prefix,Dictionary<string,object> o){string file=Path.Combine(ClawDir(),prefix+"-"+DateTime.Now.ToString("yyyyMM",CultureInfo.InvariantCulture)+".jsonl");File.AppendAllText(file,ClawJ(o)+"\n",new UTF8Encoding(false));_clawRev++;}
        // Escribir documento/evento = aplicarlo al modelo en el mismo paso.
        void ClawAddDocLocked(Dictionary<string,object> d){ClawAppend("docs",d);ClawDocAdoptLocked(d);}
        /// <summary>
        /// Records the change as an op=set line (uid, k, v) instead of rewriting the document. A
        /// later replay through ClawDocAdoptLocked reapplies it, while here the in-memory instance
        /// d is updated directly.
        /// </summary>
        void ClawSetDocLocked(Dictionary<string,object> d,string k,object v){Dictionary<string,object> o=new Dictionary<string,object>();o["op"]="set";o["uid"]=CS(d,"uid");o["k"]=k;o["v"]=v;ClawAppend("docs",o);d[k]=v;}
        /// <summary>
        /// Ledger entries with an empty uid, or with a uid already seen, are dropped without
        /// writing anything.
        /// </summary>
        void ClawAddLedLocked(Dictionary<string,object> e){string uid=CS(e,"uid");if(uid.Length==0||_clawLedUids.Contains(uid))return;ClawAppend("led",e);_clawLedUids.Add(uid);_clawLed.Add(e);}
        /// <summary>
        /// Persists the whole location map wrapped under a "loc" key.
        /// </summary>
        bool ClawSaveLocLocked(){Dictionary<string,object> o=new Dictionary<string,object>();o["loc"]=_clawLoc;return ClawWriteObj("loc.json",o);}
        /// <summary>
        /// Counters are kept per prefix and day, so a third TR on one day yields TR followed by the
        /// day, then -0003. The "0000" format pads to four digits but does not cap the number. The
        /// counter is stored as a double because CN reads JSON numbers that way.
        /// </summary>
        string ClawNextNoLocked(string prefix){string key=prefix+DateTime.Now.ToString("yyyyMMdd",CultureInfo.InvariantCulture);long n=(long)CN(_clawSeq,key)+1;_clawSeq[key]=(double)n;ClawWriteObj("seq.json",_clawSeq);return key+"-"+n.ToString("0000",CultureInfo.InvariantCulture);}
        /// <summary>
        /// The uid is taken from the request body, which is what lets a retried request be caught
        /// by ClawDupReply. Each call consumes a sequence number, so it should only run once
        /// validation has passed.
        /// </summary>
        Dictionary<string,object> ClawNewDoc(string t,Dictionary<string,object> body){Dictionary<string,object> d=new Dictionary<string,object>();d["uid"]=CS(body,"uid");d["t"]=t;d["no"]=ClawNextNoLocked(t);DateTime n=DateTime.Now;d["at"]=n.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);d["day"]=n.ToString("yyyyMMdd",CultureInfo.InvariantCulture);d["by"]=ClawClip(CS(body,"by"),60);d["dev"]=ClawClip(CS(body,"dev"),ProdCodeMaxLen);return d;}
        /// <summary>
        /// A known uid returns the stored document with dup:true and status 200. Otherwise it
        /// returns null, and the caller goes on to process the request.
        /// </summary>
        HttpRes ClawDupReply(string uid){Dictionary<string,object> o;return _clawDocByUid.TryGetValue(uid,out o)?Json(200,"{\"ok\":true,\"dup\":true,\"doc\":"+ClawJ(o)+"}"):null;}
        /// <summary>
        /// Business errors use status 200 with ok:false. Any extra argument must be a raw JSON
        /// fragment that begins with a comma.
        /// </summary>
        static HttpRes ClawErr(string code,string extra){return Json(200,"{\"ok\":false,\"error\":"+PrinterBridge.JsonQuote(code)+(extra??"")+"}");}
        // Higiene de campos (un FPU roto podría mandar cualquier cosa): CS = string trim del campo (números → culture invariant; bool → "true"/"false"), CN = double, CL = lista. ClawClip recorta texto libre; ClawR2 = céntimo de costes.
        static string CS(Dictionary<string,object> o,string k){object v=MiniJson.Get(o,k);if(v==null)return"";if(v is string)return((string)v).Trim();if(v is double)return((double)v).ToString("R",CultureInfo.InvariantCulture);if(v is bool)return(bool)v?"true":"false";return"";}
        /// <summary>
        /// Accepts doubles, longs, ints and numeric strings, turning a comma into a point, so "1,5"
        /// reads as 1.5. Anything else, including "1.234,5", yields 0.
        /// </summary>
        static double CN(Dictionary<string,object> o,string k){object v=MiniJson.Get(o,k);if(v is double)return(double)v;if(v is long)return(long)v;if(v is int)return(int)v;double d;if(v is string&&double.TryParse(((string)v).Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out d))return d;return 0;}
        /// <summary>
        /// Returns a fresh empty list when the key is missing or is not a list, so callers can loop
        /// without a null check. That list is not attached back to o.
        /// </summary>
        static List<object> CL(Dictionary<string,object> o,string k){return MiniJson.Get(o,k) as List<object>??new List<object>();}
        /// <summary>
        /// Null becomes an empty string, and text longer than n is cut to its first n characters.
        /// </summary>
        static string ClawClip(string s,int n){s=s??"";return s.Length<=n?s:s.Substring(0,n);}
        /// <summary>
        /// Rounds to cents with halves going away from zero, so 0.125 becomes 12.5, then 13, giving
        /// 0.13.
        /// </summary>
        static double ClawR2(double v){return Math.Round(v*100,MidpointRounding.AwayFromZero)/100;}
        // Serializador del claw: NaN/Infinity → 0, números redondeados a 4 decimales.
        static string ClawJ(object o){StringBuilder sb=new StringBuilder();ClawJw(sb,o);return sb.ToString();}
        /// <summary>
        /// String is tested before IEnumerable, because a string would otherwise be written as a
        /// list of characters. Dictionary is tested before IEnumerable too, since it would
        /// otherwise come out as an array of pairs. Doubles are rounded to four decimals, so
        /// 1.23456 is written as 1.2346. Other types, float and decimal included, fall through to a
        /// quoted ToString().
        /// </summary>
        static void ClawJw(StringBuilder sb,object o){if(o==null){sb.Append("null");return;}if(o is string){sb.Append(PrinterBridge.JsonQuote((string)o));return;}if(o is bool){sb.Append((bool)o?"true":"false");return;}if(o is double){double d=(double)o;if(double.IsNaN(d)||double.IsInfinity(d))d=0;sb.Append(Math.Round(d,4).ToString("R",CultureInfo.InvariantCulture));return;}if(o is int||o is long){sb.Append(Convert.ToInt64(o).ToString(CultureInfo.InvariantCulture));return;}Dictionary<string,object> m=o as Dictionary<string,object>;if(m!=null){sb.Append('{');bool f=true;foreach(KeyValuePair<string,object> kv in m){if(!f)sb.Append(',');f=false;sb.Append(PrinterBridge.JsonQuote(kv.Key)).Append(':');ClawJw(sb,kv.Value);}sb.Append('}');return;}IEnumerable e=o as IEnumerable;if(e!=null){sb.Append('[');bool f=true;foreach(object v in e){if(!f)sb.Append(',');f=false;ClawJw(sb,v);}sb.Append(']');return;}sb.Append(PrinterBridge.JsonQuote(o.ToString()));}
        // Producto por id o código de barras desde el índice en memoria; null si no existe o está dado de baja.
        ClawP ClawProd(string id,string code){try{EnsureLiveTicketsLoaded();}catch{}if(!_prodIdxReady)try{EnsureProductIndex();}catch{}ProdLite p;lock(_prodIdxLock){p=null;if(!String.IsNullOrEmpty(id)&&_prodById!=null)_prodById.TryGetValue(id.Trim(),out p);if((p==null||p.Gone)&&!String.IsNullOrEmpty(code)&&(_prodByBc!=null||_prodById!=null))p=FindProdLiteLocked(code.Trim(),"");if(p==null||p.Gone)return null;return new ClawP{Id=p.Id.ToString(CultureInfo.InvariantCulture),Bc=p.Barcode??"",Name=(p.Name??"").Length>0?p.Name:(p.NameEs??""),NameZh=p.NameZh??"",Cost=p.Cost,Price=p.Price,Stock=p.StockShop,Min=p.MinStock};}}
        /// <summary>
        /// _clawLoc maps a product id to a map of machine id to quantity. This returns null when
        /// the product has no entry or the entry is not an object.
        /// </summary>
        Dictionary<string,object> ClawLocOf(string pid){object v;return _clawLoc.TryGetValue(pid,out v)&&v is Dictionary<string,object>?(Dictionary<string,object>)v:null;}
        /// <summary>
        /// Gives 0 when the product or the machine has no entry.
        /// </summary>
        double ClawLocQty(string pid,string mid){Dictionary<string,object> o=ClawLocOf(pid);return o!=null?CN(o,mid):0;}
        /// <summary>
        /// Sums the product's units across every machine. Warehouse quantity is never stored and is
        /// derived from this sum.
        /// </summary>
        double ClawLocSum(string pid){Dictionary<string,object> o=ClawLocOf(pid);double s=0;if(o!=null)foreach(KeyValuePair<string,object> kv in o)s+=CN(o,kv.Key);return s;}
        /// <summary>
        /// Creates the product's map on first use and clamps negative quantities to 0. The change
        /// stays in memory until ClawSaveLocLocked runs.
        /// </summary>
        void ClawLocSet(string pid,string mid,double q){Dictionary<string,object> o=ClawLocOf(pid);if(o==null){o=new Dictionary<string,object>();_clawLoc[pid]=o;}o[mid]=Math.Max(0,q);}
        /// <summary>
        /// Scans the list one by one and returns the first machine whose id matches, or null when
        /// none does.
        /// </summary>
        Dictionary<string,object> ClawMachine(string mid){foreach(object o in _clawMachines){Dictionary<string,object> m=o as Dictionary<string,object>;if(m!=null&&CS(m,"id")==mid)return m;}return null;}
        /// <summary>
        /// Takes a snapshot of the product as it stands now, with cost rounded to cents, so the
        /// line stays fixed even if the product changes later.
        /// </summary>
        static Dictionary<string,object> ClawLine(ClawP p,double qty){Dictionary<string,object> l=new Dictionary<string,object>();l["pid"]=p.Id;l["bc"]=p.Bc;l["name"]=p.Name;l["qty"]=qty;l["cost"]=ClawR2(p.Cost);return l;}
        // Ajuste neto de stock por producto (±qty) a través del mismo camino que /api/stocktake; un faltante parcial se registra en el log.
        bool ClawStockAdd(List<string[]> rows,out string err){err="";List<string> names=new List<string>();foreach(string[] r in rows){double q;double.TryParse(r[2],NumberStyles.Float,CultureInfo.InvariantCulture,out q);if(Math.Abs(q)<0.0001)continue;names.Add("{\"barcode\":"+PrinterBridge.JsonQuote(r[1])+",\"id\":"+PrinterBridge.JsonQuote(r[0])+",\"add\":"+q.ToString("R",CultureInfo.InvariantCulture)+"}");}if(names.Count==0)return true;lock(_stkImportLock){try{EnsureLiveTicketsLoaded();}catch{}if(!_prodIdxReady)try{EnsureProductIndex();}catch{}if(!_prodIdxReady){err="index";return false;}HttpRes g=TryStocktakeFromIndex(names,false,"",ShopFile());string t=g!=null&&g.Body!=null?Encoding.UTF8.GetString(g.Body):"";if(g==null||g.Code!=200||t.IndexOf("\"ok\":true",StringComparison.Ordinal)<0){err="stock";return false;}if(t.IndexOf("\"missingCount\":0",StringComparison.Ordinal)<0){err="stock_missing";try{BootLog.Mark("claw stock partial "+t);}catch{}}return true;}}
        /// <summary>
        /// Creates a machine when m.id is empty and updates it when it matches, while an unknown
        /// non-empty id gives no_machine. Both no and name are required, and no must be unique
        /// among other machines. A new id is one more than the largest numeric M suffix, so M01 and
        /// M07 give M08, and M99 gives M100. Numbers are rounded, cpp is at least 1, and cap and
        /// min are at least 0. Any status other than bad or off becomes ok. Duplicate items are
        /// dropped. Meters from the request are taken only before the first closing sets lastPd,
        /// and after that only PD moves them.
        /// </summary>
        HttpRes ClawMachinePostLocked(Dictionary<string,object> body){Dictionary<string,object> m=MiniJson.Get(body,"m") as Dictionary<string,object>;if(m==null)return Json(400,"{\"ok\":false,\"error\":\"bad_body\"}");string id=CS(m,"id");string no=ClawClip(CS(m,"no"),6);string name=ClawClip(CS(m,"name"),60);if(no.Length==0||name.Length==0)return ClawErr("need_no_name",null);foreach(object o in _clawMachines){Dictionary<string,object> x=o as Dictionary<string,object>;if(x!=null&&CS(x,"id")!=id&&CS(x,"no")==no)return ClawErr("dup_no",null);}Dictionary<string,object> ex=id.Length>0?ClawMachine(id):null;if(ex==null){if(id.Length>0)return ClawErr("no_machine",null);int max=0;foreach(object o in _clawMachines){string x=CS(o as Dictionary<string,object>,"id");int n;if(x.StartsWith("M")&&int.TryParse(x.Substring(1),out n)&&n>max)max=n;}ex=new Dictionary<string,object>();ex["id"]="M"+(max+1).ToString("00",CultureInfo.InvariantCulture);ex["uid"]=ClawClip(CS(body,"uid"),90);ex["createdAt"]=DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);ex["meterCoin"]=0.0;ex["meterPrize"]=0.0;_clawMachines.Add(ex);}ex["no"]=no;ex["name"]=name;ex["nameEs"]=ClawClip(CS(m,"nameEs"),60);ex["type"]=ClawClip(CS(m,"type"),20);ex["place"]=ClawClip(CS(m,"place"),60);ex["cpp"]=Math.Max(1,Math.Round(CN(m,"cpp")));ex["cap"]=Math.Max(0,Math.Round(CN(m,"cap")));ex["min"]=Math.Max(0,Math.Round(CN(m,"min")));string st=CS(m,"status");ex["status"]=(st=="bad"||st=="off")?st:"ok";List<object> items=new List<object>();foreach(object v in CL(m,"items")){string pid=v as string??(v is double?((double)v).ToString("R",CultureInfo.InvariantCulture):"");if(pid.Length>0&&!items.Contains(pid))items.Add(pid);}ex["items"]=items;if(CN(m,"meterCoin")>0&&CS(ex,"lastPd").Length==0)ex["meterCoin"]=Math.Round(CN(m,"meterCoin"));if(CN(m,"meterPrize")>0&&CS(ex,"lastPd").Length==0)ex["meterPrize"]=Math.Round(CN(m,"meterPrize"));Dictionary<string,object> o2=new Dictionary<string,object>();o2["list"]=_clawMachines;if(!ClawWriteObj("machines.json",o2))return Json(503,"{\"ok\":false,\"error\":\"write\"}");return Json(200,"{\"ok\":true,\"m\":"+ClawJ(ex)+"}");}
        // Traslado (TR) entre el almacén (WH) y las máquinas.
        HttpRes ClawTrLocked(Dictionary<string,object> body){HttpRes dup=ClawDupReply(CS(body,"uid"));if(dup!=null)return dup;return ClawTrApplyLocked(body,CS(body,"from"),CS(body,"to"),CL(body,"lines"),null);}
        // Único punto de escritura de traslados: un traslado normal y la anulación (orig != null, .rev al original) pasan por la misma validación.
        HttpRes ClawTrApplyLocked(Dictionary<string,object> body,string from,string to,List<object> rawLines,Dictionary<string,object> orig){if(from.Length==0||to.Length==0||from==to)return ClawErr("bad_loc",null);foreach(string loc in new string[]{from,to}){if(loc=="WH")continue;Dictionary<string,object> m=ClawMachine(loc);if(m==null)return ClawErr("no_machine",null);if(loc==to&&CS(m,"status")=="off")return ClawErr("machine_off",null);}
        // cnt totals units per product and byId keeps the resolved product. order keeps first-seen
        // order so the document lines follow the request.
        Dictionary<string,double> cnt=new Dictionary<string,double>(StringComparer.Ordinal);Dictionary<string,ClawP> byId=new Dictionary<string,ClawP>(StringComparer.Ordinal);List<string> order=new List<string>();
        // Quantities are rounded to whole units, and a line of 0 or less is skipped, so 0.4 is
        // ignored. Repeated lines for one product are added together, so 3 and 2 become 5. An
        // unresolvable product aborts the transfer before anything is changed.
        foreach(object o in rawLines){Dictionary<string,object> l=o as Dictionary<string,object>;double qty=Math.Round(CN(l,"qty"));if(l==null||qty<=0)continue;ClawP p=ClawProd(CS(l,"pid"),CS(l,"bc"));if(p==null)return ClawErr("no_prod",",\"bc\":"+PrinterBridge.JsonQuote(CS(l,"bc")));if(!cnt.ContainsKey(p.Id)){cnt[p.Id]=0;byId[p.Id]=p;order.Add(p.Id);}cnt[p.Id]+=qty;}
        // Also covers input where every line was filtered out.
        if(order.Count==0)return ClawErr("empty",null);
        // The warehouse holds shop stock minus the units placed in machines. With stock 10 and 7
        // units in machines, have is 3, so asking for 4 fails with short and have 3. Every check
        // finishes before the first mutation.
        foreach(string pid in order){ClawP p=byId[pid];double have=from=="WH"?(p.Stock-ClawLocSum(pid)):ClawLocQty(pid,from);if(cnt[pid]>have+0.0001)return ClawErr("short",",\"pid\":"+PrinterBridge.JsonQuote(pid)+",\"name\":"+PrinterBridge.JsonQuote(p.Name)+",\"have\":"+Math.Max(0,have).ToString("R",CultureInfo.InvariantCulture));}
        // Validation is complete at this point, and creating the document consumes the day's next
        // TR number.
        Dictionary<string,object> doc=ClawNewDoc("TR",body);doc["from"]=from;doc["to"]=to;
        // Each product's location map is copied before it is touched, so it can be put back later.
        // Leaving the warehouse changes no location entry, because warehouse stock is derived.
        // Products new to the target machine are added to its items and tracked in addedIt. Shop
        // stock itself does not change here.
        List<object> tl=new List<object>();double tq=0;Dictionary<string,Dictionary<string,object>> undo=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);List<string> addedIt=new List<string>();foreach(string pid in order){Dictionary<string,object> lo=ClawLocOf(pid);undo[pid]=lo!=null?new Dictionary<string,object>(lo):null;double q=cnt[pid];if(from!="WH")ClawLocSet(pid,from,ClawLocQty(pid,from)-q);if(to!="WH"){ClawLocSet(pid,to,ClawLocQty(pid,to)+q);Dictionary<string,object> tm=ClawMachine(to);List<object> ti=MiniJson.Get(tm,"items") as List<object>;if(ti==null){ti=new List<object>();tm["items"]=ti;}if(!ti.Contains(pid)){ti.Add(pid);addedIt.Add(pid);}}tl.Add(ClawLine(byId[pid],q));tq+=q;}doc["lines"]=tl;doc["qty"]=tq;
        // Links a reverse to the transfer it cancels.
        if(orig!=null)doc["rev"]=CS(orig,"uid");
        // If loc.json cannot be written, every copied location map is restored, the newly added
        // items are removed, and 503 is returned without writing any document. The document is
        // appended only after the locations are saved.
        if(!ClawSaveLocLocked()){foreach(KeyValuePair<string,Dictionary<string,object>> kv in undo){if(kv.Value!=null)_clawLoc[kv.Key]=kv.Value;else _clawLoc.Remove(kv.Key);}if(addedIt.Count>0){List<object> ti2=MiniJson.Get(ClawMachine(to),"items") as List<object>;if(ti2!=null)foreach(string pid in addedIt)ti2.Remove(pid);}return Json(503,"{\"ok\":false,\"error\":\"write\"}");}Dictionary<string,object> o2=new Dictionary<string,object>();o2["list"]=_clawMachines;ClawWriteObj("machines.json",o2);ClawAddDocLocked(doc);
        // Returns the new transfer document. When called for a void, ClawTrVoidLocked reads this
        // body to decide whether to mark the original.
        return Json(200,"{\"ok\":true,\"doc\":"+ClawJ(doc)+"}");}
        // Anular un TR = el reverso exacto: from/to cambiados, .rev al original. El original queda marcado (void, voidNo, voidBy).
        // Un TR ya anulado o que es a su vez un reverso no se puede anular otra vez.
        HttpRes ClawTrVoidLocked(Dictionary<string,object> body){
        // The void request carries its own uid, so a repeated void returns the reverse document it
        // already created.
        HttpRes dup=ClawDupReply(CS(body,"uid"));if(dup!=null)return dup;
        // The original must be a TR that is not marked void and has no rev link.
        Dictionary<string,object> o;if(!_clawDocByUid.TryGetValue(CS(body,"orig"),out o)||CS(o,"t")!="TR")return ClawErr("no_doc",null);if(MiniJson.Get(o,"void") is bool&&(bool)MiniJson.Get(o,"void"))return ClawErr("already_void",null);if(CS(o,"rev").Length>0)return ClawErr("is_reverse",null);
        // The reverse goes through the same checks as a normal transfer, so it fails with short if
        // the machine no longer holds the units. Success is found by looking for "ok":true in the
        // response body. The new reverse document is looked up by the request uid, which
        // ClawNewDoc copied, and the original is then marked through logged set operations.
        HttpRes r=ClawTrApplyLocked(body,CS(o,"to"),CS(o,"from"),CL(o,"lines"),o);string rb=r.Body!=null?Encoding.UTF8.GetString(r.Body):"";if(rb.IndexOf("\"ok\":true",StringComparison.Ordinal)<0)return r;Dictionary<string,object> e;if(_clawDocByUid.TryGetValue(CS(body,"uid"),out e)){ClawSetDocLocked(o,"void",true);ClawSetDocLocked(o,"voidNo",CS(e,"no"));ClawSetDocLocked(o,"voidBy",ClawClip(CS(body,"by"),60));}
        // On failure the transfer error is passed back unchanged.
        return r;}
        // Cierre de máquina (PD): contadores nunca hacia atrás, motivo obligatorio si las ganadas no cuadran con el contador de premios; ajusta stock y ubicaciones y registra el JP de las ganadas.
        HttpRes ClawPdLocked(Dictionary<string,object> body){
        // A retried closing with the same uid returns the PD it already stored.
        HttpRes dup=ClawDupReply(CS(body,"uid"));if(dup!=null)return dup;
        // Unlike a transfer, a closing is not refused for a machine whose status is off.
        string mid=CS(body,"mid");Dictionary<string,object> m=ClawMachine(mid);if(m==null)return ClawErr("no_machine",null);
        // The coin meter must arrive as a JSON number of 0 or more. A numeric string is refused
        // here, even though CN would accept one.
        object mc=MiniJson.Get(body,"meterCoin");if(!(mc is double)||(double)mc<0)return ClawErr("need_meter_coin",null);
        // The meter is rounded. Once a reading exists, a lower value is refused, so old 1200 and
        // now 1150 gives meter_back with old 1200.
        double nowC=Math.Round((double)mc);double oldC=CN(m,"meterCoin");if(oldC>0&&nowC<oldC)return ClawErr("meter_back",",\"old\":"+oldC.ToString("R",CultureInfo.InvariantCulture));
        // From 1200 to 1350 counts 150 coins. The first closing, with a stored value of 0, counts
        // no coins and only sets the baseline.
        double coins=oldC>0?nowC-oldC:0;
        // El contador de premios es opcional.
        object mpv=MiniJson.Get(body,"meterPrize");bool hasP=mpv is double&&(double)mpv>=0;
        // A missing or negative prize reading counts as absent, and the stored value is then left
        // as it is.
        double nowP=hasP?Math.Round((double)mpv):0;double oldP=CN(m,"meterPrize");
        // Uses the same rule as the coin meter, but only when a prize reading was sent.
        if(hasP&&oldP>0&&nowP<oldP)return ClawErr("meter_back_prize",",\"old\":"+oldP.ToString("R",CultureInfo.InvariantCulture));
        Dictionary<string,double> counts=new Dictionary<string,double>(StringComparer.Ordinal);
        // Counted units are rounded and clamped at 0. A later line for the same product replaces
        // an earlier one.
        foreach(object o in CL(body,"lines")){Dictionary<string,object> l=o as Dictionary<string,object>;if(l!=null&&CS(l,"pid").Length>0)counts[CS(l,"pid")]=Math.Max(0,Math.Round(CN(l,"cnt")));}
        // Starts from the products ClawMachinePids lists for this machine.
        List<string> all=ClawMachinePids(mid);
        foreach(string pid in counts.Keys)if(!all.Contains(pid))all.Add(pid);   // los pids contados que no estaban en la máquina también entran
        // fix collects stock adjustment rows of product id, barcode and signed quantity. taken and
        // cost add up the units and value that went out.
        List<object> ls=new List<object>();List<object> jpl=new List<object>();List<string[]> fix=new List<string[]>();double taken=0;double cost=0;
        // Products that are unknown or removed are dropped from counts, so they are neither
        // adjusted nor placed later. Every other product needs a count row. diff is expected minus
        // counted, so expecting 8 and counting 5 gives 3 won, and counting 9 gives -1, a surplus.
        foreach(string pid in all){ClawP p=ClawProd(pid,"");if(p==null){counts.Remove(pid);continue;}if(!counts.ContainsKey(pid))return ClawErr("missing_row",",\"pid\":"+PrinterBridge.JsonQuote(pid)+",\"name\":"+PrinterBridge.JsonQuote(p.Name));double expect=ClawLocQty(pid,mid);double diff=expect-counts[pid];Dictionary<string,object> l=ClawLine(p,counts[pid]);l["expect"]=expect;l["cnt"]=counts[pid];l["diff"]=diff;ls.Add(l);
        // diff≠0 ajusta el stock; diff>0 son ganadas (entran en el JP).
        if(Math.Abs(diff)>0.0001)fix.Add(new string[]{pid,p.Bc,(-diff).ToString("R",CultureInfo.InvariantCulture)});
        // Only missing units go into the JP lines. Cost uses each product's current unit cost and
        // is rounded to cents only on the documents.
        if(diff>0){jpl.Add(ClawLine(p,diff));taken+=diff;cost+=diff*p.Cost;}}
        // For example, prize meter readings of 100 and 104 with 3 units taken is a mismatch. There
        // is no check on a first reading or when no prize reading was sent.
        bool mismatch=hasP&&oldP>0&&Math.Abs(nowP-oldP-taken)>0.0001;   // el contador de ganadas sale de la máquina; las recogidas concuerdan o hay motivo
        // The reason text is cut to 200 characters.
        string reason=ClawClip(CS(body,"reason"),200);
        // Sends the meter advance and the counted units back so the screen can show the gap.
        if(mismatch&&reason.Length==0)return ClawErr("need_reason",",\"meterPrizes\":"+(nowP-oldP).ToString("R",CultureInfo.InvariantCulture)+",\"taken\":"+taken.ToString("R",CultureInfo.InvariantCulture));
        // Stock is adjusted before any location or document changes, and a diff of 3 becomes a row
        // that adds -3. A stocktake that reports missing items still returns true, so the closing
        // goes on.
        string serr;if(!ClawStockAdd(fix,out serr))return ClawErr(serr,null);
        // The machine's location is set to the counted quantity, which replaces the expected one.
        foreach(string pid in all)if(counts.ContainsKey(pid))ClawLocSet(pid,mid,counts[pid]);ClawSaveLocLocked();
        // The document records both the old and new meter readings so the closing can be traced
        // later.
        Dictionary<string,object> pd=ClawNewDoc("PD",body);pd["mid"]=mid;pd["lines"]=ls;pd["meterCoin"]=nowC;pd["meterCoinOld"]=oldC;pd["coins"]=coins;if(hasP){pd["meterPrize"]=nowP;pd["meterPrizeOld"]=oldP;}pd["taken"]=taken;pd["cost"]=ClawR2(cost);pd["mismatch"]=mismatch;pd["reason"]=reason;
        // The JP gets the uid followed by -jp and its own JP number. pd["jp"] is set before the PD
        // is appended, so the link is part of the stored line. The PD is written before the JP.
        if(taken>0||coins>0){Dictionary<string,object> jp=ClawNewDoc("JP",body);jp["uid"]=CS(body,"uid")+"-jp";jp["src"]="pd";jp["pd"]=pd["no"];jp["mid"]=mid;jp["coins"]=coins;jp["lines"]=jpl;jp["qty"]=taken;jp["cost"]=ClawR2(cost);pd["jp"]=jp["no"];ClawAddDocLocked(pd);ClawAddDocLocked(jp);}else ClawAddDocLocked(pd);  // el JP (las recogidas) nace con el PD solo si hay monedas o ganadas
        // Setting lastPd locks the meters against edits through ClawMachinePostLocked. The prize
        // meter is left as it was when no reading was sent.
        m["meterCoin"]=nowC;if(hasP)m["meterPrize"]=nowP;m["lastPd"]=pd["at"];m["lastPdNo"]=pd["no"];Dictionary<string,object> om=new Dictionary<string,object>();om["list"]=_clawMachines;ClawWriteObj("machines.json",om);
        // Only the PD is returned, and its jp field carries the JP number.
        return Json(200,"{\"ok\":true,\"doc\":"+ClawJ(pd)+"}");}
    }
}
