using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// One unit code a shipment speaks for: its stop and line, the stock reservation it
/// came from (if any) and how far it has gone. Allocated, picked and loaded codes are
/// active; a released or shipped code holds nothing.
/// </summary>
public sealed record CodeReservation(
    string Code, int StopSequence, int LineNo, Guid? ReservationId, CodeReservationStatus Status)
{
    public bool IsActive => Status is CodeReservationStatus.Allocated
        or CodeReservationStatus.Picked or CodeReservationStatus.Loaded;
}

/// <summary>An active code reservation held by a shipment, as the store reports it.</summary>
public sealed record ActiveCodeReservation(string Code, Guid ShipmentId, string ShipmentNumber);

/// <summary>
/// The unit codes other shipments hold right now. A shipment asks it before it
/// allocates, picks or moves a code.
/// </summary>
public sealed class OutboundCodeRegistry
{
    private readonly Dictionary<string, ActiveCodeReservation> _held = new(StringComparer.Ordinal);

    public OutboundCodeRegistry(IEnumerable<ActiveCodeReservation> reservations)
    {
        foreach (var r in reservations) _held.TryAdd(r.Code, r);
    }

    /// <summary>No code is held elsewhere.</summary>
    public static OutboundCodeRegistry Empty { get; } = new([]);

    /// <summary>
    /// Throws <see cref="DomainException"/> with <paramref name="errorCode"/> when another
    /// shipment than <paramref name="shipmentId"/> holds <paramref name="code"/>.
    /// </summary>
    public void EnsureFree(string code, Guid shipmentId, string errorCode)
    {
        if (_held.TryGetValue(code, out var r) && r.ShipmentId != shipmentId)
            throw new DomainException(errorCode, $"Код {code} уже зарезервирован отгрузкой {r.ShipmentNumber}.");
    }
}
