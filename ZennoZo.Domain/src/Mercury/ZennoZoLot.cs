/*
 * Immutable lot record that can test itself against optional lot-number and expiry filters.
 */
namespace ZennoZo.Domain.Mercury;

public sealed record ZennoZoLot(
    Guid Id,
    Guid ProductId,
    string LotNumber,
    DateOnly? ProductionDate,
    DateOnly? ExpiryDate,
    DateTimeOffset ReceivedAt,
    Guid? TaskId,
    int? LineNo,
    string? Unit = null
)
{
    public bool Matches(string? lot, DateOnly? expiry)
    {
        // A blank lot skips this check; otherwise the lot numbers are trimmed and compared
        // ignoring case, so " ab1 " matches "AB1".
        if (!string.IsNullOrWhiteSpace(lot) &&
            !string.Equals(lot.Trim(), LotNumber?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A null expiry skips this check, and a given expiry fails when ExpiryDate is null.
        if (expiry.HasValue && expiry != ExpiryDate)
        {
            return false;
        }

        return true;
    }
}
