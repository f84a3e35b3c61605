using ZennoZo.Application.Outbound;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Связка СкладСкана с «Меркурием». Outbound-слой через этот шлюз замораживает
/// готовый рейс, спрашивает готовность к отправке, проверяет отправленный рейс
/// и согласует изменения рейса. Интерфейс-шлюз описан в outbound: слой не знает
/// ни о ветеринарии, ни о «Меркурии».
/// </summary>
public sealed class MercuryDispatchGate : IShipmentDispatchGate
{
    /// <summary>
    /// The gate holds no state of its own; every call forwards to this service instance.
    /// </summary>
    private MercuryService service = null!;

    public MercuryDispatchGate(MercuryService mercury) => service = mercury;

    /// <summary>
    /// Only a Loaded shipment that is not being cancelled is frozen; any other status or a
    /// cancelling shipment returns without calling the service.
    /// </summary>
    public async Task PrepareAsync(Shipment shipment, CancellationToken ct = default)
    {
        // Рейс готов, но ещё не отправлен: он замораживается сразу.
        // Если этот же рейс уже отменяют — замораживать нечего.
        if (shipment.Status == OutboundStatus.Loaded && !shipment.IsCancelling)
            await service.FreezeReadyAsync(shipment, "СкладСкан (автоматически)", false, ct);
    }

    public Task<DispatchReadiness> ReadinessAsync(Shipment shipment, CancellationToken ct = default)
        => service.DispatchReadinessAsync(shipment, ct);

    public Task VerifyDispatchedAsync(Shipment shipment, ShipmentFacts facts, CancellationToken ct = default)
        => service.VerifyDispatchedAsync(shipment, facts, ct);

    /// <summary>
    /// Forwards the change description and actor unchanged, so any rejection comes from the service
    /// before the change is applied.
    /// </summary>
    public Task BeforeChangeAsync(Shipment shipment, string change, string actor, CancellationToken ct = default)
        => service.BeforeShipmentChangeAsync(shipment, change, actor, ct);
}
