/*
 * Writes DateTime values unchanged and, on reading, tags values of unspecified kind as UTC without
 * shifting their clock time.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace VerifactuDll.Infrastructure.Persistence;

public sealed class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
{
    public UtcDateTimeConverter()
        : base(
            v => v,
            v => v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : v)
    {
    }
}
