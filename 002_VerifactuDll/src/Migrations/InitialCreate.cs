/*
 * Creates the SQLite schema for three tables: a parent table of records, plus event and submission
 * tables whose rows each point at one record through a foreign key. Up creates the parent table
 * first, so the two child tables can declare their keys against it, and then adds lookup indexes.
 * Down drops the child tables before the parent. The store identifier is repeated on every table,
 * so each child table can be searched by store and record together without a join.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VerifactuDll.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each id is an integer key marked for SQLite AUTOINCREMENT, so ids from deleted rows
            // are not handed out again. Text limits such as 32, 20, 40 and 64 are length
            // declarations on TEXT columns. The "json" and "text" type names are accepted because
            // SQLite allows any declared type name. Nullable columns such as invoice_uid,
            // next_retry_at and created_by can be left empty on insert.
            migrationBuilder.CreateTable(
                name: "facturacion_records",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    invoice_id = table.Column<long>(type: "INTEGER", nullable: false),
                    store_id = table.Column<long>(type: "INTEGER", nullable: false),
                    invoice_uid = table.Column<string>(type: "TEXT", nullable: true),
                    issuer_nif = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    record_kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    record_payload = table.Column<string>(type: "json", nullable: false),
                    canonical_payload = table.Column<string>(type: "text", nullable: false),
                    previous_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    current_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    is_first = table.Column<bool>(type: "INTEGER", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    next_retry_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: true),
                    created_by = table.Column<long>(type: "INTEGER", nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint on this table. Foreign keys point
                    // into it from the other two tables but not out of it.
                    table.PrimaryKey("pk_facturacion_records", x => x.id);
                });

            // One record can own any number of event rows; event_data is required, so every event
            // row carries a payload.
            migrationBuilder.CreateTable(
                name: "facturacion_events",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    facturacion_record_id = table.Column<long>(type: "INTEGER", nullable: false),
                    store_id = table.Column<long>(type: "INTEGER", nullable: false),
                    event_type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    event_data = table.Column<string>(type: "json", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_facturacion_events", x => x.id);
                    // With Restrict, deleting a record that still has event rows fails. Its events
                    // must be removed first.
                    table.ForeignKey(
                        name: "fk_facturacion_events_facturacion_records_facturacion_record_id",
                        column: x => x.facturacion_record_id,
                        principalTable: "facturacion_records",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row is one attempt for a record, numbered by attempt_number. submitted_at is
            // required, but completed_at and every response field are nullable, so an attempt can
            // be stored before any reply arrives.
            migrationBuilder.CreateTable(
                name: "facturacion_submissions",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    facturacion_record_id = table.Column<long>(type: "INTEGER", nullable: false),
                    store_id = table.Column<long>(type: "INTEGER", nullable: false),
                    attempt_number = table.Column<int>(type: "INTEGER", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    aeat_estado_envio = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    aeat_estado_registro = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    transport_error_code = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    aeat_error_code = table.Column<int>(type: "INTEGER", nullable: true),
                    aeat_error_message = table.Column<string>(type: "TEXT", maxLength: 1500, nullable: true),
                    csv = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    timestamp_presentacion = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: true),
                    request_payload = table.Column<string>(type: "text", nullable: true),
                    response_payload = table.Column<string>(type: "text", nullable: true),
                    submitted_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    completed_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_facturacion_submissions", x => x.id);
                    // This is the same Restrict rule as for events. A record with submission rows
                    // cannot be deleted until those rows are gone.
                    table.ForeignKey(
                        name: "fk_facturacion_submissions_facturacion_records_facturacion_record_id",
                        column: x => x.facturacion_record_id,
                        principalTable: "facturacion_records",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This single-column index is still needed next to the composite one below. That index
            // leads with store_id, so it cannot serve a lookup by facturacion_record_id alone, for
            // example when a record's children are loaded or checked on delete.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_events_facturacion_record_id",
                table: "facturacion_events",
                column: "facturacion_record_id");

            // Used when queries filter by store first and then by record.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_events_store_id_facturacion_record_id",
                table: "facturacion_events",
                columns: new[] { "store_id", "facturacion_record_id" });

            // Enforces at most one row per invoice_id and record_kind pair. For example, invoice 7
            // may have one row of each kind, but a second row for invoice 7 with the same kind is
            // rejected on insert.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_invoice_id_record_kind",
                table: "facturacion_records",
                columns: new[] { "invoice_id", "record_kind" },
                unique: true);

            // This index is not unique, so several rows may share an invoice_uid, and rows with no
            // invoice_uid are allowed.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_invoice_uid",
                table: "facturacion_records",
                column: "invoice_uid");

            // created_at comes second in the key, so rows for a single issuer_nif can be
            // range-filtered or ordered by creation time from the index.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_issuer_nif_created_at",
                table: "facturacion_records",
                columns: new[] { "issuer_nif", "created_at" });

            // Works like the issuer index, but scoped by store.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_store_id_created_at",
                table: "facturacion_records",
                columns: new[] { "store_id", "created_at" });

            // Works like the event index, so submissions can be found by record alone.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_submissions_facturacion_record_id",
                table: "facturacion_submissions",
                column: "facturacion_record_id");

            // Serves store-scoped lookups of a record's submissions.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_submissions_store_id_facturacion_record_id",
                table: "facturacion_submissions",
                columns: new[] { "store_id", "facturacion_record_id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both child tables must go before facturacion_records, because their foreign keys
            // still reference it.
            migrationBuilder.DropTable(
                name: "facturacion_events");

            migrationBuilder.DropTable(
                name: "facturacion_submissions");

            // The parent table is dropped last, once nothing references it.
            migrationBuilder.DropTable(
                name: "facturacion_records");
        }
    }
}
