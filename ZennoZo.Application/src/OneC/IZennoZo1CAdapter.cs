/*
 * Describes a 1C adapter that reads capabilities, warehouses, products and tasks, and sends
 * acceptance, placement, picking and shipment operations as an OneCSubmission that each return an
 * OneCSubmissionResult. Counterparty and order reads have default bodies that throw
 * OneCNotSupportedException, so an implementation provides them only by overriding.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Application.OneC;

public interface IZennoZo1CAdapter
{
    /// <summary>
    /// The default counterparty and order methods put this value into their exception messages to
    /// name the adapter.
    /// </summary>
    string Id { get; }

    Task<OneCCapabilities> GetCapabilitiesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<OneCWarehouse>> GetWarehousesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<OneCProduct>> GetProductsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SourceTask>> GetTasksAsync(CancellationToken ct = default);

    /// <summary>
    /// The four submit methods share one signature and differ only in which operation is sent.
    /// </summary>
    Task<OneCSubmissionResult> SubmitAcceptanceAsync(OneCSubmission submission, CancellationToken ct = default);
    Task<OneCSubmissionResult> SubmitPlacementAsync(OneCSubmission submission, CancellationToken ct = default);
    Task<OneCSubmissionResult> SubmitPickingAsync(OneCSubmission submission, CancellationToken ct = default);
    Task<OneCSubmissionResult> SubmitShipmentAsync(OneCSubmission submission, CancellationToken ct = default);

    /// <summary>По умолчанию адаптер контрагентов не отдает.</summary>
    Task<IReadOnlyList<Counterparty>> GetCounterpartiesAsync(CancellationToken ct = default)
        => throw new OneCNotSupportedException($"Адаптер 1С {Id} не отдает контрагентов");

    /// <summary>По умолчанию адаптер заказов на отгрузку не отдает.</summary>
    Task<IReadOnlyList<OneCOrder>> GetOrdersAsync(CancellationToken ct = default)
        => throw new OneCNotSupportedException($"Адаптер 1С {Id} не отдает заказы на отгрузку");
}
