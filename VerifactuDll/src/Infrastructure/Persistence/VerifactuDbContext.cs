/*
 * Maps three tables with EF Core: chained records, events and submission attempts. Events and
 * submissions each point at a record through FacturacionRecordId, and there is no navigation
 * property on either side. Deleting a record that still has events or submissions is refused
 * rather than cascaded. Entity classes carry plain properties, and every length, precision, column
 * type and index is set in OnModelCreating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace VerifactuDll.Infrastructure.Persistence;

/// <summary>Chain storage (<c>facturacion_records</c> / <c>facturacion_events</c> /
/// <c>facturacion_submissions</c>).</summary>
public sealed class VerifactuDbContext : DbContext
{
    /// <summary>
    /// Options such as provider and connection string come from the caller, for example through
    /// dependency injection, so the context holds no configuration of its own.
    /// </summary>
    public VerifactuDbContext(DbContextOptions<VerifactuDbContext> options) : base(options) { }

    /// <summary>
    /// Each access calls Set&lt;T&gt;(), which returns the context's set for that entity, so no
    /// backing field is needed.
    /// </summary>
    public DbSet<FacturacionRecordEntity> FacturacionRecords => Set<FacturacionRecordEntity>();
    public DbSet<FacturacionEventEntity> FacturacionEvents => Set<FacturacionEventEntity>();
    public DbSet<FacturacionSubmissionEntity> FacturacionSubmissions => Set<FacturacionSubmissionEntity>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<FacturacionRecordEntity>(e =>
        {
            e.ToTable("facturacion_records");
            e.HasKey(x => x.Id);
            e.Property(x => x.IssuerNif).HasMaxLength(32);
            e.Property(x => x.RecordKind).HasMaxLength(20);
            // The store type name "json" is handed to the database provider as written, so the
            // chosen provider must support a column type by that name.
            e.Property(x => x.RecordPayload).HasColumnType("json");
            e.Property(x => x.CanonicalPayload).HasColumnType("text");
            e.Property(x => x.PreviousHash).HasMaxLength(64);
            e.Property(x => x.CurrentHash).HasMaxLength(64);
            e.Property(x => x.Status).HasMaxLength(40);
            // Precision 3 keeps three fractional-second digits in the database, so a value like
            // 12:00:00.1234567 is stored at millisecond resolution.
            e.Property(x => x.NextRetryAt).HasPrecision(3);
            e.Property(x => x.CreatedAt).HasPrecision(3);
            e.Property(x => x.UpdatedAt).HasPrecision(3);
            // At most one row per InvoiceId and RecordKind pair; a second insert of the same pair
            // fails at SaveChanges with a DbUpdateException.
            e.HasIndex(x => new { x.InvoiceId, x.RecordKind }).IsUnique();
            e.HasIndex(x => x.InvoiceUid);
            // Both composite indexes lead with an owner column (issuer or store), then CreatedAt,
            // which suits lookups by owner with a time range or ordering.
            e.HasIndex(x => new { x.IssuerNif, x.CreatedAt });
            e.HasIndex(x => new { x.StoreId, x.CreatedAt });
        });

        b.Entity<FacturacionEventEntity>(e =>
        {
            e.ToTable("facturacion_events");
            e.HasKey(x => x.Id);
            e.Property(x => x.EventType).HasMaxLength(40);
            e.Property(x => x.EventData).HasColumnType("json");
            e.Property(x => x.CreatedAt).HasPrecision(3);
            e.Property(x => x.UpdatedAt).HasPrecision(3);
            e.HasIndex(x => new { x.StoreId, x.FacturacionRecordId });
            // Restrict makes a delete of a record with events fail instead of removing or
            // orphaning those events.
            e.HasOne<FacturacionRecordEntity>()
                .WithMany()
                .HasForeignKey(x => x.FacturacionRecordId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<FacturacionSubmissionEntity>(e =>
        {
            e.ToTable("facturacion_submissions");
            e.HasKey(x => x.Id);
            e.Property(x => x.Status).HasMaxLength(40);
            e.Property(x => x.TransportErrorCode).HasMaxLength(40);
            e.Property(x => x.AeatEstadoEnvio).HasMaxLength(40);
            e.Property(x => x.AeatEstadoRegistro).HasMaxLength(40);
            // Error text is capped at 1500 characters by the column, so callers storing longer
            // messages must fit within that limit.
            e.Property(x => x.AeatErrorMessage).HasMaxLength(1500);
            e.Property(x => x.Csv).HasMaxLength(100);
            e.Property(x => x.TimestampPresentacion).HasPrecision(3);
            // Raw request and response bodies use "text" rather than a length-limited column, so
            // large payloads are not capped here.
            e.Property(x => x.RequestPayload).HasColumnType("text");
            e.Property(x => x.ResponsePayload).HasColumnType("text");
            e.Property(x => x.SubmittedAt).HasPrecision(3);
            e.Property(x => x.CompletedAt).HasPrecision(3);
            e.Property(x => x.CreatedAt).HasPrecision(3);
            e.Property(x => x.UpdatedAt).HasPrecision(3);
            e.HasIndex(x => new { x.StoreId, x.FacturacionRecordId });
            e.HasOne<FacturacionRecordEntity>()
                .WithMany()
                .HasForeignKey(x => x.FacturacionRecordId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}

public sealed class FacturacionRecordEntity
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long InvoiceId { get; set; }
    public string IssuerNif { get; set; } = "";
    public string RecordKind { get; set; } = "";
    public string RecordPayload { get; set; } = "";
    public string CanonicalPayload { get; set; } = "";
    public string PreviousHash { get; set; } = "";
    public string CurrentHash { get; set; } = "";
    public string Status { get; set; } = "";
    public string? InvoiceUid { get; set; }
    /// <summary>
    /// Flag stored as given; nothing in this mapping sets it or checks it against PreviousHash.
    /// </summary>
    public bool IsFirst { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class FacturacionEventEntity
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FacturacionRecordId { get; set; }
    public string EventType { get; set; } = "";
    public string EventData { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class FacturacionSubmissionEntity
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FacturacionRecordId { get; set; }
    /// <summary>
    /// No unique index covers FacturacionRecordId with AttemptNumber, so numbering of attempts per
    /// record is left to the code that inserts rows.
    /// </summary>
    public int AttemptNumber { get; set; }
    public string Status { get; set; } = "";
    public string? TransportErrorCode { get; set; }
    public string? AeatEstadoEnvio { get; set; }
    public string? AeatEstadoRegistro { get; set; }
    public int? AeatErrorCode { get; set; }
    public string? AeatErrorMessage { get; set; }
    public string? Csv { get; set; }
    public DateTime? TimestampPresentacion { get; set; }
    public string? RequestPayload { get; set; }
    public string? ResponsePayload { get; set; }
    public DateTime SubmittedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
