/*
 * Immutable value describing one expected task line: product, expected quantity, reconciliation
 * mode, and optional locations and codes.
 */
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Domain.Tasks;

/// <summary>
/// Record equality compares ExpectedCodes through the collection's own Equals, which is usually
/// reference equality rather than content equality.
/// </summary>
public sealed record TaskLineSpec(
    int LineNo,
    Guid ProductId,
    string ProductName,
    string? Gtin,
    string? Unit,
    decimal ExpectedQuantity,
    ReconciliationMode Mode,
    Guid? SourceLocationId = null,
    Guid? TargetLocationId = null,
    IReadOnlyCollection<string>? ExpectedCodes = null);
