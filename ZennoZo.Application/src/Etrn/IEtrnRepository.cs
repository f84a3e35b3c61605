using global::ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Waybill documents can be looked up by route stop, by shipment group, or by provider id.
/// </summary>
public interface IEtrnRepository
{
    Task<EtrnDocument?> FindAsync(Guid id, CancellationToken ct = default);

    /// <summary>Документ по точке маршрута отгрузки.</summary>
    Task<EtrnDocument?> FindByStopAsync(Guid shipmentId, int stopSequence, CancellationToken ct = default);

    /// <summary>Документ по ключу группы отгрузки.</summary>
    Task<EtrnDocument?> FindByGroupAsync(Guid shipmentId, string groupKey, CancellationToken ct = default);

    /// <summary>
    /// The provider name is part of the key, so ids from different operators do not collide.
    /// </summary>
    Task<EtrnDocument?> FindByProviderDocumentAsync(string provider, string providerDocumentId, CancellationToken ct = default);

    /// <summary>У задачи приёмки МОГУТ быть несколько ТТН — возвращаем все.</summary>
    Task<IReadOnlyList<EtrnDocument>> ListByReceiptAsync(Guid taskId, CancellationToken ct = default);

    /// <summary>
    /// Direction is last, after the token, so callers written without it still compile.
    /// </summary>
    Task<IReadOnlyList<EtrnDocument>> ListAsync(
        Guid? shipmentId = null, int limit = 200, CancellationToken ct = default, EtrnDirection? direction = null);

    /// <summary>
    /// Связь действия с документом данной разновидности.
    /// </summary>
    Task LinkActionAsync(
        Guid actionId, Guid documentId, EtrnTitleKind title, CancellationToken ct = default);

    /// <summary>
    /// Reverse of LinkActionAsync: the documents an action touched, which may be several.
    /// </summary>
    Task<IReadOnlyList<Guid>> LinkedDocumentsAsync(Guid actionId, CancellationToken ct = default);

    /// <summary>
    /// Documents still in progress, for status polling.
    /// </summary>
    Task<IReadOnlyList<EtrnDocument>> ListOpenAsync(CancellationToken ct = default);

    Task SaveAsync(EtrnDocument document, CancellationToken ct = default);
}
