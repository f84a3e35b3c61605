/*
 * Checks a movement against the ledger's location and shape rules, then checks and moves the
 * marked units it names. Apply calls Validate and ValidateMarkedUnits before it touches any
 * placement, and calls MoveMarkedUnits last. Validate and ValidateMarkedUnits change no state, so
 * a rejected movement leaves the ledger as it was. MoveMarkedUnits updates _units together with
 * the two change sets, _changedUnits and _departedUnits, and keeps any one code in at most one of
 * them.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Domain.Inventory;

public sealed partial class StockLedger
{
    /// <summary>
    /// Throws a DomainException at the first rule that fails. The location checks run before the
    /// shape check, so a movement with an unknown destination reports location.not_found even if
    /// its shape is also wrong.
    /// </summary>
    private void Validate(Movement m)
    {
        if (m.ToLocationId is { } toId)
        {
            // loc is used only to put the location code into the inactive message.
            var loc = _locations.Find(toId) ?? throw new DomainException("location.not_found", "Destination location not found.");
            if (!_locations.IsEffectivelyActive(toId))
                throw new DomainException("location.inactive", $"Location {loc.Code} is inactive.");
            var purpose = _locations.PurposeOf(toId);
            // Put-away exists to empty the receiving area, so a receiving-purpose target is
            // refused whatever the states are.
            if (m.Type == MovementType.PutAway && purpose == LocationPurpose.Receiving)
                throw new DomainException("putaway.target_is_receiving", "Put-away must move goods out of the receiving area.");
            // This applies to every movement type that ends in Available. For example, a
            // StatusChange from Quarantine to Available must stay at one location, so if that
            // location is a quarantine location it is rejected here.
            if (m.ToState == StockState.Available && purpose == LocationPurpose.Quarantine)
                throw new DomainException("stock.available_in_quarantine", "Available stock cannot be stored in a quarantine location.");
        }
        // Only the existence of the source location is checked. Its activity and purpose are not,
        // except for PICK and RETURN_TO_STORAGE below.
        if (m.FromLocationId is { } fromId && _locations.Find(fromId) == null)
            throw new DomainException("location.not_found", "Source location not found.");

        // PICK takes goods from storage to a shipping location and
        // RETURN_TO_STORAGE brings them back. Otherwise picked and loaded
        // goods move only by LOAD, UNLOAD, DISPATCH or an adjustment.
        if (m.Type == MovementType.Pick)
        {
            // A missing source location skips this check. The shape switch below then decides
            // whether the movement is allowed.
            if (m.FromLocationId is { } fromKey && _locations.PurposeOf(fromKey) != LocationPurpose.Storage)
                throw new DomainException("pick.source_not_storage", "Goods are picked from storage locations only.");
            if (m.ToLocationId is { } toKey && _locations.PurposeOf(toKey) != LocationPurpose.Shipping)
                throw new DomainException("pick.target_not_shipping", $"Picked goods go to a staging (shipping) location, not {_locations.Find(toKey)?.Code}.");
        }
        else if (m.Type == MovementType.ReturnToStorage)
        {
            // This mirrors the PICK rules in the other direction: shipping to storage.
            if (m.FromLocationId is { } fromKey && _locations.PurposeOf(fromKey) != LocationPurpose.Shipping)
                throw new DomainException("return.source_not_shipping", "Only goods waiting in a staging (shipping) location go back to storage.");
            if (m.ToLocationId is { } toKey && _locations.PurposeOf(toKey) != LocationPurpose.Storage)
                throw new DomainException("return.target_not_storage", $"Returned goods go into a storage location, not {_locations.Find(toKey)?.Code}.");
        }
        else if (m.Type is not (MovementType.Load or MovementType.Unload or MovementType.Dispatch or MovementType.Adjustment) &&
                 ((m.FromState is StockState.Picked or StockState.Loaded) ||
                  (m.ToState is StockState.Picked or StockState.Loaded)))
        {
            // This catches types such as Transfer, Receipt or StatusChange that touch Picked or
            // Loaded on either side. For example, a Transfer from Picked to Picked fails here,
            // before the shape switch.
            throw new DomainException(
                "movement.not_allowed",
                "Picked and loaded goods belong to a shipment; they move only by LOAD, UNLOAD, RETURN_TO_STORAGE and DISPATCH.");
        }

        // Each movement type has a fixed shape.
        var ok = m.Type switch
        {
            MovementType.Receipt =>
                m.FromKey == null && m.ToState is StockState.Receiving or StockState.Quarantine or StockState.Rejected or StockState.Damaged,
            MovementType.PutAway =>
                m.FromKey != null && m.ToKey != null &&
                (m.FromState == StockState.Receiving
                    ? m.ToState == StockState.Available
                    : m.ToState == m.FromState),
            MovementType.Transfer =>
                m.FromKey != null && m.ToKey != null && m.FromState == m.ToState &&
                m.FromState is not (StockState.Receiving or StockState.Picked or StockState.Loaded),
            MovementType.Pick =>
                m.FromKey != null && m.ToKey != null && m.FromState == StockState.Available && m.ToState == StockState.Picked,
            MovementType.Load =>
                m.FromKey != null && m.ToKey != null &&
                m.FromLocationId == m.ToLocationId && m.FromState == StockState.Picked && m.ToState == StockState.Loaded &&
                m.VehicleId != null,
            MovementType.Unload =>
                m.FromKey != null && m.ToKey != null &&
                m.FromLocationId == m.ToLocationId && m.FromState == StockState.Loaded && m.ToState == StockState.Picked &&
                m.VehicleId != null,
            MovementType.ReturnToStorage =>
                m.FromKey != null && m.ToKey != null && m.FromState == StockState.Picked && m.ToState == StockState.Available,
            // Handing the shipment over: the goods leave the ledger.
            MovementType.Dispatch =>
                m.FromKey != null && m.ToKey == null && m.FromState == StockState.Loaded && m.VehicleId != null,
            MovementType.StatusChange =>
                m.FromKey != null && m.ToKey != null && m.FromLocationId == m.ToLocationId &&
                !string.IsNullOrWhiteSpace(m.Reason) &&
                IsAllowedStatusChange(m.FromState!.Value, m.ToState!.Value),
            MovementType.Adjustment =>
                (m.FromKey == null) != (m.ToKey == null) && // pure surplus or pure shortage
                !string.IsNullOrWhiteSpace(m.Reason) &&
                // A counted shortage may record goods that are no longer anywhere.
                (m.ToState is null or StockState.Available or StockState.Quarantine or StockState.Damaged),
            _ => false
        };
        // An Adjustment needs exactly one of source and destination. A StatusChange must keep its
        // location and pass IsAllowedStatusChange. Any type the switch does not list fails. For
        // example, a Receipt into Available gives "Receipt ∅ → Available is not allowed.", and
        // only StatusChange or Adjustment with a blank reason adds the reason note.
        if (!ok)
            throw new DomainException(
                "movement.not_allowed",
                $"{m.Type} {m.FromState?.ToString() ?? "∅"} → {m.ToState?.ToString() ?? "∅"} is not allowed" +
                (m.Type is MovementType.StatusChange or MovementType.Adjustment && string.IsNullOrWhiteSpace(m.Reason) ? " (a reason is required)." : "."));
    }

    /// <summary>
    /// Checks the marked units a movement names: a movement without a source
    /// may not name a code that is already in the warehouse, and a movement
    /// from a source must name units of the same product, at the source
    /// location, in the source state, with the same lot and expiry date.
    /// </summary>
    private void ValidateMarkedUnits(Movement m)
    {
        // A null list means the movement names no marked units, and an empty list checks nothing.
        if (m.MarkedCodes is null)
            return;
        foreach (var code in m.MarkedCodes)
        {
            // An unknown code yields null, which is right for a receipt but fails for any movement
            // from a source.
            var unit = _units.GetValueOrDefault(code);
            // A movement without a source creates stock, such as a receipt or a surplus
            // adjustment, so every code it names must be new to the ledger.
            if (m.FromKey == null)
            {
                if (unit is not null)
                    throw new DomainException(
                        "marked.already_in_stock",
                        $"Marked unit {code} is already in the warehouse ({unit.State}). The same code cannot be received twice.");
            }
            else if (unit is null || unit.ProductId != m.ProductId || unit.LocationId != m.FromLocationId || unit.State != m.FromState)
            {
                // One message covers a wrong product, a wrong location or a wrong state.
                throw new DomainException(
                    "marked.not_at_source",
                    $"Marked unit {code} is not at the movement's source location in state {m.FromState}.");
            }
            else if (unit.Lot != m.Lot || unit.ExpiryDate != m.ExpiryDate)
            {
                // Lot and expiry must match exactly, and two nulls count as equal. A missing value
                // is shown as "—".
                throw new DomainException(
                    "marked.lot_mismatch",
                    $"Marked unit {code} is lot {unit.Lot ?? "—"} (expiry {unit.ExpiryDate?.ToString() ?? "—"}), " +
                    $"not {m.Lot ?? "—"} (expiry {m.ExpiryDate?.ToString() ?? "—"}).");
            }
        }
    }

    /// <summary>
    /// Carries the marked units a movement names along with it — to the
    /// destination, or out of the ledger when there is none (a dispatch).
    /// </summary>
    private void MoveMarkedUnits(Movement m)
    {
        // No marked codes means placements alone carry the movement.
        if (m.MarkedCodes is null)
            return;
        foreach (var code in m.MarkedCodes)
        {
            // The destination location alone decides between moving a unit and removing it. A
            // newly created unit is given the vehicle id only when it arrives Loaded.
            if (m.ToLocationId is { } to)
            {
                // Only a movement without a source brings a new unit into being.
                if (_units.TryGetValue(code, out var unit))
                    unit.MoveTo(to, m.ToState!.Value, m.Id, m.At, m.VehicleId);
                else
                    _units[code] = unit = new MarkedUnit(code, m.ProductId, to, m.ToState!.Value, m.Id, m.At,
                        m.Lot, m.ExpiryDate, m.ProductionDate, m.ToState == StockState.Loaded ? m.VehicleId : null);
                // The unit is recorded as changed whether it was moved or newly created.
                _changedUnits[code] = unit;
                // A code that departed earlier in this ledger and now reappears must not be
                // reported as departed too.
                _departedUnits.Remove(code);
            }
            else
            {
                // Without a destination the unit leaves the ledger.
                _units.Remove(code);
                // Any earlier change to the unit is dropped, so a departed code is never reported
                // as changed as well.
                _changedUnits.Remove(code);
                _departedUnits.Add(code);
            }
        }
    }

    /// <summary>
    /// Available and Quarantine can change into each other. Receiving can only become Quarantine,
    /// Rejected or Damaged. Nothing leaves Rejected or Damaged by a status change, so Damaged to
    /// Available returns false.
    /// </summary>
    private static bool IsAllowedStatusChange(StockState from, StockState to) => (from, to) switch
    {
        (StockState.Available, StockState.Quarantine) or
        (StockState.Available, StockState.Rejected) or
        (StockState.Available, StockState.Damaged) or
        (StockState.Quarantine, StockState.Available) or
        (StockState.Quarantine, StockState.Rejected) or
        (StockState.Quarantine, StockState.Damaged) or
        (StockState.Receiving, StockState.Quarantine) or
        (StockState.Receiving, StockState.Rejected) or
        (StockState.Receiving, StockState.Damaged) => true,
        _ => false
    };
}
