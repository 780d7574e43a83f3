using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Migrations
{
    [DbContext(typeof(VerifactuDbContext))]
    internal class VerifactuDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "9.0.0");

            modelBuilder.Entity("VerifactuDll.Domain.Entities.FacturacionEventEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                b.Property<DateTime>("CreatedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                b.Property<string>("EventData")
                    .IsRequired()
                    .HasColumnType("json")
                    .HasColumnName("event_data");

                b.Property<string>("EventType")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT")
                    .HasColumnName("event_type");

                b.Property<long>("FacturacionRecordId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("facturacion_record_id");

                b.Property<long>("StoreId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("store_id");

                b.Property<DateTime>("UpdatedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                b.HasKey("Id")
                    .HasName("pk_facturacion_events");

                b.HasIndex("FacturacionRecordId")
                    .HasDatabaseName("ix_facturacion_events_facturacion_record_id");

                b.HasIndex("StoreId", "FacturacionRecordId")
                    .HasDatabaseName("ix_facturacion_events_store_id_facturacion_record_id");

                b.ToTable("facturacion_events", (string)null);
            });

            modelBuilder.Entity("VerifactuDll.Domain.Entities.FacturacionRecordEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                b.Property<string>("CanonicalPayload")
                    .IsRequired()
                    .HasColumnType("text")
                    .HasColumnName("canonical_payload");

                b.Property<DateTime>("CreatedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                b.Property<long?>("CreatedBy")
                    .HasColumnType("INTEGER")
                    .HasColumnName("created_by");

                b.Property<string>("CurrentHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("current_hash");

                b.Property<long>("InvoiceId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("invoice_id");

                b.Property<string>("InvoiceUid")
                    .HasColumnType("TEXT")
                    .HasColumnName("invoice_uid");

                b.Property<bool>("IsFirst")
                    .HasColumnType("INTEGER")
                    .HasColumnName("is_first");

                b.Property<string>("IssuerNif")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT")
                    .HasColumnName("issuer_nif");

                b.Property<DateTime?>("NextRetryAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("next_retry_at");

                b.Property<string>("PreviousHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("previous_hash");

                b.Property<string>("RecordKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT")
                    .HasColumnName("record_kind");

                b.Property<string>("RecordPayload")
                    .IsRequired()
                    .HasColumnType("json")
                    .HasColumnName("record_payload");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT")
                    .HasColumnName("status");

                b.Property<long>("StoreId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("store_id");

                b.Property<DateTime>("UpdatedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                b.HasKey("Id")
                    .HasName("pk_facturacion_records");

                b.HasIndex("InvoiceUid")
                    .HasDatabaseName("ix_facturacion_records_invoice_uid");

                b.HasIndex("InvoiceId", "RecordKind")
                    .IsUnique()
                    .HasDatabaseName("ix_facturacion_records_invoice_id_record_kind");

                b.HasIndex("IssuerNif", "CreatedAt")
                    .HasDatabaseName("ix_facturacion_records_issuer_nif_created_at");

                b.HasIndex("StoreId", "CreatedAt")
                    .HasDatabaseName("ix_facturacion_records_store_id_created_at");

                b.ToTable("facturacion_records", (string)null);
            });

            modelBuilder.Entity("VerifactuDll.Domain.Entities.FacturacionSubmissionEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                b.Property<int?>("AeatErrorCode")
                    .HasColumnType("INTEGER")
                    .HasColumnName("aeat_error_code");

                b.Property<string>("AeatErrorMessage")
                    .HasMaxLength(1500)
                    .HasColumnType("TEXT")
                    .HasColumnName("aeat_error_message");

                b.Property<string>("AeatEstadoEnvio")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT")
                    .HasColumnName("aeat_estado_envio");

                b.Property<string>("AeatEstadoRegistro")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT")
                    .HasColumnName("aeat_estado_registro");

                b.Property<int>("AttemptNumber")
                    .HasColumnType("INTEGER")
                    .HasColumnName("attempt_number");

                b.Property<DateTime?>("CompletedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("completed_at");

                b.Property<DateTime>("CreatedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                b.Property<string>("Csv")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT")
                    .HasColumnName("csv");

                b.Property<long>("FacturacionRecordId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("facturacion_record_id");

                b.Property<string>("RequestPayload")
                    .HasColumnType("text")
                    .HasColumnName("request_payload");

                b.Property<string>("ResponsePayload")
                    .HasColumnType("text")
                    .HasColumnName("response_payload");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT")
                    .HasColumnName("status");

                b.Property<long>("StoreId")
                    .HasColumnType("INTEGER")
                    .HasColumnName("store_id");

                b.Property<DateTime>("SubmittedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("submitted_at");

                b.Property<DateTime?>("TimestampPresentacion")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("timestamp_presentacion");

                b.Property<string>("TransportErrorCode")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT")
                    .HasColumnName("transport_error_code");

                b.Property<DateTime>("UpdatedAt")
                    .HasPrecision(3)
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                b.HasKey("Id")
                    .HasName("pk_facturacion_submissions");

                b.HasIndex("FacturacionRecordId")
                    .HasDatabaseName("ix_facturacion_submissions_facturacion_record_id");

                b.HasIndex("StoreId", "FacturacionRecordId")
                    .HasDatabaseName("ix_facturacion_submissions_store_id_facturacion_record_id");

                b.ToTable("facturacion_submissions", (string)null);
            });

            modelBuilder.Entity("VerifactuDll.Domain.Entities.FacturacionEventEntity", b =>
            {
                b.HasOne("VerifactuDll.Domain.Entities.FacturacionRecordEntity", null)
                    .WithMany()
                    .HasForeignKey("FacturacionRecordId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired()
                    .HasConstraintName("fk_facturacion_events_facturacion_records_facturacion_record_id");
            });

            modelBuilder.Entity("VerifactuDll.Domain.Entities.FacturacionSubmissionEntity", b =>
            {
                b.HasOne("VerifactuDll.Domain.Entities.FacturacionRecordEntity", null)
                    .WithMany()
                    .HasForeignKey("FacturacionRecordId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired()
                    .HasConstraintName("fk_facturacion_submissions_facturacion_records_facturacion_record_id");
            });
        }
    }
}
