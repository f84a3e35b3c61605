/*
 * Stores master data from 1C: counterparties upserted by 1C id, measures per product with a source
 * label, and a supplier per task. All measures can be read at once as a dictionary keyed by
 * product id.
 */
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Application.OneC;

public interface IOneCMasterDataRepository
{
    Task UpsertCounterpartyAsync(Counterparty counterparty, CancellationToken ct = default);
    Task<Counterparty?> FindCounterpartyAsync(string oneCId, CancellationToken ct = default);
    Task<IReadOnlyList<Counterparty>> ListCounterpartiesAsync(CancellationToken ct = default);

    Task SetProductMeasuresAsync(Guid productId, ProductMeasures measures, string source,
        CancellationToken ct = default);
    Task<ProductMeasures?> FindProductMeasuresAsync(Guid productId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, ProductMeasures>> ListProductMeasuresAsync(CancellationToken ct = default);

    Task SetTaskSupplierAsync(Guid taskId, TaskSupplier supplier, CancellationToken ct = default);
    Task<TaskSupplier?> FindTaskSupplierAsync(Guid taskId, CancellationToken ct = default);
}
