/*
 * Accepts a pushed JSON body and folds it into the host's live state, store files and peers. The
 * handler pulls each top-level array (sales, stocks, products, vouchers, catalog, suppliers,
 * returns, invoices, customers) out of the raw bytes and runs product and stock guards on them.
 * Each guard that edits a list also rewrites the matching array inside `json`, so the relayed text
 * and the lists stay in step. Rows are adopted into memory under `_liveLock`, then saved, merged
 * into the store and relayed to peers. `_salesInFlight`, `_liveMemRev` and `_prodIdxReady` are
 * shared with the rest of the host. The helpers below filter the `stockSet` flag and build minimal
 * stock rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyraLor {
public sealed partial class HttpHost {
  /// <summary>
  /// Sums `sm_off` per promo name `sm_pn`, counting only positive offsets and naming blank promos
  /// "Promo", then prints one line per name in first-seen order, rounded to two decimals in the
  /// invariant culture. Example: offsets 1.5 and 2.25 under "X" give "X  -€3.75".
  /// </summary>
  static void PrintSmPromoLines(System.Text.StringBuilder sb, System.Collections.Generic.List<string> items, System.Globalization.CultureInfo inv){System.Collections.Generic.List<string> order=new System.Collections.Generic.List<string>();System.Collections.Generic.Dictionary<string,double> sums=new System.Collections.Generic.Dictionary<string,double>();for(int i=0;i<items.Count;i++){double off=PrintSmNum(items[i],"sm_off");if(off>0){string nm=ShopTicketSync.JsonStr(items[i],"sm_pn");if(nm.Length==0)nm="Promo";if(!sums.ContainsKey(nm)){sums[nm]=0;order.Add(nm);}sums[nm]+=off;}}for(int k=0;k<order.Count;k++){sb.AppendLine(order[k]+"  -€"+System.Math.Round(sums[order[k]],2).ToString("0.00",inv));}}
  private HttpRes HandleIngest(HttpReq req) {
    // An empty body gets 400. A body recognised as a product dump gets 200 with zero counts and is
    // not stored. `mk` collects cumulative elapsed milliseconds at eight checkpoints for the
    // slow-ingest log.
    byte[] body=req!=null?req.Body:null;if(body==null||body.Length==0)return Json(400,"{\"ok\":false,\"error\":\"empty\"}");System.Diagnostics.Stopwatch sw=System.Diagnostics.Stopwatch.StartNew();long[] mk=new long[8];if(IngestLooksProductDump(body))return Json(200,"{\"ok\":true,\"sales\":0,\"stocks\":0,\"products\":0,\"catalog\":0,\"suppliers\":0}");string json=System.Text.Encoding.UTF8.GetString(body);SsBeginIngest(json);
// Held tickets and held vendor returns are stored as raw JSON, and a failed write is swallowed so
// the rest of the push still applies.
string held=ExtractHeldTicketsJson(json);if(!string.IsNullOrEmpty(held)){try{WriteHeldTicketsRaw(held);}catch{}}
string heldVr=ExtractHeldVendorReturnsJson(json);if(!string.IsNullOrEmpty(heldVr)){try{WriteHeldVendorReturnsRaw(heldVr);}catch{}}
// The arrays are parsed from the original bytes, so later edits to `json` only reach these lists
// through the explicit reassignments below.
var sales=ShopTicketSync.ObjectsInArray(body,"sales");var stocks=ShopTicketSync.ObjectsInArray(body,"stocks");
var vouchers=ShopTicketSync.ObjectsInArray(body,"vouchers");
var products=ShopTicketSync.ObjectsInArray(body,"products");
var catalog=ShopTicketSync.ObjectsInArray(body,"catalog");
var suppliers=ShopTicketSync.ObjectsInArray(body,"suppliers");
var vendorRet=ShopTicketSync.ObjectsInArray(body,"vendorReturns");
// memory-pos also ships returns as "supplierReturns"
if(vendorRet.Count==0)vendorRet=ShopTicketSync.ObjectsInArray(body,"supplierReturns");
var invoices=ShopTicketSync.ObjectsInArray(body,"invoices");
var customers=ShopTicketSync.ObjectsInArray(body,"customers");
// The invoice journal can end the request with its own response. Its last argument is true only
// for callers that are not on loopback.
HttpRes invz=InvJournalIngest(invoices,customers,req!=null&&!IsLoopbackIp(req.RemoteIp));if(invz!=null)return invz;
// Without an import upsert, a products-only push of eight or more rows is cut down by
// `KeepDeletedProducts`.
bool imp_=IngestHasImportUpsert(json);if(!imp_&&products.Count>=8&&sales.Count==0&&stocks.Count==0)products=KeepDeletedProducts(products);
// A push holding nothing but gap-fill products is merged right away and answered with the merged
// count; a failure reports 0.
if(sales.Count==0&&stocks.Count==0&&vouchers.Count==0&&catalog.Count==0&&suppliers.Count==0&&vendorRet.Count==0&&invoices.Count==0&&customers.Count==0&&ProductsAreGapFill(products)){
int gfMerged=0;
try{gfMerged=MergeGapFillNow(products);}catch{gfMerged=0;}
return Json(200,"{\"ok\":true,\"sales\":0,\"stocks\":0,\"products\":"+gfMerged+",\"gapFill\":true}");
}
string ids="[]";string conflictsJson="";
System.Collections.Generic.List<DrCap> drCap=null;
// Product guards run only when the hub is not a slave. Each guard that changed `products` rewrites
// the products array in `json`.
if(products.Count>0&&HubKind()!="slave"){
try{drCap=DrCapture(products,req,json);}catch{drCap=null;}
System.Text.StringBuilder bcNotes=new System.Text.StringBuilder();
try{conflictsJson=GuardIncomingBarcodes(products,out bool bcChanged,bcNotes);if(bcChanged){json=ReplaceIngestArrayJson(json,"products",products);}}catch{conflictsJson="";}
try{ids=GuardIncomingProductIds(products,out bool idChanged);if(idChanged){json=ReplaceIngestArrayJson(json,"products",products);}}catch{ids="[]";}
try{if(StampNewProductCreatedAt(products)){json=ReplaceIngestArrayJson(json,"products",products);}}catch{}
try{if(PeGuardIngest(products,req)){json=ReplaceIngestArrayJson(json,"products",products);}}catch{}
// Puts the barcode notes ahead of the existing id entries by stripping the brackets from `ids`.
// Example: `ids`="[{a}]" with notes "{b}" gives "[{b},{a}]"; `ids`="[]" gives "[{b}]".
if(bcNotes.Length>0){string peers=ids.Trim();if(peers.Length>=2)peers=peers.Substring(1,peers.Length-2).Trim();ids="["+bcNotes.ToString()+(peers.Length>0?","+peers:"")+"]";}
}
// Any `nextSeries` key later forces `changed`, even when no rows were adopted.
bool cdsIngest=json.IndexOf("\"nextSeries\"",StringComparison.OrdinalIgnoreCase)>=0;
// A lone receipt object (no wrapper, no tombstones) is a complete push; it
// requires ticket_number and absence of push/held markers.
bool soloSale=false;
if(sales.Count==0&&stocks.Count==0&&vouchers.Count==0&&products.Count==0&&catalog.Count==0&&suppliers.Count==0&&vendorRet.Count==0&&invoices.Count==0&&customers.Count==0){
string t=json.Trim();
// The marker checks are ordinal and case-sensitive. `soloSale` lets the body be rewrapped as a
// `sales` array once stock rows are attached.
if(t.StartsWith("{")&&t.IndexOf("\"ticket_number\"",StringComparison.Ordinal)>=0&&t.IndexOf("\"heldTickets\"",StringComparison.Ordinal)<0&&t.IndexOf("\"heldVendorReturns\"",StringComparison.Ordinal)<0&&t.IndexOf("\"nextSeries\"",StringComparison.Ordinal)<0){sales.Add(t);soloSale=true;}
}
try{MergeIncomingSeries(json,sales,invoices);}catch{}
if(sales.Count>0){
try{LoyaltyNoteSales(sales);}catch{}
try{CreditRsvNoteSales(sales);}catch{}
try{MemberWebNoteSales(sales);}catch{}
}
mk[0]=sw.ElapsedMilliseconds;
if(invoices.Count>0){try{WriteInvoicesRaw("{\"invoices\":["+string.Join(",",invoices.ToArray())+"]}");}catch{}}
if(customers.Count>0){
// For a non-loopback push with more than eight customers, only deleted customers are written.
// `CustIngestWrite` receives both the filtered list and the full list.
bool guardIn=req!=null&&!IsLoopbackIp(req.RemoteIp);List<string> custPush=customers;
if(guardIn&&customers.Count>8){custPush=new List<string>();for(int q=0;q<customers.Count;q++){if(CustomerDeleted(customers[q]))custPush.Add(customers[q]);}}
if(custPush.Count>0){try{json=CustIngestWrite(json,custPush,customers);}catch{}}
}
// `remote` is true when the caller is on loopback. Example: 50 products plus sales on a non-slave
// hub without import makes `retailTicketPush`, `bulkSku` and `serverPg` all true; 400 products
// turns `serverPg` off.
bool bulkSku=products.Count>=8&&HubKind()!="slave";
bool remote=req!=null&&IsLoopbackIp(req.RemoteIp);
bool serverIncoming=HubKind()!="slave";
bool retailTicketPush=serverIncoming&&sales.Count>0&&!imp_;
bool serverPg=retailTicketPush&&bulkSku&&products.Count<400;
List<SsCand> ssCap=null;
if(serverIncoming){try{ssCap=SsCaptureSets(products,stocks,remote);}catch{ssCap=null;}}
// A ticket batch that needs the product index gets 503 "index" if the index cannot be built. This
// happens before anything is adopted into live memory.
if(retailTicketPush&&!_prodIdxReady&&SsBatchNeedsIndex(sales)){
try{EnsureProductIndex();}catch{}
if(!_prodIdxReady)return Json(503,"{\"ok\":false,\"error\":\"index\"}");
}
// Ticket pushes keep only the stock rows flagged `stockSet` and drop the flag; if none are left,
// the stocks array is removed from `json`. Non-loopback, non-import pushes filter the same way but
// keep the array.
if(retailTicketPush&&stocks!=null&&stocks.Count>0){stocks=KeepExplicitStocks(stocks);json=stocks.Count==0?DropIngestStocksJson(json):ReplaceIngestArrayJson(json,"stocks",stocks);}
else if(serverIncoming&&!remote&&!imp_&&stocks!=null&&stocks.Count>0){stocks=KeepExplicitStocks(stocks);json=ReplaceIngestArrayJson(json,"stocks",stocks);}
// For non-loopback, non-import pushes, the `stockSet` flag is dropped, and so are the stock keys
// of products the host already has, unless the row was flagged.
if(serverIncoming&&!remote&&!imp_&&products!=null&&products.Count>0){
var stripped=StripRemoteExistingProductStocks(products);
if(!ReferenceEquals(stripped,products)){products=stripped;json=ReplaceIngestArrayJson(json,"products",products);}
}
if(serverIncoming&&remote&&products!=null&&products.Count>0){
List<string> unflagged=null;
// The list is copied on the first change only, so an unflagged push leaves `products` and `json`
// untouched.
for(int pi=0;pi<products.Count;pi++){string po=products[pi];if(!string.IsNullOrEmpty(po)&&JsonFlagTrue(po,"stockSet")){string pd=DropJsonObjectKey(po,"stockSet");if(pd!=po){if(unflagged==null)unflagged=new List<string>(products);unflagged[pi]=pd;}}}
if(unflagged!=null){products=unflagged;json=ReplaceIngestArrayJson(json,"products",products);}
}
if(serverIncoming)json=NzClampIngest(json,products,stocks);
string renames="[]";
if(serverIncoming&&!imp_&&sales.Count>0){
// `renames` goes back in the response. Vouchers are re-linked only when it holds entries, since
// length 2 means "[]".
try{renames=RenumberCollidingSales(sales);json=ReplaceIngestArrayJson(json,"sales",sales);}catch{renames="[]";}
if(vouchers.Count>0&&renames.Length>2){try{if(SnFixVouchers(vouchers,sales)){json=ReplaceIngestArrayJson(json,"vouchers",vouchers);}}catch{}}
}
if(serverIncoming&&!imp_&&vouchers.Count>0)json=VdIngestFilter(json,ref vouchers,sales);
mk[1]=sw.ElapsedMilliseconds;
bool changed=false;
List<string> freshSales=sales;
bool memChanged=false;
HashSet<string> onDisk=null;
if(retailTicketPush){
// Sales whose uid is already on disk are collected lazily into `onDisk`. They are left out of
// `adoptSales` and are never reserved as fresh below.
for(int ds=0;ds<sales.Count;ds++){string du=ShopTicketSync.JsonStr(sales[ds],"uid");bool od=false;try{od=du.Length>0&&SaleUidOnDisk(du);}catch{od=false;}if(od){if(onDisk==null)onDisk=new HashSet<string>(StringComparer.Ordinal);onDisk.Add(du);}}
}
List<string> adoptSales=sales;
if(onDisk!=null){adoptSales=new List<string>();for(int ev=0;ev<sales.Count;ev++){if(!onDisk.Contains(ShopTicketSync.JsonStr(sales[ev],"uid")))adoptSales.Add(sales[ev]);}}
int upCnt=0,dnCnt=0;System.Text.StringBuilder csRows=null;
if(serverIncoming&&products.Count>0){
// Markup rows run for imports or for fewer than 400 products. The device kind comes from the
// request, otherwise "pc" for loopback, otherwise empty. `upCnt` and `dnCnt` feed the markup
// fields of the response.
if(imp_||products.Count<400){try{csRows=new System.Text.StringBuilder();string kind=req!=null&&!string.IsNullOrEmpty(req.DeviceKind)?req.DeviceKind:remote?"pc":"";if(PaApplyIngestRows(products,kind,csRows,ref upCnt,ref dnCnt)){json=ReplaceIngestArrayJson(json,"products",products);}}catch{}}
}
int csUp=0;
if(serverIncoming&&_chainOn&&products.Count>0){
if(imp_||products.Count<400){try{csUp=CsEnforceHqRows(products,req);if(csUp>0){json=ReplaceIngestArrayJson(json,"products",products);}}catch{}}
}
if(serverIncoming&&products.Count>0){if(imp_||products.Count<400){try{PhNoteIngestRows(products);}catch{}}}
if(serverIncoming&&products.Count>0){if(imp_||products.Count<400){try{if(ChNoteIngestRows(products,req)){json=ReplaceIngestArrayJson(json,"products",products);}}catch{}}}
if(serverIncoming&&_chainOn&&products.Count>0){if(imp_||products.Count<400){try{ChainNoteIngestRows(products,req);}catch{}try{CsNoteIngestRows(products,req);}catch{}}}
bool prodPatched=false;string ipsJson=null;
if(serverIncoming&&products.Count>0){try{QxNoteIngestUpd(products);}catch{}}
if(serverIncoming){
if(products.Count>0||stocks.Count>0){try{AmNoteIngestMinMax(products,stocks,imp_);}catch{}}
}
if(imp_||serverIncoming){
// Stock additions need the product index. When the shop file exists, the code retries once after
// 300 ms and then answers 503. With no shop file it goes on without the index.
if(products.Count>0&&IngestHasStockAdd(products)){
if(!_prodIdxReady){try{EnsureProductIndex();}catch{}}
if(!_prodIdxReady){
bool ipsWait=true;try{ipsWait=File.Exists(ShopFile());}catch{ipsWait=true;}
if(ipsWait){Thread.Sleep(300);try{EnsureProductIndex();}catch{}
if(!_prodIdxReady)return Json(503,"{\"ok\":false,\"error\":\"index\"}");}
}
try{CiNoteIntakeRows(products);}catch{}
// The returned JSON is reported as `stockAdds`, and `products` is always rewritten into `json`
// afterwards.
ipsJson=ApplyIngestStockAdds(products,stocks,req);
json=ReplaceIngestArrayJson(json,"products",products);prodPatched=true;
}
}
// When no stock-add path patched the product lites, products and stocks are patched here, once per
// request.
if(!prodPatched){if(products.Count>0||stocks.Count>0){try{PatchProdLites(products,stocks,null);}catch{}prodPatched=true;}}
if(ssCap!=null){try{SsNoteCaptured(ssCap);}catch{}}
if(retailTicketPush&&!_prodIdxReady){try{EnsureProductIndex();}catch{}}
mk[2]=sw.ElapsedMilliseconds;
System.Collections.Generic.List<string> forwardHold=null;
lock(_liveLock){
  // For ticket pushes, the only sales taken are those not yet live, not on disk and not already in
  // `_salesInFlight`. Each is reserved there, listed in `forwardHold` and collected in
  // `freshSales`. Only vouchers are adopted at this point; the sales themselves go through
  // `AdoptHostSalesWithRows` later.
  if(retailTicketPush){
    var shopNew=UnknownLiveSalesLocked(sales);
    if(shopNew.Count>0)changed=true;
    freshSales=new System.Collections.Generic.List<string>();
    for(int uh=0;uh<shopNew.Count;uh++){
      string u=ShopTicketSync.JsonStr(shopNew[uh],"uid");
      if((onDisk==null||!onDisk.Contains(u))&&!_salesInFlight.Contains(u)){_salesInFlight.Add(u);if(forwardHold==null)forwardHold=new System.Collections.Generic.List<string>();forwardHold.Add(u);freshSales.Add(shopNew[uh]);}
    }
    if(AdoptLiveSalesLocked(null,vouchers))changed=true;
  }else{
    changed=AdoptLiveSalesLocked(sales,vouchers);
  }
  // Bulk product pushes that are neither imports nor `serverPg` skip in-memory adoption but still
  // count as a change.
  if(!bulkSku||imp_||serverPg){if(AdoptLiveProductsLocked(products,imp_))changed=true;}
  else if(products.Count>0)changed=true;
  if(AdoptLiveCatalogLocked(catalog))changed=true;
  if(AdoptLiveSuppliersLocked(suppliers))changed=true;
  if(AdoptLiveStocksLocked(stocks))changed=true;
  if(AdoptLiveVendorReturnsLocked(vendorRet))changed=true;
  if(AdoptLiveInvoicesLocked(invoices))changed=true;
  // Any adoption bumps the memory revision and rebuilds the recent-sales cache while still under
  // the lock.
  if(changed){
    _liveMemRev++;
    memChanged=true;
    RebuildRecentSalesCacheLocked();
  }
}
mk[3]=sw.ElapsedMilliseconds;
if(catalog!=null&&catalog.Count>0)try{ApplyCatalogMovesNow(catalog);}catch{}
// Supplier work is queued on the thread pool with its own captured list, so the response does not
// wait for it.
if(!serverIncoming&&!remote&&suppliers!=null&&suppliers.Count>0){var supRows=suppliers;ThreadPool.QueueUserWorkItem(_=>{try{SlaveApplyPushedSuppliers(supRows);}catch{}});}
if(serverIncoming&&suppliers!=null&&suppliers.Count>0){var goneRows=suppliers;ThreadPool.QueueUserWorkItem(_=>{try{NoteHostSupplierGone(goneRows);}catch{}});}
// Non-ticket pushes save here. Ticket pushes save later, after their stock rows are attached.
if(memChanged&&!retailTicketPush)SaveLiveTicketsOutside();
// While `addTicket` is false, the `finally` block still hands `adoptSales` and `forwardHold` to
// `AdoptHostSalesWithRows`, so reserved uids are passed on even if an exception escapes before the
// ticket path runs.
bool addTicket=!retailTicketPush;
try{
if(!serverIncoming){
if(remote&&sales.Count>0){
try{lock(_shopWriteLock){EnsureShopRecovered();EnsureShopSplit();List<string> merged;MergeStoreSalesLocked(sales,out merged);}}catch{}
}
}
if(vendorRet.Count>0){try{MergeIncomingVendorReturns(vendorRet);}catch{}}
// Series, invoice and customer pushes count as changes, so they are saved and relayed even when no
// rows were adopted.
if(!changed){if(cdsIngest||invoices.Count>0||customers.Count>0)changed=true;}
RememberExplicitStockRows(products,imp_);
if(changed){
if(retailTicketPush){
List<string> stockRows=null;
// Stock rows are derived only from fresh sales and merged into `stocks`. A solo sale whose body
// has no sales array is rewrapped as `{"sales":[...]}` so a stocks array can be added to it.
if(freshSales!=null&&freshSales.Count>0){
try{PatchProdLiteSalesOnly(stocks,freshSales);}catch{}
try{WhReturnMoves(freshSales);}catch{}
try{stockRows=IndexStockRows(freshSales);}catch{stockRows=null;}
}
AdoptHostSalesWithRows(adoptSales,stockRows,forwardHold);
addTicket=true;
if(stockRows!=null&&stockRows.Count>0){
stocks=MergeStockRows(stocks,stockRows);
if(soloSale&&sales.Count==1&&FindIngestArrayAt(json,"sales")<0)json="{\"sales\":["+sales[0]+"]}";
json=EnsureIngestArrayJson(json,"stocks",stocks);
}
mk[4]=sw.ElapsedMilliseconds;
SaveLiveTicketsOutside();
}else{
if(!prodPatched){try{PatchProdLites(products,stocks,sales);}catch{}}
else{try{PatchProdLiteSalesOnly(stocks,sales);}catch{}}
}
mk[5]=sw.ElapsedMilliseconds;
// On a server, a ticket push relays only the fresh sales.
string authJson=serverIncoming?AuthoritativePushJson(json,products,stocks,retailTicketPush?freshSales:null):json;
mk[6]=sw.ElapsedMilliseconds;
if(!imp_||products==null||products.Count<=0)NotifyLiveIngest(authJson);
// `itemsJs` marks a push of one to seven products with nothing else in it; it skips the
// synchronous store merge and gets an immediate live merge.
bool itemsJs=serverIncoming&&!imp_&&products!=null&&products.Count>0&&products.Count<8&&sales.Count==0&&stocks.Count==0&&vouchers.Count==0&&catalog.Count==0&&suppliers.Count==0&&vendorRet.Count==0&&invoices.Count==0&&customers.Count==0;
if(serverIncoming){
string relaySkip="";
// The sender's non-loopback address is passed to the relay as the peer to skip.
try{if(req!=null&&req.RemoteIp!=null&&!IsLoopbackIp(req.RemoteIp))relaySkip=req.RemoteIp.ToString();}catch{}
string relayJson=authJson;
System.Threading.ThreadPool.QueueUserWorkItem(_=>{try{PushIngestToPeers(relayJson,relaySkip);}catch{}});
bool remotePgImp=imp_&&products!=null&&products.Count>0;
bool ticketFast=retailTicketPush&&(!bulkSku||serverPg);
// Imports with products, `itemsJs` pushes and fast ticket pushes skip the synchronous store merge.
// Of the rest, pushes that are bulk, have one to seven products or carry tickets get a full merge.
// Any others only apply supplier and catalog changes, with deletes handled apart from upserts.
if(!remotePgImp&&!itemsJs&&!ticketFast){
if(bulkSku||(products.Count>0&&products.Count<8||retailTicketPush)){
List<string> add=!retailTicketPush?sales:(freshSales??new List<string>());
MergeIngestNow(add,vouchers,products,catalog,suppliers,stocks);
}else{
if(HasSupplierDelete(suppliers))ApplySupplierDeletesNow(suppliers);
else if(suppliers!=null&&suppliers.Count>0){try{byte[] supBuf=null;MergeStoreSuppliersLocked(suppliers,ref supBuf);}catch{}}
if(HasCatalogDelete(catalog))ApplyCatalogDeletesNow(catalog);
else if(catalog!=null&&catalog.Count>0){
try{
if(ShopModulesReady())MergeStoreCatalogLocked(catalog);
else{lock(_shopWriteLock){EnsureShopRecovered();EnsureShopSplit();MergeStoreCatalogLocked(catalog);}}
}catch{}
}
}
}
}
mk[7]=sw.ElapsedMilliseconds;
// An immediate live merge is requested for exactly the cases that skipped the synchronous merge
// above, except that a ticket push without products gets the normal schedule.
if(imp_&&products!=null&&products.Count>0||itemsJs||retailTicketPush&&(!bulkSku||serverPg)&&products!=null&&products.Count>0)ScheduleLiveMerge(true);else ScheduleLiveMerge();
}else if((products.Count>0||stocks.Count>0)){
if(!prodPatched){try{PatchProdLites(products,stocks,null);}catch{}}
}
}finally{
if(!addTicket)AdoptHostSalesWithRows(adoptSales,null,forwardHold);
}
long inms=sw.ElapsedMilliseconds;
// Ingests of 400 ms or more are logged at most once per 10,000,000 ticks, which is one second.
// Checkpoints that were not reached show 0.
if(inms>=400){DateTime now=DateTime.UtcNow;long tk=now.Ticks;if(tk-_ingestLogTicks>10000000L){_ingestLogTicks=tk;try{BootLog.Mark("[host] ingest slow ms="+inms+" series="+mk[0]+" renum="+mk[1]+" disk="+mk[2]+" live="+mk[3]+" idx="+mk[4]+" save="+mk[5]+" push="+mk[6]+" file="+mk[7]+" s/p/st="+sales.Count+"/"+products.Count+"/"+stocks.Count);}catch{}}}string drJs="";
try{drJs=DrFinish(drCap,products,req);}catch{drJs="";}
// The counts reflect the lists after filtering and merging; for example, `stocks` holds only
// flagged rows plus rows derived from sales, and `sales` includes a solo receipt.
int any=200;string wire="{\"ok\":true"+drJs+",\"sales\":"+sales.Count+",\"stocks\":"+stocks.Count+",\"products\":"+products.Count+",\"catalog\":"+catalog.Count+",\"suppliers\":"+suppliers.Count+",\"renames\":"+renames+",\"ids\":"+ids+",\"conflicts\":["+conflictsJson+"],\"nextId\":"+_shopNextId+(ipsJson!=null?",\"stockAdds\":"+ipsJson:"")+(upCnt>0||dnCnt>0?",\"markupUp\":"+upCnt+",\"markupDown\":"+dnCnt+",\"markupRows\":["+(csRows!=null?csRows.ToString():"")+"]":"")+(csUp>0?",\"chainHqPrice\":"+csUp:"")+"}";
return Json(any,wire);
}
private void RememberExplicitStockRows(List<string> products){RememberExplicitStockRows(products,false);}
/// <summary>
/// Turns each product row carrying a stock number into a minimal stock row, with `stockShop`
/// preferred over `stock` and written to both fields. Deleted rows, rows with no stock number and
/// rows with neither barcode nor a non-zero id are skipped. Example: id 5, barcode "A1", stockShop
/// 3, stock 7 gives id 5, barcode "A1", stock 3, stockShop 3.
/// </summary>
private void RememberExplicitStockRows(List<string> products,bool keepAll){
if(products==null||products.Count==0)return;
List<string> rows=new List<string>();
for(int i=0;i<products.Count;i++){
string p=products[i];
if(string.IsNullOrEmpty(p))continue;
string del=ShopTicketSync.JsonBare(p,"deleted");if(del=="true"||del=="1")continue;
string shop=JsonNumber(p,"stockShop");string st=JsonNumber(p,"stock");
if(shop.Length==0&&st.Length==0)continue;
// The id is read as a bare number first, then as a string.
string id=ShopTicketSync.JsonBare(p,"id");if(id.Length==0)id=ShopTicketSync.JsonStr(p,"id");
string bc=ShopTicketSync.JsonStr(p,"barcode");
if(bc.Length==0&&(id.Length==0||id=="0"))continue;
string qty=shop.Length>0?shop:st;
System.Text.StringBuilder sb=new System.Text.StringBuilder();
sb.Append("{\"id\":");
if(id.Length>0&&id!="0")sb.Append(id);else sb.Append("0");
sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(bc));
sb.Append(",\"stock\":").Append(qty);
sb.Append(",\"stockShop\":").Append(qty);
string wh=JsonNumber(p,"stockWarehouse");if(wh.Length>0)sb.Append(",\"stockWarehouse\":").Append(wh);
// The stock timestamp falls back to `updatedAt` when `stockUpdatedAt` is absent.
string at=ShopTicketSync.JsonStr(p,"stockUpdatedAt");if(at.Length==0)at=ShopTicketSync.JsonStr(p,"updatedAt");
if(at.Length>0)sb.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(at));
sb.Append('}');
rows.Add(sb.ToString());
}
if(rows.Count==0)return;
bool saved=false;
// Rows are adopted under the live lock and saved outside it, and only when adoption reported a
// change.
lock(_liveLock){if(AdoptLiveStocksLocked(rows,keepAll)){_liveMemRev++;saved=true;}}
if(saved)SaveLiveTicketsOutside();
}
/// <summary>
/// An id of "0" counts as absent. A lookup that throws counts as not found.
/// </summary>
private bool HostHasProduct(string obj){
if(string.IsNullOrEmpty(obj))return false;
string bc=ShopTicketSync.JsonStr(obj,"barcode");
string id=ShopTicketSync.JsonBare(obj,"id");if(id.Length==0)id=ShopTicketSync.JsonStr(obj,"id");
if(id=="0")id="";
if(bc.Length==0&&id.Length==0)return false;
try{ProdLite pl=FindProdLite(bc,id);return pl!=null;}catch{return false;}
}
/// <summary>
/// Accepts either a bare `true`/`1` or the quoted strings "true"/"1".
/// </summary>
private static bool JsonFlagTrue(string obj,string key){
if(string.IsNullOrEmpty(obj)||string.IsNullOrEmpty(key))return false;
string bare=ShopTicketSync.JsonBare(obj,key);if(bare=="true"||bare=="1")return true;
string str=ShopTicketSync.JsonStr(obj,key);return str=="true"||str=="1";
}
/// <summary>
/// Copy-on-write: the same list instance comes back when nothing changed, which the caller tests
/// with `ReferenceEquals`. Deleted rows keep their `stockSet` flag and stock keys.
/// </summary>
private List<string> StripRemoteExistingProductStocks(List<string> products){
if(products==null||products.Count==0)return products;
List<string> copy=null;
for(int i=0;i<products.Count;i++){
string p=products[i];
if(string.IsNullOrEmpty(p))continue;
string del=ShopTicketSync.JsonBare(p,"deleted");if(del=="true"||del=="1")continue;
bool explicitSet=JsonFlagTrue(p,"stockSet");
string np=DropJsonObjectKey(p,"stockSet");
if(!explicitSet&&HostHasProduct(p))np=DropProductStockKeys(np);
if(np!=p){if(copy==null)copy=new List<string>(products);copy[i]=np;}
}
return copy??products;
}
/// <summary>
/// Always returns a new list; a null input gives an empty list. Kept rows lose their `stockSet`
/// key.
/// </summary>
private List<string> KeepExplicitStocks(List<string> stocks){
List<string> kept=new List<string>();
if(stocks==null)return kept;
for(int i=0;i<stocks.Count;i++){string s=stocks[i];if(!string.IsNullOrEmpty(s)&&JsonFlagTrue(s,"stockSet"))kept.Add(DropJsonObjectKey(s,"stockSet"));}
return kept;
}
/// <summary>
/// Looks up a product through the index while holding `_prodIdxLock`.
/// </summary>
private ProdLite IndexStockProd(string barcode,string id){
lock(_prodIdxLock){return FindProdLiteLocked(barcode,id);}
}
}
}
