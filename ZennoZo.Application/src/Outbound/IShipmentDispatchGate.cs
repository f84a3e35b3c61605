using ZennoZo.Application.OneC;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.Outbound;

/// <summary>
/// Проверки перед отпуском отгрузки — одно препятствие для обоих пользовательских путей
/// (через интерфейс и через консоль).
/// </summary>
public interface IShipmentDispatchGate
{
    /// <summary>
    /// Every check on dispatch goes through this one gate. PrepareAsync runs before ReadinessAsync
    /// is asked.
    /// </summary>
    Task PrepareAsync(Shipment shipment, CancellationToken ct = default);
    Task<DispatchReadiness> ReadinessAsync(Shipment shipment, CancellationToken ct = default);
    /// <summary>
    /// Checks against recorded facts after a shipment has been dispatched.
    /// </summary>
    Task VerifyDispatchedAsync(Shipment shipment, ShipmentFacts facts, CancellationToken ct = default);
    /// <summary>
    /// Called before any change, with the actor and a description of the change.
    /// </summary>
    Task BeforeChangeAsync(Shipment shipment, string change, string actor, CancellationToken ct = default);
}
