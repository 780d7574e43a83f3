using System;
using System.Collections.Generic;
using System.Linq;
using VerifactuDll.Domain.Verifactu;

namespace SyneRo
{
    public sealed class LineDto
    {
        public decimal Amount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal? ReRate { get; set; }
        public decimal? ReAmount { get; set; }
    }

    public sealed class OriginalDto
    {
        public string? NifEmisor { get; set; }
        public string? NumSerieFacturaEmisor { get; set; }
        public DateTimeOffset? FechaExpedicionFacturaEmisor { get; set; }
    }

    public sealed class StoreDto
    {
        /// <summary>
        /// Defaults to 1, and ToInput maps zero or negative ids to 1 as well.
        /// </summary>
        public long StoreId { get; set; } = 1;
        public string? TaxId { get; set; }
        public string? LegalName { get; set; }
        public string? Name { get; set; }
        public string? TimeZone { get; set; }

        public VerifactuDll.Application.Inputs.VerifactuStoreInput ToInput()
        {
            return new VerifactuDll.Application.Inputs.VerifactuStoreInput(
                StoreId <= 0 ? 1 : StoreId, TaxId, LegalName, Name,
                VerifactuDll.Application.Verifactu.VerifactuTime.ResolveTimeZoneId(TimeZone));
        }
    }

    public sealed class EnqueueDto
    {
        public long InvoiceId { get; set; }
        public string? InvoiceUid { get; set; }
        /// <summary>
        /// Used when the body omits the type.
        /// </summary>
        public string InvoiceType { get; set; } = "SIMPLIFIED";
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset? IssuedAt { get; set; }
        public decimal Total { get; set; }
        public string? CustomerDocument { get; set; }
        public string? CustomerLegalName { get; set; }
        public string? CustomerName { get; set; }
        public string? TaxSnapshot { get; set; }
        public List<LineDto> Items { get; set; } = new List<LineDto>();
        public StoreDto Store { get; set; } = new StoreDto();
        /// <summary>
        /// Lists of originals for substitute and corrective invoices; both go through Originals.
        /// </summary>
        public List<OriginalDto>? Sustituidas { get; set; }
        public List<OriginalDto>? Rectificadas { get; set; }
        public string? RectifiedOriginalInvoiceType { get; set; }

        public VerifactuDll.Application.Inputs.VerifactuInvoiceInput ToInput(string tz)
        {
            return new VerifactuDll.Application.Inputs.VerifactuInvoiceInput(
                InvoiceId, InvoiceType, InvoiceNumber, (IssuedAt ?? DateTimeOffset.Now).UtcDateTime,
                Total, CustomerDocument, CustomerLegalName, CustomerName, TaxSnapshot,
                Items.Select(i => new VerifactuDll.Application.Inputs.VerifactuInvoiceLineInput(
                    i.Amount, i.TaxRate, i.ReRate, i.ReAmount)).ToList(),
                Originals(Sustituidas, tz),
                Originals(Rectificadas, tz),
                string.IsNullOrWhiteSpace(RectifiedOriginalInvoiceType) ? null : RectifiedOriginalInvoiceType!.Trim(),
                InvoiceUid);
        }

        /// <summary>
        /// Maps originals to FacturaSustituida, converting each issue date to the store's calendar
        /// date in tz. Returns null rather than an empty list when nothing is usable.
        /// </summary>
        private static IReadOnlyList<FacturaSustituida>? Originals(List<OriginalDto>? rows, string tz)
        {
            if (rows == null || rows.Count == 0) return null;
            var output = new List<FacturaSustituida>();
            foreach (var row in rows)
            {
                // Rows without an issue date are dropped, not rejected. A null tax id or number
                // becomes an empty string instead.
                if (row == null || row.FechaExpedicionFacturaEmisor == null) continue;
                output.Add(new FacturaSustituida(
                    (row.NifEmisor ?? "").Trim(),
                    (row.NumSerieFacturaEmisor ?? "").Trim(),
                    VerifactuDll.Application.Verifactu.VerifactuTime.StoreDate(row.FechaExpedicionFacturaEmisor.Value.UtcDateTime, tz)));
            }
            return output.Count > 0 ? output : null;
        }
    }

    public sealed class CancelDto
    {
        public long InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset? IssuedAt { get; set; }
        public string? InvoiceUid { get; set; }
        /// <summary>
        /// Assumed issued when the caller sends no status.
        /// </summary>
        public string Status { get; set; } = "ISSUED";
        public StoreDto Store { get; set; } = new StoreDto();
    }

    public sealed class ConfigPostDto
    {
        public bool? Enabled { get; set; }
        public string? Environment { get; set; }
        public string? CertPassword { get; set; }
        /// <summary>
        /// Nullable fields mean a value is only set when given.
        /// </summary>
        public string? BoundMachine { get; set; }
    }

    public sealed class CertDto
    {
        public string? PfxBase64 { get; set; }
        public string? Password { get; set; }
        public string? Machine { get; set; }
        public string? FileName { get; set; }
    }
}
