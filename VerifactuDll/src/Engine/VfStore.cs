/*
 * Keeps one SQLite invoicing ledger per environment, PRODUCTION or SANDBOX, in one directory, and
 * stores key-value metadata about how each file was claimed in a vf_meta table. On first use,
 * OpenLocked decides whether an existing file is reused, inherited with its records, or archived
 * and replaced. On every later call it re-checks the installation sequence, the locked NIF and the
 * live-at cutoff against the cached ledger. EnqueueAsync and CancelAsync check the settings, take
 * the shared semaphore, and chain a new ALTA or ANULACION to the issuer's last record by hash.
 * Each then inserts the record and its event in one transaction and raises Changed. OpenLocked
 * expects its caller to already hold that semaphore.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VerifactuDll.Application.Inputs;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;
using VerifactuDll.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace VerifactuDll.Engine;

/// <summary>
/// El libro de registros de facturación: cuál se usa en cada entorno, sus metadatos y la cola de ALTAs y ANULACIONes.
/// Toda escritura toma el mismo semáforo.
/// </summary>
public sealed class VfStore
{
    public const string ProductionFile = "verifactu.db";
    public const string SandboxFile = "verifactu-test.db";

    private readonly string _vfDir;
    private readonly string _machine;
    /// <summary>
    /// Read again each time a claim needs the inherited environment setting, and compared only
    /// after VfEnv.Normalize.
    /// </summary>
    private readonly Func<string?> _legacyConfigEnv;
    private readonly Action<string> _log;
    /// <summary>
    /// Injectable clock used for claimed_at, record timestamps and the clock check; Archive labels
    /// and AddEvent timestamps read the system clock instead.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// One slot, so at most one claim or enqueue runs at a time across OpenAsync, EnqueueAsync and
    /// CancelAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Cache of claimed ledgers keyed by the environment string, filled and reconciled by
    /// OpenLocked.
    /// </summary>
    private readonly Dictionary<string, VfDbInfo> _opened = [];

    /// <summary>
    /// Raised after a new record commits, while the semaphore is still held.
    /// </summary>
    public event Action? Changed;

    public VfStore(string vfDir, string machine, Func<string?> legacyConfigEnv, Action<string>? log = null,
        Func<DateTime>? utcNow = null)
    {
        _vfDir = vfDir;
        _machine = machine;
        _legacyConfigEnv = legacyConfigEnv;
        _log = log ?? (_ => { });
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>El semáforo de escritura compartido.</summary>
    public SemaphoreSlim WriteLock => _lock;

    /// <summary>
    /// Any value other than exactly "PRODUCTION" maps to the sandbox file.
    /// </summary>
    public string PathFor(string env) => Path.Combine(_vfDir, env == "PRODUCTION" ? ProductionFile : SandboxFile);

    /// <summary>
    /// Builds a new context on every call; the caller owns it and must dispose it.
    /// </summary>
    public static VerifactuDbContext Context(string path)
        => new(new DbContextOptionsBuilder<VerifactuDbContext>()
            .UseSqlite("Data Source=" + path).UseSnakeCaseNamingConvention().Options);

    /// <summary>
    /// El libro del entorno: se reclama la primera vez y queda en caché mientras exista el archivo.
    /// </summary>
    public VfDbInfo OpenLocked(string env, VfRuntimeSettings s)
    {
        // Only these two exact uppercase strings are accepted, and the start-file check runs
        // before any file is touched.
        if (env != "PRODUCTION" && env != "SANDBOX") throw new InvalidOperationException("bad_env");
        if (!s.HasStartFile) throw new InvalidOperationException("missing_start_state");

        var path = PathFor(env);
        VfDbInfo? info;
        // A cached entry is reused only while its file exists; a deleted file triggers a fresh
        // claim.
        if (_opened.TryGetValue(env, out var cached) && File.Exists(cached.Path)) info = cached;
        else
        {
            Directory.CreateDirectory(_vfDir);
            info = env == "PRODUCTION" ? ClaimProduction(path, s) : ClaimSandbox(path, s);
        }

        // Un libro es de una tienda: con otra instalación o con otro NIF se archiva y se empieza uno nuevo.
        if (ShopChanged(info, s))
        {
            // The archived path is recorded in the new ledger as archived_previous.
            var archived = Archive(info.Path, "shopchange");
            info = Create(env, path, "new", s.LiveAtUtc, null, archived, s);
        }
        else if (s.LockedNif != null && info.Nif == null)
        {
            // El libro aún sin NIF queda sellado con el NIF bloqueado.
            Meta.Write(path, new() { ["nif"] = s.LockedNif });
            // The with-copy keeps the cached info in step with the NIF just written to vf_meta.
            info = info with { Nif = s.LockedNif };
        }

        // Cambio del corte de operación real: en pruebas, un libro con registros anteriores al corte se archiva;
        // si no, se anota la nueva fecha.
        if (s.LiveAtUtc != null && info.LiveAtUtc != s.LiveAtUtc)
        {
            // Only a sandbox ledger is checked for earlier records; a production ledger with a
            // different cutoff just gets the new date written.
            var held = false;
            if (env == "SANDBOX")
            {
                using var probe = Context(info.Path);
                // Example: a sandbox record created at 09:00 and a new cutoff of 10:00 make this
                // true, so the ledger is archived as prelive.
                held = probe.FacturacionRecords.Any(x => x.CreatedAt < s.LiveAtUtc.Value);
            }
            if (held)
            {
                var archived = Archive(info.Path, "prelive");
                info = Create(env, path, "new", s.LiveAtUtc, null, archived, s);
            }
            else
            {
                // The round-trip "o" format is what Info parses back with RoundtripKind.
                Meta.Write(path, new() { ["live_at"] = s.LiveAtUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture) });
                info = info with { LiveAtUtc = s.LiveAtUtc };
            }
        }

        // The cache is overwritten after every reconciliation, so Peek sees the latest NIF and
        // cutoff.
        _opened[env] = info;
        return info;
    }

    /// <summary>
    /// A different install sequence always counts as a shop change; without a locked NIF, the NIF
    /// never causes one.
    /// </summary>
    private static bool ShopChanged(VfDbInfo info, VfRuntimeSettings s)
    {
        if (s.InstallSeq != info.InstallSeq) return true;
        if (s.LockedNif == null) return false;
        if (info.Nif != null) return info.Nif != s.LockedNif;
        // Sin NIF en la meta: los registros mandan.
        using var db = Context(info.Path);
        // An empty ledger returns false here, so it is sealed with the locked NIF instead of being
        // archived.
        return db.FacturacionRecords.Any(x => x.IssuerNif != s.LockedNif);
    }

    /// <summary>
    /// Example: machine "PC1" with sequence 1 gives "INST-PC1"; with sequence 3 it gives
    /// "INST-PC1-3".
    /// </summary>
    private string Inst(int seq) => "INST-" + _machine + (seq > 1 ? "-" + seq.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");

    /// <summary>Abre el libro del entorno bajo el semáforo.</summary>
    public async Task<VfDbInfo> OpenAsync(string env, VfRuntimeSettings s, CancellationToken ct = default)
    {
        // Waits on the shared semaphore because OpenLocked archives and writes metadata without
        // locking itself.
        await _lock.WaitAsync(ct);
        try { return OpenLocked(env, s); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Reads the cache without the semaphore and never claims a file; returns null if the
    /// environment was never opened or its file is gone.
    /// </summary>
    public VfDbInfo? Peek(string env) => _opened.TryGetValue(env, out var i) && File.Exists(i.Path) ? i : null;

    // ---------------------------------------------------------------- reclamar el libro

    private VfDbInfo ClaimSandbox(string path, VfRuntimeSettings s)
    {
        // An existing sandbox file is reused only if tagged SANDBOX; one with no metadata and no
        // records is reinitialised in place; anything else is archived as wrongenv.
        if (File.Exists(path))
        {
            bool fresh;
            using (var db = Context(path))
            {
                db.Database.EnsureCreated();
                var meta = Meta.Read(path);
                if (meta.TryGetValue("environment", out var e) && e == "SANDBOX") return Info("SANDBOX", path, meta);
                fresh = meta.Count == 0 && !db.FacturacionRecords.Any();
            }
            if (fresh) return Create("SANDBOX", path, "new", null, null, null, s);
            // quedó asignado al otro entorno: se guarda y se vuelve a empezar
            var archived = Archive(path, "wrongenv");
            return Create("SANDBOX", path, "new", null, null, archived, s);
        }

        var production = PathFor("PRODUCTION");
        // Meta.Peek is used so that checking the production file does not create a vf_meta table
        // in it.
        if (File.Exists(production) && VfEnv.Normalize(_legacyConfigEnv()) != "PRODUCTION"
            && Meta.Peek(production).Count == 0)
        {
            // Un libro de producción sin asignar y con configuración heredada que no es de producción
            // pasa a ser el de pruebas, con sus registros.
            SqliteConnection.ClearAllPools();
            // Pools are cleared first so no pooled connection keeps the production file open
            // during the move.
            File.Move(production, path);
            // The -wal and -shm files move with the database so pages not yet checkpointed stay
            // with it.
            foreach (var ext in new[] { "-wal", "-shm" })
                if (File.Exists(production + ext)) File.Move(production + ext, path + ext);
            _log("verifactu db 旧库 " + production + " 是测试记录，改名成测试库 " + path);
            string? inst;
            using (var db = Context(path))
            {
                db.Database.EnsureCreated();
                // The installation number of the moved records is carried over instead of
                // generating a new one.
                inst = LastInstallation(db);
            }
            return Create("SANDBOX", path, "legacy-sandbox", null, inst, null, s);
        }

        return Create("SANDBOX", path, "new", null, null, null, s);
    }

    private VfDbInfo ClaimProduction(string path, VfRuntimeSettings s)
    {
        // With no file, a production ledger is created stamped with the configured cutoff.
        if (!File.Exists(path)) return Create("PRODUCTION", path, "new", s.LiveAtUtc, null, null, s);
        string? why = null;
        using (var db = Context(path))
        {
            db.Database.EnsureCreated();
            var meta = Meta.Read(path);
            // A file tagged with any other environment falls through to archiving as wrongenv.
            if (meta.TryGetValue("environment", out var e))
            {
                if (e == "PRODUCTION") return Info("PRODUCTION", path, meta);
                why = "wrongenv";
            }
            else if (db.FacturacionRecords.Count() == 0)
            {
                // libro vacío sin asignar: se reutiliza el archivo
                db.Dispose();
                return Create("PRODUCTION", path, "new", s.LiveAtUtc, null, null, s);
            }
            else if (db.FacturacionSubmissions.Any(x => x.Csv != null || x.AeatEstadoRegistro == "Correcto"
                     || x.AeatEstadoRegistro == "AceptadoConErrores")
                && string.Equals(VfEnv.Normalize(_legacyConfigEnv()), "PRODUCTION", StringComparison.Ordinal))
            {
                // Con un acuse real y configuración heredada de producción, el libro se hereda como de producción.
                var inst = LastInstallation(db);
                db.Dispose();
                return Create("PRODUCTION", path, "legacy-production", s.LiveAtUtc, inst, null, s);
            }
            else if (s.LiveAtUtc != null && !db.FacturacionRecords.Any(x => x.CreatedAt < s.LiveAtUtc.Value))
            {
                var inst = LastInstallation(db);
                db.Dispose();
                return Create("PRODUCTION", path, "legacy-after-live", s.LiveAtUtc, inst, null, s);
            }
            else why = "prelive";
        }
        // Here why is either wrongenv or prelive, and it becomes part of the archive file name.
        var archivedPath = Archive(path, why!);
        return Create("PRODUCTION", path, "new", s.LiveAtUtc, null, archivedPath, s);
    }

    /// <summary>
    /// Works on the file at path whether new, emptied or inherited; existing tables and records are
    /// kept because EnsureCreated only adds a missing schema.
    /// </summary>
    private VfDbInfo Create(string env, string path, string origin, DateTime? liveAt, string? inst, string? archivedTo,
        VfRuntimeSettings s)
    {
        using (var db = Context(path)) db.Database.EnsureCreated();
        // Switches the file to WAL, which SQLite keeps in the database file for later connections.
        Meta.Wal(path);
        var now = _now();
        var meta = new Dictionary<string, string>
        {
            ["environment"] = env,
            ["origin"] = origin,
            ["claimed_at"] = now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["numero_instalacion"] = inst ?? Inst(s.InstallSeq),
            ["install_seq"] = s.InstallSeq.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        if (liveAt != null) meta["live_at"] = liveAt.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        if (archivedTo != null) meta["archived_previous"] = Path.GetFileName(archivedTo);
        if (s.LockedNif != null) meta["nif"] = s.LockedNif;
        // Write upserts, so these keys overwrite older values while any other keys already in
        // vf_meta stay.
        Meta.Write(path, meta);
        _log("verifactu db " + env + " " + origin + " " + path + (archivedTo != null ? " (旧库留档 " + archivedTo + ")" : ""));
        // Metadata is read back so the returned info reflects the merged table, not just the keys
        // set here.
        return Info(env, path, Meta.Read(path));
    }

    private static VfDbInfo Info(string env, string path, Dictionary<string, string> meta)
    {
        // A missing or unreadable claimed_at leaves the default DateTime value.
        DateTime.TryParse(meta.GetValueOrDefault("claimed_at") ?? "", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var ca);
        DateTime? live = DateTime.TryParse(meta.GetValueOrDefault("live_at") ?? "",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var l) ? l.ToUniversalTime() : null;
        // A missing, non-numeric or non-positive install_seq becomes 1; for example, "0" gives 1.
        var seq = int.TryParse(meta.GetValueOrDefault("install_seq"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) && n >= 1 ? n : 1;
        return new VfDbInfo(env, path, meta.GetValueOrDefault("origin") ?? "",
            meta.GetValueOrDefault("numero_instalacion") ?? "", ca, live,
            meta.GetValueOrDefault("archived_previous"), meta.GetValueOrDefault("nif"), seq);
    }

    private static string? LastInstallation(VerifactuDbContext db)
    {
        // Takes the record with the highest Id, whatever its kind.
        var rec = db.FacturacionRecords.OrderByDescending(x => x.Id)
            .Select(x => new { x.RecordKind, x.RecordPayload }).FirstOrDefault();
        // An empty ledger, a payload that is not JSON, or a missing or non-string
        // NumeroInstalacion returns null, so Create falls back to Inst.
        if (rec == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(rec.RecordPayload);
            if (doc.RootElement.TryGetProperty("SistemaInformatico", out var si)
                && si.ValueKind == JsonValueKind.Object
                && si.TryGetProperty("NumeroInstalacion", out var n) && n.ValueKind == JsonValueKind.String)
                return n.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Aparta el libro junto con sus ficheros -wal y -shm; no se borra.
    /// </summary>
    private string Archive(string path, string why)
    {
        // Pools are cleared so the file can be moved while earlier contexts still have pooled
        // connections.
        SqliteConnection.ClearAllPools();
        var label = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var name = Path.GetFileNameWithoutExtension(path);
        var dir = Path.GetDirectoryName(path)!;
        // Example: verifactu.db archived for prelive becomes verifactu-prelive-<local
        // yyyyMMdd-HHmmss>.db.
        var to = Path.Combine(dir, $"{name}-{why}-{label}.db");
        // A name already taken gets -2, then -3 and so on, so earlier archives are never
        // overwritten.
        for (var n = 2; File.Exists(to); n++) to = Path.Combine(dir, $"{name}-{why}-{label}-{n}.db");
        File.Move(path, to);
        foreach (var ext in new[] { "-wal", "-shm" })
            if (File.Exists(path + ext)) File.Move(path + ext, to + ext);
        _log("verifactu db archived " + path + " -> " + to);
        return to;
    }

    // ---------------------------------------------------------------- escritura de la cadena

    /// <summary>Un ALTA a su cola: un registro y su evento. Todo o nada.</summary>
    public async Task<VfEnqueueResult> EnqueueAsync(VfRuntimeSettings s, VerifactuInvoiceInput invoice,
        VerifactuStoreInput store, CancellationToken ct = default)
    {
        // These checks run before the semaphore, so a rejected call does not wait or open a
        // ledger.
        if (!s.IsOn) return new VfEnqueueResult(null, "verifactu_off");
        if (!s.HasStartFile) return new VfEnqueueResult(null, "missing_start_state");
        if (string.IsNullOrWhiteSpace(s.SysNif) || string.IsNullOrWhiteSpace(s.SysName))
            return new VfEnqueueResult(null, "missing_system_info");
        // Un NIF de tienda distinto del NIF bloqueado se rechaza.
        var storeNif = (store.TaxId ?? "").Trim().ToUpperInvariant();
        if (s.LockedNif != null && storeNif.Length > 0 && storeNif != s.LockedNif)
            return new VfEnqueueResult(null, "nif_mismatch");
        if (s.HasStartFile)
        {
            // Production needs a cutoff, and an invoice issued before the cutoff is refused, with
            // the issue time normalised by AsUtc.
            if (s.IsProduction && s.LiveAtUtc == null) return new VfEnqueueResult(null, "missing_live_at");
            if (s.LiveAtUtc != null && invoice.IssuedAt is { } issued && AsUtc(issued) < s.LiveAtUtc.Value)
                return new VfEnqueueResult(null, "before_live");
        }

        await _lock.WaitAsync(ct);
        try
        {
            // Opening under the lock may archive or replace the ledger before anything is written.
            var info = OpenLocked(s.Env, s);
            using var db = Context(info.Path);

            // Si la factura ya tiene su ALTA, se devuelve la existente como duplicada.
            if (db.FacturacionRecords.Where(x => x.RecordKind == "ALTA"
                && (x.InvoiceId == invoice.InvoiceId
                    || (invoice.InvoiceUid != null && invoice.InvoiceUid != "" && x.InvoiceUid == invoice.InvoiceUid)))
                .Select(x => (long?)x.Id).FirstOrDefault() is { } dup)
                return new VfEnqueueResult(dup, "duplicate_record", true);

            // Each issuer NIF has its own chain, whose tail is the issuer's highest Id; a broken
            // tail or a clock behind it stops the enqueue.
            var lastError = CheckLast(LastOf(db, storeNif), _now(), out var last);
            if (lastError != null) return new VfEnqueueResult(null, lastError);

            var now = _now();
            // The generation time is taken once and expressed in the store's time zone for the
            // record.
            var emitted = VerifactuTime.FromUtc(now, store.TimeZone);
            var system = SystemInfo(db, s, info, storeNif);
            var built = new FacturacionRecordBuilder().Build(invoice, store, system, emitted);
            if (built.Record == null) return new VfEnqueueResult(null, built.Error ?? "build_failed");
            var rec = built.Record;
            // A first record is hashed with no previous Huella.
            var chained = new VerifactuHashChain(null).Compute(rec, last?.Huella);
            if (chained.Huella == null) return new VfEnqueueResult(null, chained.Error ?? "hash_failed");

            // The transaction wraps both saves, so a failure leaves neither the record nor its
            // event.
            using var tx = db.Database.BeginTransaction();
            var entity = new FacturacionRecordEntity
            {
                StoreId = store.StoreId <= 0 ? 1 : store.StoreId,
                InvoiceId = invoice.InvoiceId,
                InvoiceUid = string.IsNullOrWhiteSpace(invoice.InvoiceUid) ? null : invoice.InvoiceUid.Trim(),
                IssuerNif = rec.Nif,
                RecordKind = "ALTA",
                RecordPayload = FacturacionRecordJson.Serialize(rec),
                CanonicalPayload = chained.CanonicalInput!,
                PreviousHash = last?.Huella ?? "",
                CurrentHash = chained.Huella,
                IsFirst = last == null,
                Status = "PENDING",
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.FacturacionRecords.Add(entity);
            // The first save assigns entity.Id, which AddEvent needs for FacturacionRecordId.
            db.SaveChanges();
            AddEvent(db, entity, "RECORD_CREATED",
                JsonSerializer.Serialize(new { invoiceId = invoice.InvoiceId, number = rec.NumSerieFactura, type = rec.TipoFactura }));
            db.SaveChanges();
            tx.Commit();
            Changed?.Invoke();
            return new VfEnqueueResult(entity.Id);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Una ANULACIÓN a la cola. Idempotente: sale una sola por factura.</summary>
    public async Task<VfEnqueueResult> CancelAsync(VfRuntimeSettings s, VerifactuCancellationInput input,
        VerifactuStoreInput store, CancellationToken ct = default)
    {
        // Unlike EnqueueAsync, no NIF or cutoff check is made; only the three setting checks run
        // before the lock.
        if (!s.IsOn) return new VfEnqueueResult(null, "verifactu_off");
        if (!s.HasStartFile) return new VfEnqueueResult(null, "missing_start_state");
        if (string.IsNullOrWhiteSpace(s.SysNif) || string.IsNullOrWhiteSpace(s.SysName))
            return new VfEnqueueResult(null, "missing_system_info");

        await _lock.WaitAsync(ct);
        try
        {
            var info = OpenLocked(s.Env, s);
            using var db = Context(info.Path);

            // An ANULACION already queued for the invoice returns its Id as a duplicate with no
            // error.
            if (db.FacturacionRecords.Where(x => x.InvoiceId == input.InvoiceId && x.RecordKind == "ANULACION")
                .Select(x => (long?)x.Id).FirstOrDefault() is { } dup)
                return new VfEnqueueResult(dup, null, true);

            // The most recent ALTA for the invoice supplies the issuer, number and issue date
            // being cancelled.
            var record = db.FacturacionRecords.Where(x => x.InvoiceId == input.InvoiceId && x.RecordKind == "ALTA")
                .OrderByDescending(x => x.Id).FirstOrDefault();
            if (record == null) return new VfEnqueueResult(null, "record_not_found");
            var rec = FacturacionRecordJson.Deserialize(record.RecordPayload);
            if (rec == null) return new VfEnqueueResult(null, "record_unreadable");

            // The cancellation joins the chain of the original ALTA's issuer, not the current
            // store's NIF.
            var lastError = CheckLast(LastOf(db, record.IssuerNif), _now(), out var last);
            if (lastError != null) return new VfEnqueueResult(null, lastError);

            var now = _now();
            var system = SystemInfo(db, s, info, record.IssuerNif);
            // The name comes from the store's legal name, then its trade name, and finally the
            // original record's NombreRazon.
            var nombre = (store.LegalName ?? "").Trim();
            if (nombre.Length == 0) nombre = (store.Name ?? "").Trim();
            if (nombre.Length == 0) nombre = rec.NombreRazon;
            var emitted = VerifactuTime.FromUtc(now, store.TimeZone);
            var anulacion = new FacturacionAnulacionRecord
            {
                SistemaInformatico = system,
                NombreRazon = nombre,
                NifEmisorAnulado = rec.Nif,
                NumSerieFacturaAnulada = rec.NumSerieFactura,
                FechaExpedicionFacturaAnulada = rec.FechaExpedicion,
                FechaHoraHusoGenRegistro = emitted,
            };
            // Chained to the previous Huella the same way as an ALTA, so both kinds share one
            // chain per issuer.
            var chained = new VerifactuHashChain(null).ComputeAnulacion(anulacion, last?.Huella);
            if (chained.Huella == null) return new VfEnqueueResult(null, chained.Error ?? "hash_failed");

            using var tx = db.Database.BeginTransaction();
            var entity = new FacturacionRecordEntity
            {
                StoreId = store.StoreId <= 0 ? 1 : store.StoreId,
                InvoiceId = input.InvoiceId,
                InvoiceUid = string.IsNullOrWhiteSpace(input.InvoiceUid) ? null : input.InvoiceUid.Trim(),
                IssuerNif = rec.Nif,
                RecordKind = "ANULACION",
                RecordPayload = FacturacionRecordJson.SerializeAnulacion(anulacion),
                CanonicalPayload = chained.CanonicalInput!,
                PreviousHash = last?.Huella ?? "",
                CurrentHash = chained.Huella,
                IsFirst = last == null,
                Status = "PENDING",
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.FacturacionRecords.Add(entity);
            // Saved before AddEvent so the event can point at the generated Id, all inside the
            // transaction.
            db.SaveChanges();
            AddEvent(db, entity, "ANULACION_CREATED",
                JsonSerializer.Serialize(new { invoiceId = input.InvoiceId, number = rec.NumSerieFactura }));
            db.SaveChanges();
            tx.Commit();
            Changed?.Invoke();
            return new VfEnqueueResult(entity.Id);
        }
        finally { _lock.Release(); }
    }

    /// <summary>El último registro de la cadena de un emisor.</summary>
    public static FacturacionRecordEntity? LastOf(VerifactuDbContext db, string issuerNif)
        => db.FacturacionRecords.Where(x => x.IssuerNif == issuerNif).OrderByDescending(x => x.Id).FirstOrDefault();

    /// <summary>
    /// La entrada del último registro para encadenar, o el motivo de no sellar uno nuevo: una huella inválida
    /// es una cadena rota.
    /// </summary>
    public static string? CheckLast(FacturacionRecordEntity? last, DateTime nowUtc, out FacturacionChainEntry? entry)
    {
        // A null last record is not an error: the entry stays null and the next record becomes the
        // first of the chain.
        entry = null;
        if (last == null) return null;
        // The tail must pass three checks: its hash is well formed, the SHA-256 hex of its
        // canonical payload equals it, and that payload contains the previous hash between
        // "&Huella=" and "&".
        if (!VerifactuHashChain.IsValidHuella(last.CurrentHash)
            || VerifactuHashChain.Sha256Hex(last.CanonicalPayload) != last.CurrentHash
            || !last.CanonicalPayload.Contains("&Huella=" + last.PreviousHash + "&", StringComparison.Ordinal))
            return "chain_broken";
        entry = StoredRecords.ToChainEntry(last);
        if (entry == null) return "chain_broken";
        // Si el último registro es más de un minuto posterior al reloj actual, el reloj va atrasado.
        if (entry.FechaHoraHusoGenRegistro is { } at
            && at > new DateTimeOffset(nowUtc, TimeSpan.Zero).AddMinutes(1))
            return "clock_behind_last_record";
        return null;
    }

    private static FacturacionSystemInfo SystemInfo(VerifactuDbContext db, VfRuntimeSettings s, VfDbInfo info,
        string issuerNif)
    {
        // Reports several issuers as "S" as soon as the ledger holds any record of a different
        // NIF.
        var multi = db.FacturacionRecords.Any(x => x.IssuerNif != issuerNif);
        // A blank version is sent as "0", and MultiOt passes through only as "S", otherwise "N".
        return new FacturacionSystemInfo(s.SysName.Trim(), s.SysNif.Trim().ToUpperInvariant(), s.SoftwareName,
            s.SoftwareId, string.IsNullOrWhiteSpace(s.Version) ? "0" : s.Version.Trim(), info.NumeroInstalacion,
            "S", s.MultiOt == "S" ? "S" : "N", multi ? "S" : "N");
    }

    /// <summary>
    /// Only adds the event; the caller saves it and must first have saved rec so its Id is set.
    /// </summary>
    public static void AddEvent(VerifactuDbContext db, FacturacionRecordEntity rec, string type, string data)
    {
        var now = DateTime.UtcNow;
        db.FacturacionEvents.Add(new FacturacionEventEntity
        {
            StoreId = rec.StoreId, FacturacionRecordId = rec.Id,
            EventType = type, EventData = data, CreatedAt = now, UpdatedAt = now,
        });
    }

    /// <summary>
    /// An Unspecified time is taken as already UTC and relabelled, not converted; a Local time is
    /// converted.
    /// </summary>
    private static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t, DateTimeKind.Local => t.ToUniversalTime(), _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };

    /// <summary>
    /// Metadatos del libro, guardados en la tabla <c>vf_meta</c> como pares clave-valor.
    /// </summary>
    public static class Meta
    {
        /// <summary>
        /// Creates vf_meta if missing, so Read and Write also create the table, and the file too if
        /// absent.
        /// </summary>
        private static SqliteConnection Open(string path)
        {
            var conn = new SqliteConnection("Data Source=" + path);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS \"vf_meta\" (\"key\" TEXT NOT NULL PRIMARY KEY, \"value\" TEXT NOT NULL);";
            cmd.ExecuteNonQuery();
            return conn;
        }

        /// <summary>Qué hay en el libro sin crear la tabla: si no está, queda vacío.</summary>
        public static Dictionary<string, string> Peek(string path)
        {
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path)) return m;
            using var conn = new SqliteConnection("Data Source=" + path);
            conn.Open();
            using (var has = conn.CreateCommand())
            {
                has.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='vf_meta';";
                if (Convert.ToInt64(has.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0) return m;
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT \"key\", \"value\" FROM \"vf_meta\";";
            using var r = cmd.ExecuteReader();
            while (r.Read()) m[r.GetString(0)] = r.GetString(1);
            return m;
        }

        /// <summary>Pone el libro en modo WAL.</summary>
        public static void Wal(string path)
        {
            using var conn = new SqliteConnection("Data Source=" + path);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            cmd.ExecuteScalar();
        }

        public static Dictionary<string, string> Read(string path)
        {
            using var conn = Open(path);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT \"key\", \"value\" FROM \"vf_meta\";";
            using var r = cmd.ExecuteReader();
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            while (r.Read()) m[r.GetString(0)] = r.GetString(1);
            return m;
        }

        /// <summary>
        /// All keys are upserted in one transaction; keys not in values are left untouched, and a
        /// failure commits none.
        /// </summary>
        public static void Write(string path, Dictionary<string, string> values)
        {
            using var conn = Open(path);
            using var tx = conn.BeginTransaction();
            foreach (var kv in values)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO \"vf_meta\" (\"key\", \"value\") VALUES ($k, $v) "
                    + "ON CONFLICT(\"key\") DO UPDATE SET \"value\" = excluded.\"value\";";
                cmd.Parameters.AddWithValue("$k", kv.Key);
                cmd.Parameters.AddWithValue("$v", kv.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }
}
