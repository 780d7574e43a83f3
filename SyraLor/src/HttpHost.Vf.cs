/*
 * Decides whether the host runs in sandbox or production invoicing mode and serves that decision
 * over HTTP. VfsNow is where the decision is made: it merges the legal start dates, the shop data
 * from VfsReadShop and the persisted state loaded under _vfsLock. It may auto-start or recover a
 * lost start, then saves the state, writes start.json for the other processes and caches the
 * result as a snapshot. VfsSnapCached, VfsSnapFast and VfsRefreshAsync serve that snapshot
 * according to its age, while HandleVfStart and HandleVfStatus turn requests into state changes or
 * into JSON built by VfsFullJson. Methods ending in Locked expect _vfsLock to be held; they share
 * the cached state _vfs, which VfsSaveLocked clears when a write fails so callers can detect the
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Modo VERI*FACTU --------------------------------------------
        // La página le pregunta a la APP en qué modo está y ella manda:
        // SANDBOX por defecto, PRODUCCIÓN solo tras pulsar «Iniciar
        // VERI*FACTU» o al llegar la fecha legal.
        //
        // Estado extendido (spec verifactu-startup §4.1.1):
        //   %APPDATA%\Huasu\VfCert\vf-state.json
        // Push a Caja+Mirror: %APPDATA%\Huasu\VfCert\start.json
        // ----------------------------------------------------------------

        // Estado VF leído por muchos sitios: el nif se lee en C# nativo
        // (shop-settings y kv.json, solo si cambiaron) y el resultado queda
        // en un snapshot para no repetir lecturas seguidas.
        internal VfsSnap VfsNow()
        {
            // The snapshot is filled from fresh reads; Env and LiveAt are only assigned at the
            // end, so a state that is neither started nor in sandbox keeps whatever values VfsSnap
            // starts with.
            VfsSnap s = new VfsSnap();
            s.Test = TestMode.On;
            s.Now = VfsNowMs();
            // Any role other than slave, including an empty one, counts as host, and only the host
            // owns and writes the persisted state.
            s.Host = !string.Equals(DeviceRole(), "slave", StringComparison.OrdinalIgnoreCase);

            string legalIs, legalOther, legalSrc; long legalSeq;
            VfsLegalDates(out legalIs, out legalOther, out legalSrc, out legalSeq);
            s.LegalIs = legalIs; s.LegalOther = legalOther;
            s.LegalSrc = legalSrc; s.LegalSeq = legalSeq;

            VfsShop shop = VfsReadShop();
            s.ShopNif = shop.Nif;
            s.ShopName = shop.LegalName;
            // The guessed kind comes from the shop NIF and is the fallback whenever no valid kind
            // has been chosen or frozen.
            s.GuessKind = VfStart.GuessKind(shop.Nif);

            if (!s.Host)
            {
                // En slave no se escribe el estado: tira de la Caja.
                s.Kind = s.GuessKind;
                // The slave follows the guessed kind only, picking the legal date for "is" or the
                // other one; it returns before the snapshot cache is updated, so cached readers on
                // a slave recompute on every call.
                s.LegalDate = s.Kind == "is" ? legalIs : legalOther;
                s.LegalAt = VfStart.MadridMidnightUtcMs(s.LegalDate);
                s.DaysLeft = VfStart.DaysLeft(s.Now, s.LegalDate);
                VfsWriteStart(s);
                return s;
            }

            lock (_vfsLock)
            {
                bool isNew;
                // The state is loaded and changed under the same lock the POST handlers use, so a
                // manual start and an auto start cannot interleave.
                VfsState st = VfsLoadLocked(out isNew);
                // changed starts true for a fresh state so it is saved at least once; the seed
                // below takes the larger of the mirror seq and the start.json seq, never less than
                // 1, e.g. 0 and 3 give 3 and two zeros give 1.
                bool changed = isNew;
                // Primera instalación: semilla de installSeq, como mínimo 1.
                if (isNew) st.InstallSeq = Math.Max(1, Math.Max(shop.MirrorSeq, VfsStartJsonSeq()));
                // Recovery is attempted only while no start is recorded, so an existing start is
                // never replaced by data from the page mirror, start.json or legacy flags.
                if (st.StartedAt <= 0)
                    changed |= VfsRecoverLocked(st, shop, s.Now, isNew);

                // A kind stored in the state wins over the guess; KindChosen tells the page
                // whether one was actually picked.
                string kind = VfStart.ValidKind(st.Kind) ? st.Kind : s.GuessKind;
                s.KindChosen = VfStart.ValidKind(st.Kind);
                string legalDate = kind == "is" ? legalIs : legalOther;
                // legalAt is the Madrid midnight of the chosen legal date in UTC milliseconds; a
                // value of 0 or less disables the auto start below.
                long legalAt = VfStart.MadridMidnightUtcMs(legalDate);

                // AUTO-INICIO (patrón Mac BetaSetupDrawer.m:740): llegado su
                // día se pasa solo a PRODUCCIÓN, cada vez que se abre la app.
                if (st.StartedAt <= 0 && legalAt > 0 && s.Now >= legalAt)
                {
                    // The start is dated at the legal midnight rather than at the moment the app
                    // was opened, so opening it three days late still records the legal instant.
                    st.StartedAt = legalAt;
                    st.StartedBy = "auto";
                    st.LegalDate = legalDate;      // se queda con la fecha del día
                    st.KindAtStart = kind;
                    st.Nif = shop.Nif;
                    changed = true;
                    try { BootLog.Mark("[vf] auto start " + kind + " " + legalDate
                                       + " nif=" + (shop.Nif.Length > 0 ? "set" : "empty")); }
                    catch { }
                }

                if (st.StartedAt > 0)
                {
                    // Arrancado: mandan los CONGELADOS. Si el tipo de sociedad o la
                    // fecha legal cambian después, el que ya arrancó NO.
                    if (!VfStart.ValidKind(st.KindAtStart)) { st.KindAtStart = kind; changed = true; }
                    if (!VfStart.ValidYmd(st.LegalDate))    { st.LegalDate = legalDate; changed = true; }
                    // El NIF remoto NO es prueba de titularidad: lo ya congelado
                    // pesa siempre; el remoto solo rellena lo que está en blanco.
                    if (st.Nif.Length == 0 && shop.Nif.Length > 0) { st.Nif = shop.Nif; changed = true; }
                    // From here the frozen kind selects which of the current legal dates is
                    // reported; st.LegalDate is stored but not read back in this method.
                    kind = st.KindAtStart;
                    legalDate = kind == "is" ? legalIs : legalOther;
                    legalAt = VfStart.MadridMidnightUtcMs(legalDate);
                }

                // Only a real change is written, so repeated calls do not rewrite the file or move
                // updatedAt.
                if (changed) VfsSaveLocked(st);

                s.Started = st.StartedAt > 0;
                s.StartedAt = st.StartedAt;
                s.StartedBy = st.StartedBy;
                // The sandbox flag is reported only before the start; once started it is ignored
                // even if still stored as true.
                s.Sandbox = !s.Started && st.Sandbox;
                s.SandboxAt = st.SandboxAt;
                s.Kind = kind;
                s.LegalDate = legalDate;
                s.LegalAt = legalAt;
                s.DaysLeft = VfStart.DaysLeft(s.Now, legalDate);
                s.LockedNif = st.Nif;
                // A stored seq below 1 is reported as 1.
                s.InstallSeq = st.InstallSeq < 1 ? 1 : st.InstallSeq;
                s.PrevJson = st.PrevJson ?? "";
            }

            // In test mode a started state still reports SANDBOX, so PRODUCTION appears only with
            // TestMode off; liveAt is the start time, or in sandbox the time sandbox was switched
            // on.
            if (s.Started)        { s.Env = s.Test ? "SANDBOX" : "PRODUCTION"; s.LiveAt = s.StartedAt; }
            else if (s.Sandbox)   { s.Env = "SANDBOX"; s.LiveAt = s.SandboxAt; }
            VfsWriteStart(s);
            // Snapshot and tick are published together under _vfsSnapLock; the age checks in
            // VfsSnapCached and VfsSnapFast compare against this tick.
            lock (_vfsSnapLock) { _vfsSnap = s; _vfsSnapTick = Environment.TickCount; }
            return s;
        }

        /// <summary>Re-engancha el estado tras la PÉRDIDA del vf-state.json (reinstalación,
        /// unidad de red que no montó a tiempo). Cauces A y B: huella escrita por la
        /// página en el espejo de shop-settings y start.json de la Caja (solo si isNew).
        /// Cauce C: equipo EXISTENTE (espejo, kv o config.json con rastro de PRODUCCIÓN)
        /// sin huella → PRODUCCIÓN. Sin nada de eso devuelve false.</summary>
        bool VfsRecoverLocked(VfsState st, VfsShop shop, long now, bool isNew)
        {
            // Source A: a start time the page wrote into the shop-settings mirror; it is the only
            // source that also restores the frozen kind.
            if (shop.MirrorStartedAt > 0)
            {
                st.StartedAt = VfsFloorSec(shop.MirrorStartedAt);
                st.StartedBy = "restore";
                if (VfStart.ValidKind(shop.MirrorKind)) st.KindAtStart = shop.MirrorKind;
                try { BootLog.Mark("[vf] restore started from page mirror " + VfStart.IsoUtc(st.StartedAt)); } catch { }
                return true;
            }
            // Source B only applies to a fresh install; VfsStartJsonLiveAt also yields 0 in test
            // mode or when start.json is not in production.
            long caja = isNew ? VfsStartJsonLiveAt() : 0;
            if (caja > 0)
            {
                st.StartedAt = VfsFloorSec(caja);
                st.StartedBy = "restore";
                try { BootLog.Mark("[vf] restore started from start.json " + VfStart.IsoUtc(st.StartedAt)); } catch { }
                return true;
            }
            // Cauce C: hay rastro de que YA hubo producción.
            bool oper = shop.LegacyProd || shop.KvProd || shop.CfgProd;
            // Source C: production traces in the mirror, kv.json or config.json that carry no
            // start time of their own.
            if (oper)
            {
                // PRIORIDAD a la fecha de producción (espejo y luego kv); si no,
                // la de puesta en vivo; y si no hay ninguna, ahora.
                long legacy = shop.ProdLiveAt > 0 ? shop.ProdLiveAt : shop.KvProdLiveAt;
                // Example: ProdLiveAt 0, KvProdLiveAt 0, LiveAt 0 and KvLiveAt 5000 fall through
                // to 5000; if all four are 0 the start becomes now.
                if (legacy <= 0) legacy = shop.LiveAt > 0 ? shop.LiveAt : shop.KvLiveAt;
                if (legacy <= 0) legacy = now;                 // último momento real
                st.StartedAt = VfsFloorSec(legacy);
                st.StartedBy = "legacy";
                try { BootLog.Mark("[vf] legacy production -> started at " + VfStart.IsoUtc(st.StartedAt)); } catch { }
                return true;
            }
            // With nothing found the state stays unstarted, and the auto start or a manual start
            // can still happen later.
            return false;
        }

        // liveAt de un start.json en PRODUCCIÓN; 0 en modo pruebas o si no hay.
        long VfsStartJsonLiveAt()
        {
            // In test mode start.json never counts as proof of production, so recovery source B is
            // skipped.
            if (TestMode.On) return 0;
            try
            {
                string file = VfsStartFile();
                if (!File.Exists(file)) return 0;
                string text = File.ReadAllText(file, Encoding.UTF8);
                // Only a file whose env is PRODUCTION, in any letter case, yields a time; any read
                // or parse failure also gives 0.
                if (!string.Equals(ShopTicketSync.JsonStr(text, "env"), "PRODUCTION", StringComparison.OrdinalIgnoreCase))
                    return 0;
                return VfsParseIsoMs(ShopTicketSync.JsonStr(text, "liveAt"));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads the installSeq that start.json last carried, capped at 999; a missing file, a bad
        /// value or an error gives 0, which the seeding in VfsNow raises to at least 1.
        /// </summary>
        int VfsStartJsonSeq()
        {
            try
            {
                string file = VfsStartFile();
                if (!File.Exists(file)) return 0;
                string text = File.ReadAllText(file, Encoding.UTF8);
                return (int)Math.Min(999L, VfsLongOf(ShopTicketSync.JsonBare(text, "installSeq")));
            }
            catch { return 0; }
        }

        // Se llama con _vfsLock tomado. Prueba el fichero y su .bak.
        VfsState VfsLoadLocked(out bool isNew)
        {
            isNew = false;
            // Once loaded, the cached state is returned as is and isNew stays false, so only the
            // first load after startup or after a failed save can report a new state.
            if (_vfs != null) return _vfs;
            VfsState st = null;
            string file = VfsStateFile();
            // The .bak copy is tried only when the main file is missing, unreadable or not a JSON
            // object.
            string[] candidates = { file, file + ".bak" };
            for (int i = 0; i < candidates.Length && st == null; i++)
            {
                try
                {
                    if (File.Exists(candidates[i]))
                        st = VfsParseState(File.ReadAllText(candidates[i], Encoding.UTF8));
                }
                catch { st = null; }
            }
            // With neither file usable a blank state is created and marked new, which triggers
            // seeding and recovery in VfsNow.
            if (st == null)
            {
                st = new VfsState();
                isNew = true;
            }
            _vfs = st;
            return st;
        }

        static VfsState VfsParseState(string text)
        {
            Dictionary<string, object> root = MiniJson.Parse(text ?? "") as Dictionary<string, object>;
            // Text that is not a JSON object makes the file count as unusable, so the caller moves
            // on to the .bak copy.
            if (root == null) return null;
            VfsState st = new VfsState();
            st.Kind = MiniJson.Str(root, "kind");
            // An unknown kind is blanked so the guessed kind is used instead.
            if (!VfStart.ValidKind(st.Kind)) st.Kind = "";
            object sandbox = MiniJson.Get(root, "sandbox");
            // Only a value parsed as a boolean true turns sandbox on; a string such as "true"
            // leaves it off.
            st.Sandbox = sandbox is bool && (bool)sandbox;
            st.SandboxAt = MiniJson.Long(root, "sandboxAt");
            st.StartedAt = MiniJson.Long(root, "startedAt");
            st.StartedBy = MiniJson.Str(root, "startedBy");
            st.StartUser = MiniJson.Str(root, "startUser");
            st.LegalDate = MiniJson.Str(root, "legalDate");
            st.KindAtStart = MiniJson.Str(root, "kindAtStart");
            st.Nif = VfStart.NormNif(MiniJson.Str(root, "nif"));
            long seq = MiniJson.Long(root, "installSeq");
            // installSeq outside 1..999, including a missing value, falls back to 1.
            st.InstallSeq = seq >= 1 && seq < 1000 ? (int)seq : 1;
            object prev = MiniJson.Get(root, "prev");
            // prev is kept as raw JSON text and only when it is an array, so VfsSaveLocked and
            // VfsFullJson can splice it back unchanged.
            st.PrevJson = prev is List<object> ? VfsToJson(prev) : "";
            st.UpdatedAt = MiniJson.Long(root, "updatedAt");
            return st;
        }

        void VfsSaveLocked(VfsState st)
        {
            // updatedAt is refreshed on every save; the JSON is built by hand with
            // invariant-culture numbers so the output does not depend on the machine locale.
            st.UpdatedAt = VfStart.ToMs(DateTime.UtcNow);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"v\":1");
            sb.Append(",\"kind\":").Append(JsonQuote(st.Kind ?? ""));
            sb.Append(",\"sandbox\":").Append(st.Sandbox ? "true" : "false");
            sb.Append(",\"sandboxAt\":").Append(st.SandboxAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"startedAt\":").Append(st.StartedAt.ToString(CultureInfo.InvariantCulture));
            // startedAtIso is a readable copy of startedAt; VfsParseState ignores it and reads
            // only the millisecond value.
            sb.Append(",\"startedAtIso\":").Append(JsonQuote(VfStart.IsoUtc(st.StartedAt)));
            sb.Append(",\"startedBy\":").Append(JsonQuote(st.StartedBy ?? ""));
            sb.Append(",\"startUser\":").Append(JsonQuote(st.StartUser ?? ""));
            sb.Append(",\"legalDate\":").Append(JsonQuote(st.LegalDate ?? ""));
            sb.Append(",\"kindAtStart\":").Append(JsonQuote(st.KindAtStart ?? ""));
            sb.Append(",\"nif\":").Append(JsonQuote(st.Nif ?? ""));
            sb.Append(",\"installSeq\":").Append((st.InstallSeq < 1 ? 1 : st.InstallSeq).ToString(CultureInfo.InvariantCulture));
            // prev is appended raw, relying on VfsParseState having re-serialized it as a JSON
            // array; it is left out when empty.
            if (!string.IsNullOrEmpty(st.PrevJson)) sb.Append(",\"prev\":").Append(st.PrevJson);
            sb.Append(",\"updatedAt\":").Append(st.UpdatedAt.ToString(CultureInfo.InvariantCulture));
            sb.Append('}');
            // A failed write drops the cached state, so the next load reads the file again and
            // the caller can see that nothing was stored.
            try { if (!WriteAtomicOk(VfsStateFile(), Encoding.UTF8.GetBytes(sb.ToString()))) _vfs = null; }
            catch { _vfs = null; }
        }

        // start.json para la Caja y el Mirror; solo se reescribe si cambió.
        void VfsWriteStart(VfsSnap s)
        {
            // The whole text is built first so it can be compared with the last written copy
            // before touching the disk.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"env\":").Append(JsonQuote(s.Env));
            // liveAt appears only when there is a positive live time and env is not OFF.
            if (s.LiveAt > 0 && s.Env != "OFF")
                sb.Append(",\"liveAt\":").Append(JsonQuote(VfStart.IsoUtc(s.LiveAt)));
            // The frozen NIF takes precedence over the current shop NIF, so once a NIF is locked
            // later edits in shop-settings do not reach start.json.
            string nif = s.LockedNif.Length > 0 ? s.LockedNif : s.ShopNif;
            sb.Append(",\"nif\":").Append(JsonQuote(nif));
            // Fixed system and software identifiers follow; they do not depend on the snapshot.
            sb.Append(",\"sysNif\":").Append(JsonQuote("X0000000T"));
            sb.Append(",\"sysName\":").Append(JsonQuote("PRINERIX VELNOVIK"));
            sb.Append(",\"softwareName\":").Append(JsonQuote("SYRALOR"));
            sb.Append(",\"softwareId\":").Append(JsonQuote("HS"));
            sb.Append(",\"multiOt\":\"N\"");
            sb.Append(",\"installSeq\":").Append(s.InstallSeq.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"storeType\":").Append(JsonQuote(s.Kind));
            sb.Append(",\"legalDate\":").Append(JsonQuote(s.LegalDate));
            if (s.Started) sb.Append(",\"startedBy\":").Append(JsonQuote(s.StartedBy));
            if (s.Test)
            {
                string endpoint = (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_ENDPOINT") ?? "").Trim();
                string thumb = (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_THUMB") ?? "").Trim();
                if (endpoint.StartsWith("https://127.0.0.1:", StringComparison.OrdinalIgnoreCase))
                    sb.Append(",\"endpointSandbox\":").Append(JsonQuote(endpoint))
                      .Append(",\"endpointProduction\":").Append(JsonQuote(endpoint));
                if (thumb.Length > 0)
                    sb.Append(",\"testServerThumbprint\":").Append(JsonQuote(thumb));
            }
            sb.Append('}');
            string text = sb.ToString();
            string file = VfsStartFile();

            lock (_vfsLock)
            {
                // The last written text is loaded from disk on first use, so a restart with an
                // unchanged snapshot does not rewrite the file.
                if (_vfsStartText == null)
                {
                    try { if (File.Exists(file)) _vfsStartText = File.ReadAllText(file, Encoding.UTF8); }
                    catch { }
                }
                // The write is skipped only if the text matches and the file still exists, so a
                // deleted start.json is written again.
                if (text == _vfsStartText && File.Exists(file)) return;
            }

            // The write runs outside _vfsLock; the cached text is updated only after a successful
            // write, so a failed write is retried on the next call.
            bool ok;
            try { ok = WriteAtomicOk(file, Encoding.UTF8.GetBytes(text)); }
            catch { ok = false; }
            if (!ok) return;

            lock (_vfsLock) { _vfsStartText = text; }
            try
            {
                BootLog.Mark("[vf] start.json env=" + s.Env
                             + (s.LiveAt > 0 ? " liveAt=" + VfStart.IsoUtc(s.LiveAt) : "")
                             + " seq=" + s.InstallSeq);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds JSON from MiniJson values recursively; doubles use the round-trip format and
        /// any other type is written as its invariant string in quotes, e.g. a list of 1.5, "a" and
        /// true becomes [1.5,"a",true].
        /// </summary>
        static string VfsToJson(object v)
        {
            if (v == null) return "null";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is string) return JsonQuote((string)v);
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is long) return ((long)v).ToString(CultureInfo.InvariantCulture);

            List<object> list = v as List<object>;
            if (list != null)
            {
                StringBuilder sb = new StringBuilder("[");
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(VfsToJson(list[i]));
                }
                return sb.Append(']').ToString();
            }

            Dictionary<string, object> map = v as Dictionary<string, object>;
            if (map != null)
            {
                StringBuilder sb = new StringBuilder("{");
                bool first = true;
                // Keys are written in the dictionary's enumeration order.
                foreach (KeyValuePair<string, object> kv in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonQuote(kv.Key)).Append(':').Append(VfsToJson(kv.Value));
                }
                return sb.Append('}').ToString();
            }

            return JsonQuote(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the cached snapshot while it is younger than maxAgeMs, otherwise recomputes
        /// synchronously through VfsNow, which also replaces the cache; the int subtraction of
        /// TickCount values stays correct across wrap-around for ages under about 24.8 days.
        /// </summary>
        internal VfsSnap VfsSnapCached(int maxAgeMs)
        {
            lock (_vfsSnapLock)
            {
                if (_vfsSnap != null && Environment.TickCount - _vfsSnapTick < maxAgeMs)
                    return _vfsSnap;
            }
            return VfsNow();
        }

        // Devuelve el último snapshot al instante; si está viejo lo refresca en segundo plano.
        internal VfsSnap VfsSnapFast(int freshMs, out bool stale)
        {
            // Snapshot and tick are copied together under the lock so the age check matches the
            // snapshot returned.
            VfsSnap snap;
            int tick;
            lock (_vfsSnapLock)
            {
                snap = _vfsSnap;
                tick = _vfsSnapTick;
            }
            stale = false;
            // With no snapshot yet there is nothing to serve, so the first caller waits for
            // VfsNow.
            if (snap == null) return VfsNow();
            if (Environment.TickCount - tick >= freshMs)
            {
                stale = true;
                // The stale snapshot is still returned now; the refreshed one reaches the cache
                // for later callers.
                VfsRefreshAsync();
            }
            return snap;
        }

        internal void VfsRefreshAsync()
        {
            // The 0 to 1 exchange lets only one refresh be queued at a time; further calls return
            // at once while one is pending.
            if (Interlocked.CompareExchange(ref _vfsRefreshing, 1, 0) != 0) return;
            try
            {
                // If queuing itself throws, the outer catch clears the flag so refreshes are not
                // blocked for good.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        // Errors from VfsNow are swallowed, and the finally clears the flag so a
                        // later refresh can run.
                        try { VfsNow(); } catch { }
                    }
                    finally { Interlocked.Exchange(ref _vfsRefreshing, 0); }
                });
            }
            catch { Interlocked.Exchange(ref _vfsRefreshing, 0); }
        }

        // Lee shop-settings, kv.json y config.json solo si cambiaron; si no,
        // reutiliza lo leído la última vez.
        VfsShop VfsReadShop()
        {
            // _vfsReadLock guards the three stamp fields and _vfsShop, so two readers never
            // compare against a half-updated stamp.
            lock (_vfsReadLock)
            {
                // Each source is handled on its own: a changed file refreshes only its fields and
                // the rest are copied from the previous result.
                VfsShop prev = _vfsShop;
                VfsShop shop = new VfsShop();
                bool changed;

                string text = VfsReadIfChanged(ShopSettingsFile(), ref _vfsShopStamp, out changed);
                // A deleted file returns an empty string with changed set, so its fields are
                // rebuilt from empty text instead of carried over.
                if (changed && text != null)
                {
                    byte[] raw;
                    // The settings may be nested under a settings key; if extracting it fails or
                    // yields two bytes or fewer, the whole text is parsed as is.
                    try { raw = ShopTicketSync.CopyValueRaw(Encoding.UTF8.GetBytes(text), "settings"); }
                    catch { raw = null; }
                    string settings = raw != null && raw.Length > 2 ? Encoding.UTF8.GetString(raw) : text;
                    shop.Nif = VfStart.NormNif(ShopTicketSync.JsonStr(settings, "shopNif"));
                    shop.LegalName = ShopTicketSync.JsonStr(settings, "shopLegalName").Trim();
                    // shopName is the fallback when no legal name is set.
                    if (shop.LegalName.Length == 0)
                        shop.LegalName = ShopTicketSync.JsonStr(settings, "shopName").Trim();
                    string env = ShopTicketSync.JsonStr(settings, "verifactuEnv");
                    string locked = ShopTicketSync.JsonBare(settings, "verifactuProdLocked");
                    // Legacy production means either env PRODUCTION or the locked flag written as
                    // a bare true.
                    shop.LegacyProd = string.Equals(env, "PRODUCTION", StringComparison.OrdinalIgnoreCase) || locked == "true";
                    shop.ProdLiveAt = VfsLongOf(ShopTicketSync.JsonBare(settings, "verifactuProdLiveAt"));
                    shop.LiveAt = VfsLongOf(ShopTicketSync.JsonBare(settings, "verifactuLiveAt"));
                    shop.MirrorStartedAt = VfsLongOf(ShopTicketSync.JsonBare(settings, "verifactuStartedAt"));
                    shop.MirrorKind = ShopTicketSync.JsonStr(settings, "verifactuShopKind");
                    // MirrorSeq is capped at 999 like the start.json seq; non-positive or
                    // unparsable values become 0 through VfsLongOf.
                    shop.MirrorSeq = (int)Math.Min(999L, VfsLongOf(ShopTicketSync.JsonBare(settings, "verifactuInstallSeq")));
                }
                else
                {
                    shop.Nif = prev.Nif;
                    shop.LegalName = prev.LegalName;
                    shop.LegacyProd = prev.LegacyProd;
                    shop.ProdLiveAt = prev.ProdLiveAt;
                    shop.LiveAt = prev.LiveAt;
                    shop.MirrorStartedAt = prev.MirrorStartedAt;
                    shop.MirrorKind = prev.MirrorKind;
                    shop.MirrorSeq = prev.MirrorSeq;
                }

                string kv = VfsReadIfChanged(Path.Combine(StoreDir(), "kv.json"), ref _vfsKvStamp, out changed);
                if (changed && kv != null)
                {
                    // kv.json values are read with JsonStr: the lock counts only as "1" and the
                    // env only as PRODUCTION in any case.
                    shop.KvProd = ShopTicketSync.JsonStr(kv, "torrelor_vf_prod_locked") == "1"
                               || string.Equals(ShopTicketSync.JsonStr(kv, "torrelor_vf_env"), "PRODUCTION", StringComparison.OrdinalIgnoreCase);
                    shop.KvProdLiveAt = VfsLongOf(ShopTicketSync.JsonStr(kv, "torrelor_vf_prod_live_at"));
                    shop.KvLiveAt = VfsLongOf(ShopTicketSync.JsonStr(kv, "torrelor_vf_live_at"));
                }
                else
                {
                    shop.KvProd = prev.KvProd;
                    shop.KvProdLiveAt = prev.KvProdLiveAt;
                    shop.KvLiveAt = prev.KvLiveAt;
                }

                // config.json contributes only its environment flag.
                string cfg = VfsReadIfChanged(Path.Combine(VfsDir(), "config.json"), ref _vfsCfgStamp, out changed);
                if (changed && cfg != null)
                    shop.CfgProd = string.Equals(ShopTicketSync.JsonStr(cfg, "environment"), "PRODUCTION", StringComparison.OrdinalIgnoreCase);
                else
                    shop.CfgProd = prev.CfgProd;

                _vfsShop = shop;
                return shop;
            }
        }

        // null = sin cambios (o no legible ahora); "" = el fichero ya no existe.
        static string VfsReadIfChanged(string file, ref long stamp, out bool changed)
        {
            changed = false;
            try
            {
                FileInfo info = new FileInfo(file);
                // The stamp mixes the last write time with the length shifted left by 20 bits, so
                // a rewrite with the same time but a new size still counts as a change; a missing
                // file stamps as 0.
                long current = info.Exists ? info.LastWriteTimeUtc.Ticks ^ (info.Length << 20) : 0L;
                // An unchanged stamp returns null without reading the file.
                if (current == stamp) return null;
                // If FileInfo sees no file but StoreFile still reports one, the result is treated
                // as unchanged rather than as a deletion.
                if (!info.Exists && StoreFile.Exists(file)) return null;
                if (!info.Exists)
                {
                    // A real deletion resets the stamp to 0, so the next check of the
                    // still-missing file matches and is not reported again.
                    stamp = 0;
                    changed = true;
                    return "";
                }
                string text = StoreFile.ReadText(file);
                // If StoreFile cannot read the text the stamp is left alone, so the read is
                // retried next time.
                if (text == null) return null;
                stamp = current;
                changed = true;
                return text;
            }
            catch { return null; }
        }

        static long VfsLongOf(string s)
        {
            double d;
            // Accepts a number with or without surrounding spaces and quotes, including decimals
            // and exponents, and truncates it, e.g. "12.9" gives 12; zero, negatives, values of
            // 9e15 or more, empty or unparsable text give 0.
            if (double.TryParse((s ?? "").Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                && d > 0 && d < 9e15)
                return (long)d;
            return 0;
        }

        HttpHost.HttpRes HandleVfStart(HttpHost.HttpReq req, string method)
        {
            // GET never changes persisted state; it records the page heartbeat and returns the
            // full snapshot.
            if (method == "GET")
            {
                // ?alive=1: la página anuncia que sigue mirando. ?local= son los
                // avisos sin enviar que lleva la página; ?lo= y ?ln= el más viejo.
                string q = req != null ? req.Path : "";
                if (QueryVal(q, "alive") == "1")
                {
                    // A missing or unparsable local count parses as 0, and negatives are stored as
                    // 0.
                    int pen; int.TryParse(QueryVal(q, "local") ?? "", out pen);
                    long oldest = VfsLongOf(QueryVal(q, "lo"));
                    string num = (QueryVal(q, "ln") ?? "").Trim();
                    // The oldest pending number is cut to 40 characters.
                    if (num.Length > 40) num = num.Substring(0, 40);
                    lock (_vfsSnapLock)
                    {
                        _vfsAliveTick = Environment.TickCount;
                        // 0 means never alive in VfsWindowAlive, so a tick that happens to be 0 is
                        // stored as 1.
                        if (_vfsAliveTick == 0) _vfsAliveTick = 1;
                        _vfsLocalPending = pen < 0 ? 0 : pen;   // -1 = sin preguntar aún
                        _vfsLocalOldest = oldest;
                        _vfsLocalOldestNum = num;
                    }
                }
                // QxWaitFirstMs bounds the snapshot age accepted here; an older one is rebuilt
                // synchronously.
                return Json(200, VfsFullJson(VfsSnapCached(QxWaitFirstMs)));
            }
            // Methods other than GET and POST get 405.
            if (method != "POST") return Json(405, "{\"ok\":false}");

            string body = BodyText(req != null ? req.Body : null);
            string op = PrinterBridge.JsonStr(body, "op");

            // El marcador del script (@torrelor-shop-switch) avisa de un cambio de shopId.
            if (op == "shopchange") return VfsShopChange(body);

            // shopchange has already returned above, so it needs neither a fresh snapshot nor the
            // host check; every other op reads the state fresh so its checks see current data.
            VfsSnap now = VfsNow();          // fresco antes de cualquier efecto
            // A slave never changes the state and gets 409.
            if (!now.Host) return Json(409, "{\"ok\":false,\"error\":\"slave\"}");

            if (op == "kind" || op == "sandbox")
            {
                // kind and sandbox can change only before the start; the check is repeated under
                // the lock because another request may start in between.
                if (now.Started) return Json(409, "{\"ok\":false,\"error\":\"started\"}");
                string kind = PrinterBridge.JsonStr(body, "kind");
                // on counts only as the bare literal true.
                bool box = ShopTicketSync.JsonBare(body, "on") == "true";
                if (op == "kind" && !VfStart.ValidKind(kind))
                    return Json(400, "{\"ok\":false,\"error\":\"bad_kind\"}");

                lock (_vfsLock)
                {
                    bool isNew;
                    VfsState st = VfsLoadLocked(out isNew);
                    if (st.StartedAt > 0) return Json(409, "{\"ok\":false,\"error\":\"started\"}");
                    if (op == "kind") st.Kind = kind;
                    else
                    {
                        // SandboxAt is set only on the off-to-on transition, so repeating on keeps
                        // the first time and turning it off leaves the old time stored.
                        if (box && !st.Sandbox) st.SandboxAt = VfsFloorSec(VfsNowMs());
                        st.Sandbox = box;
                    }
                    VfsSaveLocked(st);
                    // VfsSaveLocked clears _vfs when the write fails, which is how a failed save
                    // becomes a 500 here.
                    if (_vfs == null) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
                }
                try { BootLog.Mark("[vf] " + op + " " + (op == "kind" ? kind : (box ? "on" : "off"))); } catch { }
                // The response carries a freshly computed state, not the cached one.
                return Json(200, "{\"ok\":true,\"state\":" + VfsFullJson(VfsNow()) + "}");
            }

            if (op == "start")
            {
                // «Iniciar» escribe PRODUCCIÓN, congela NIF + fecha y no se deshace.
                if (!now.Started)
                {
                    // start is idempotent: once started it only returns the current state with
                    // 200.
                    string user = PrinterBridge.JsonStr(body, "user");
                    // The user name is cut to 60 characters.
                    if (user.Length > 60) user = user.Substring(0, 60);
                    lock (_vfsLock)
                    {
                        bool isNew;
                        VfsState st = VfsLoadLocked(out isNew);
                        // StartedAt is checked again under the lock so two concurrent starts
                        // record only the first.
                        if (st.StartedAt <= 0)
                        {
                            st.StartedAt = VfsFloorSec(VfsNowMs());
                            st.StartedBy = "manual";
                            st.StartUser = user;
                            // Kind, legal date and NIF are frozen from the snapshot taken at the
                            // top of this request; an empty NIF is filled later by VfsNow once the
                            // shop has one.
                            st.KindAtStart = now.Kind;
                            st.LegalDate = now.LegalDate;
                            st.Nif = now.ShopNif;
                            VfsSaveLocked(st);
                            if (_vfs == null) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
                        }
                    }
                    try { BootLog.Mark("[vf] manual start by " + (user.Length > 0 ? user : "?")); } catch { }
                }
                return Json(200, "{\"ok\":true,\"state\":" + VfsFullJson(VfsNow()) + "}");
            }

            // Any other op gets 400.
            return Json(400, "{\"ok\":false,\"error\":\"bad_op\"}");
        }

        /// <summary>Estado para el cliente. ?decl= sirve la declaración responsable
        /// (html, o pdf con ?decl=pdf).</summary>
        HttpHost.HttpRes HandleVfStatus(HttpHost.HttpReq req)
        {
            // Any non-empty decl serves the declaration: exactly pdf gives the PDF, any other
            // value the HTML.
            string decl = QueryVal(req != null ? req.Path : "", "decl") ?? "";
            if (decl.Length > 0)
            {
                bool pdf = decl == "pdf";
                // The files come from the legal folder under _www; a missing file gives 404 and a
                // read error 500.
                string file = Path.Combine(_www, "legal",
                    pdf ? "declaracion-responsable.pdf" : "declaracion-responsable.html");
                try
                {
                    if (!File.Exists(file)) return Json(404, "{\"ok\":false,\"error\":\"no_declaration\"}");
                    return new HttpRes(200, pdf ? "application/pdf" : "text/html; charset=utf-8",
                                       File.ReadAllBytes(file));
                }
                catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
            }
            // Otherwise returns the status JSON from a snapshot at most 3 seconds old.
            return Json(200, VfsStatusJson(VfsSnapCached(3000), false));
        }

        /// <summary>Estado embebido en (des)vinculación; puede ser una instantánea
        /// reciente. "null" si no está vinculado o si falla.</summary>
        string VfsInfoJson(bool paired)
        {
            // Returns the JSON literal null, not an empty string, so the result can be embedded
            // directly.
            if (!paired) return "null";
            try { return VfsStatusJson(VfsSnapCached(3000), false); }
            catch { return "null"; }
        }

        // ¿La página sigue mirando? (último ?alive=1 hace menos de 30 s)
        bool VfsWindowAlive()
        {
            int t;
            lock (_vfsSnapLock) { t = _vfsAliveTick; }
            if (t == 0) return false;                         // nunca preguntó
            int age = Environment.TickCount - t;              // marca monótona de ESTE proceso
            // A negative age is treated as not alive; the window is 30 seconds.
            return age >= 0 && age < 30000;
        }

        /// <summary>Snapshot COMPLETO — una sola decisión, todos los campos del
        /// mismo instante. `liveAt` es la FUENTE del contador; `host`, CUÁL
        /// bandeja manda; `now`, la hora del host.</summary>
        string VfsFullJson(VfsSnap s)
        {
            StringBuilder sb = new StringBuilder();
            // Every field comes from the one snapshot passed in, so the page never mixes values
            // from two decisions.
            sb.Append("{\"ok\":true,\"host\":").Append(s.Host ? "true" : "false");
            sb.Append(",\"test\":").Append(s.Test ? "true" : "false");
            sb.Append(",\"now\":").Append(s.Now.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"started\":").Append(s.Started ? "true" : "false");
            sb.Append(",\"startedAt\":").Append(s.StartedAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"startedBy\":").Append(JsonQuote(s.StartedBy));
            sb.Append(",\"sandbox\":").Append(s.Sandbox ? "true" : "false");
            sb.Append(",\"sandboxAt\":").Append(s.SandboxAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"env\":").Append(JsonQuote(s.Env));
            sb.Append(",\"liveAt\":").Append(s.LiveAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"kind\":").Append(JsonQuote(s.Kind));
            sb.Append(",\"kindChosen\":").Append(s.KindChosen ? "true" : "false");
            sb.Append(",\"guessKind\":").Append(JsonQuote(s.GuessKind));
            sb.Append(",\"shopNif\":").Append(JsonQuote(s.ShopNif));
            sb.Append(",\"shopName\":").Append(JsonQuote(s.ShopName));
            sb.Append(",\"lockedNif\":").Append(JsonQuote(s.LockedNif));
            sb.Append(",\"installSeq\":").Append(s.InstallSeq.ToString(CultureInfo.InvariantCulture));
            // An empty prev is sent as an empty array so the page always receives a list.
            sb.Append(",\"prev\":").Append(string.IsNullOrEmpty(s.PrevJson) ? "[]" : s.PrevJson);
            // The raw legal dates for both kinds, their source and sequence are nested under
            // legal, next to the date actually chosen.
            sb.Append(",\"legal\":{\"is\":").Append(JsonQuote(s.LegalIs)).Append(",\"other\":").Append(JsonQuote(s.LegalOther));
            sb.Append(",\"src\":").Append(JsonQuote(s.LegalSrc)).Append(",\"seq\":").Append(s.LegalSeq.ToString(CultureInfo.InvariantCulture)).Append('}');
            sb.Append(",\"legalDate\":").Append(JsonQuote(s.LegalDate));
            sb.Append(",\"legalAt\":").Append(s.LegalAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"daysLeft\":").Append(s.DaysLeft.ToString(CultureInfo.InvariantCulture));
            // os reports whether the bridge can run on this operating system; status nests the
            // VfsStatusJson form of the same snapshot.
            sb.Append(",\"os\":").Append(VerifactuBridge.CanRunOnThisOs() ? "true" : "false");
            sb.Append(",\"status\":").Append(VfsStatusJson(s, true));
            sb.Append('}');
            return sb.ToString();
        }
    }
}
