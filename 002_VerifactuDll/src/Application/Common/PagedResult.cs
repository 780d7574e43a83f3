/*
 * Holds one page of results with paging totals; TotalPages rounds up, so 21 items at page size 10
 * give 3, and a zero page size gives 0.
 */
namespace VerifactuDll.Application.Common;

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Page,
    int PageSize)
{
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(Total / (double)PageSize) : 0;
}
