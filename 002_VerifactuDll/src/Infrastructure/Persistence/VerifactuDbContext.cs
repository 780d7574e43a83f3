/*
 * Maps three entity types to their tables: invoicing records, submissions and events. Submissions
 * and events point at a record through FacturacionRecordId. By convention, every DateTime property
 * gets millisecond precision and the UTC-tagging converter, so dates read back with a UTC kind.
 */
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Domain.Entities;

namespace VerifactuDll.Infrastructure.Persistence;

public class VerifactuDbContext : DbContext
{
    public VerifactuDbContext(DbContextOptions<VerifactuDbContext> options) : base(options)
    {
    }

    public DbSet<FacturacionRecordEntity> FacturacionRecords => Set<FacturacionRecordEntity>();
    public DbSet<FacturacionSubmissionEntity> FacturacionSubmissions => Set<FacturacionSubmissionEntity>();
    public DbSet<FacturacionEventEntity> FacturacionEvents => Set<FacturacionEventEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<FacturacionRecordEntity>(e =>
        {
            e.ToTable("facturacion_records");
            e.HasKey(x => x.Id);
            // At most one record of each kind per invoice; a second insert with the same pair
            // fails when changes are saved.
            e.HasIndex(x => new { x.InvoiceId, x.RecordKind }).IsUnique();
            e.HasIndex(x => new { x.StoreId, x.CreatedAt });
            e.HasIndex(x => new { x.IssuerNif, x.CreatedAt });
            e.HasIndex(x => x.InvoiceUid);
            e.Property(x => x.IssuerNif).HasMaxLength(32).IsRequired();
            e.Property(x => x.RecordKind).HasMaxLength(20).IsRequired();
            e.Property(x => x.RecordPayload).HasColumnType("json").IsRequired();
            e.Property(x => x.CanonicalPayload).HasColumnType("text").IsRequired();
            // Hash columns hold 64 characters, the length of a hex-encoded SHA-256 digest; both
            // are required, so a record that starts a chain still needs a non-null PreviousHash.
            e.Property(x => x.PreviousHash).HasMaxLength(64).IsRequired();
            e.Property(x => x.CurrentHash).HasMaxLength(64).IsRequired();
            e.Property(x => x.Status).HasMaxLength(40).IsRequired();
        });

        modelBuilder.Entity<FacturacionSubmissionEntity>(e =>
        {
            e.ToTable("facturacion_submissions");
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.StoreId, x.FacturacionRecordId });
            e.Property(x => x.Status).HasMaxLength(40).IsRequired();
            e.Property(x => x.TransportErrorCode).HasMaxLength(40);
            e.Property(x => x.AeatEstadoEnvio).HasMaxLength(40);
            e.Property(x => x.AeatEstadoRegistro).HasMaxLength(40);
            e.Property(x => x.AeatErrorMessage).HasMaxLength(1500);
            e.Property(x => x.Csv).HasMaxLength(100);
            e.Property(x => x.RequestPayload).HasColumnType("text");
            e.Property(x => x.ResponsePayload).HasColumnType("text");
            // Foreign key without navigation properties; Restrict means a record that still has
            // submissions cannot be deleted until they are removed.
            e.HasOne<FacturacionRecordEntity>()
                .WithMany()
                .HasForeignKey(x => x.FacturacionRecordId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<FacturacionEventEntity>(e =>
        {
            e.ToTable("facturacion_events");
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.StoreId, x.FacturacionRecordId });
            e.Property(x => x.EventType).HasMaxLength(40).IsRequired();
            e.Property(x => x.EventData).HasColumnType("json").IsRequired();
            e.HasOne<FacturacionRecordEntity>()
                .WithMany()
                .HasForeignKey(x => x.FacturacionRecordId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Applies to every DateTime property in all three entities: stored to three fractional
        // digits, so sub-millisecond ticks are lost, and read back as UTC.
        configurationBuilder.Properties<DateTime>()
            .HavePrecision(3)
            .HaveConversion<UtcDateTimeConverter>();
    }
}
