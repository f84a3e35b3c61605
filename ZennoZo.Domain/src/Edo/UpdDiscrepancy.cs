namespace ZennoZo.Domain.Edo;

/// <summary>
/// One finding from comparing a counterparty УПД (parsed) with the shipment / scan data we saw.
/// </summary>
public sealed record UpdDiscrepancy(
    int? UpdLineNo,                     // null for codes with no УПД line
    string? Gtin,
    UpdDiscrepancyKind Kind,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    string? Note);
