/*
 * Base row with an Id and two timestamps, both set to UTC now at construction.
 */
namespace VerifactuDll.Domain.Common;

public abstract class Entity
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
