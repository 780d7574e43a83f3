/*
 * Creates the SQLite schema for three tables: facturacion_records holds one row per generated
 * record, and facturacion_events and facturacion_submissions each point back to a record through
 * facturacion_record_id. Up creates the parent table before the two child tables, because their
 * foreign keys need it, and then adds the indexes. Down drops the children before the parent. The
 * Sqlite:Autoincrement annotation makes each id an AUTOINCREMENT integer key, so ids are assigned
 * by the database and are not reused after deletes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VerifactuDll.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(VerifactuDbContext))]
    [Migration("20260819184011_InitialCreate")]
    public sealed class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each record keeps its JSON and XML bodies next to payload_hash, previous_hash and
            // is_first_record. latest_submission_id is a plain nullable integer with no foreign
            // key, so the database does not check that it matches a submission row. SQLite does
            // not enforce the maxLength values on TEXT columns; they only describe the model.
            migrationBuilder.CreateTable(
                name: "facturacion_records",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    store_id = table.Column<long>(type: "INTEGER", nullable: false),
                    invoice_id = table.Column<long>(type: "INTEGER", nullable: false),
                    document_type = table.Column<string>(type: "TEXT", nullable: true),
                    invoice_uid = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    issuer_nif = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    invoice_json = table.Column<string>(type: "json", nullable: false),
                    verifactu_document_xml = table.Column<string>(type: "text", nullable: false),
                    payload_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    previous_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    is_first_record = table.Column<bool>(type: "INTEGER", nullable: false),
                    record_kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    latest_submitted_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: true),
                    latest_submission_id = table.Column<long>(type: "INTEGER", nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // The id primary key is the target of both foreign keys declared below, so
                    // this table must exist before either child table is created.
                    table.PrimaryKey("pk_facturacion_records", x => x.id);
                });

            // Event rows store their details as JSON text. They carry store_id as well as the
            // record link, which lets the composite index below filter by store without joining.
            migrationBuilder.CreateTable(
                name: "facturacion_events",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    facturacion_record_id = table.Column<long>(type: "INTEGER", nullable: false),
                    store_id = table.Column<long>(type: "INTEGER", nullable: false),
                    event_type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    details = table.Column<string>(type: "json", nullable: false),
                    occurred_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // occurred_at and created_at are separate non-null timestamps, so an event's
                    // time can differ from when its row was inserted.
                    table.PrimaryKey("pk_facturacion_events", x => x.id);
                    // Restrict blocks deleting a record while any event still references it. The
                    // events have to be removed first, and nothing cascades.
                    table.ForeignKey(
                        name: "fk_facturacion_events_facturacion_records_facturacion_record_id",
                        column: x => x.facturacion_record_id,
                        principalTable: "facturacion_records",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A record can have many submission rows, told apart by attempt_number. Only
            // submission_state and submitted_at are required; the response, error, csv and
            // next_retry_at columns stay null until the code fills them.
            migrationBuilder.CreateTable(
                name: "facturacion_submissions",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    facturacion_record_id = table.Column<long>(type: "INTEGER", nullable: false),
                    store_id = table.Column<long>(type: "INTEGER", nullable: false),
                    attempt_number = table.Column<int>(type: "INTEGER", nullable: false),
                    submission_state = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    response_status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    record_status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    error_code = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    http_status_code = table.Column<int>(type: "INTEGER", nullable: true),
                    error_message = table.Column<string>(type: "TEXT", maxLength: 1500, nullable: true),
                    csv = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    responded_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: true),
                    request_xml = table.Column<string>(type: "text", nullable: true),
                    response_xml = table.Column<string>(type: "text", nullable: true),
                    submitted_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    next_retry_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // The submission primary key is a separate autoincrement sequence, independent
                    // of the record ids it references.
                    table.PrimaryKey("pk_facturacion_submissions", x => x.id);
                    // As with events, Restrict means a record that has submissions cannot be
                    // deleted until those submissions are gone.
                    table.ForeignKey(
                        name: "fk_facturacion_submissions_facturacion_records_facturacion_record_id",
                        column: x => x.facturacion_record_id,
                        principalTable: "facturacion_records",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This single-column index serves lookups and joins of events by their record.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_events_facturacion_record_id",
                table: "facturacion_events",
                column: "facturacion_record_id");

            // The column order matters here. store_id leads, so the index helps queries filtered
            // by store, or by store and record, but not queries filtered by record alone.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_events_store_id_facturacion_record_id",
                table: "facturacion_events",
                columns: new[] { "store_id", "facturacion_record_id" });

            // The unique pair allows at most one row per invoice_id for each record_kind. For
            // example, a second insert with invoice_id 7 and a record_kind already stored for 7
            // fails, while the same invoice with a different kind is accepted.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_invoice_id_record_kind",
                table: "facturacion_records",
                columns: new[] { "invoice_id", "record_kind" },
                unique: true);

            // This index is not unique, so several records may share an invoice_uid.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_invoice_uid",
                table: "facturacion_records",
                column: "invoice_uid");

            // With issuer_nif first and created_at second, the index supports filtering by issuer
            // while ordering or ranging by creation time.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_issuer_nif_created_at",
                table: "facturacion_records",
                columns: new[] { "issuer_nif", "created_at" });

            // This is the same pattern as the issuer index, for per-store queries ordered or
            // ranged by created_at.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_records_store_id_created_at",
                table: "facturacion_records",
                columns: new[] { "store_id", "created_at" });

            // This single-column index serves submission lookups by record, including the foreign
            // key check.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_submissions_facturacion_record_id",
                table: "facturacion_submissions",
                column: "facturacion_record_id");

            // store_id leads here as well, so this index suits store-scoped submission queries.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_submissions_store_id_facturacion_record_id",
                table: "facturacion_submissions",
                columns: new[] { "store_id", "facturacion_record_id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The child tables go first, so that nothing still references facturacion_records when
            // it is dropped.
            migrationBuilder.DropTable(
                name: "facturacion_events");

            // The order between the two child tables does not matter, since neither references the
            // other.
            migrationBuilder.DropTable(
                name: "facturacion_submissions");

            // The parent is dropped last, and its indexes go with it.
            migrationBuilder.DropTable(
                name: "facturacion_records");
        }
    }
}
