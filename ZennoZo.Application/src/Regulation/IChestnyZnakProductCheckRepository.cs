/*
 * Stores product checks keyed by a GTIN-14 string; FindAsync can return null.
 */
namespace ZennoZo.Application.Regulation;

public interface IChestnyZnakProductCheckRepository
{
    Task<ChestnyZnakProductCheck?> FindAsync(string gtin14, CancellationToken ct = default);
    Task SaveAsync(ChestnyZnakProductCheck check, CancellationToken ct = default);
}
