/*
 * Queries over stored VERI*FACTU records, giving a paged and filtered list, one record's detail by
 * id, and aggregate statistics.
 */
using VerifactuDll.Application.Common;

namespace VerifactuDll.Application.Verifactu;

public interface IVerifactuMonitorService
{
    Task<PagedResult<VerifactuMonitorRecordDto>> ListRecordsAsync(
        VerifactuMonitorSearchQuery query, CancellationToken ct = default);

    Task<VerifactuMonitorDetailDto> GetRecordAsync(long id, CancellationToken ct = default);

    Task<VerifactuMonitorStatsDto> GetStatsAsync(CancellationToken ct = default);
}
