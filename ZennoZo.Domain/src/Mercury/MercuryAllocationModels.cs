namespace ZennoZo.Domain.Mercury;

/// <summary>
/// A Mercury stock-journal entry linked to one of our lots, with the quantity still free
/// for allocation. The expiry is Mercury's own, else the lot's; FIFO goes by the lot's
/// arrival.
/// </summary>
public sealed record MercuryAllocationCandidate(ZennoZoLot Lot, MercuryStockEntry Entry, decimal Available)
{
    public DateOnly? ExpiryDate => Entry.ExpiryDate ?? Lot.ExpiryDate;
    public DateTimeOffset ReceivedAt => Lot.ReceivedAt;
}

/// <summary>What has to be written off in Mercury for one shipped line (optionally one lot of it).</summary>
public sealed record MercuryDemand(
    int LineNo, Guid ProductId, decimal Quantity, string Unit, string? Lot = null, DateOnly? ExpiryDate = null);

/// <summary>The operator's choice of a stock-journal entry for a line under the manual policy.</summary>
public sealed record MercuryManualChoice(int LineNo, string StockEntryGuid, decimal Quantity);

/// <summary>The quantity of one line taken from one candidate entry.</summary>
public sealed record MercuryPortion(
    int LineNo, Guid ProductId, MercuryAllocationCandidate Source, decimal Quantity, MercuryAllocationPolicy Policy);

/// <summary>The outcome of <see cref="MercuryAllocator.Allocate"/>: the portions and what stands in the way.</summary>
public sealed record MercuryAllocationResult(
    MercuryAllocationPolicy Policy, IReadOnlyList<MercuryPortion> Portions, IReadOnlyList<string> Problems)
{
    /// <summary>Every line is covered: no problem was found.</summary>
    public bool Complete => Problems.Count == 0;
}
