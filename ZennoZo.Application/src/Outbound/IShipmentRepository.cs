using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.Outbound;

/// <summary>
/// Shipments and their code reservations.
/// </summary>
public interface IShipmentRepository
{
    Task<Shipment?> FindAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// By default only part of the shipments are returned; pass all to get every one.
    /// </summary>
    Task<IReadOnlyList<Shipment>> ListAsync(bool all = false, CancellationToken ct = default);
    Task<IReadOnlyList<Shipment>> ListByOrderAsync(string sourceOrderId, CancellationToken ct = default);
    Task SaveAsync(Shipment shipment, CancellationToken ct = default);
    // ВНЕ отгрузки — иначе невыбранная отгрузка не засчитывала бы свои выбранные
    // коды, и ее можно было бы выбрать заново, задвоив их.
    Task<IReadOnlyList<ActiveCodeReservation>> ActiveCodeReservationsAsync(IEnumerable<string> codes, CancellationToken ct = default);
    /// <summary>
    /// Null when no dispatch facts are recorded for the shipment.
    /// </summary>
    Task<ShipmentFacts?> FindDispatchFactsAsync(Guid shipmentId, CancellationToken ct = default);
}
