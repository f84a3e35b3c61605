namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Product line: the product, how it is tracked, and its quantity per stop.
/// The optional source refs carry the upstream provenance (1C order-line id / order /
/// order number); they stay null on plan-only tasks. The ORD inputs are 1C's
/// <c>СтатусУказанияСерий</c> and <c>ФлагОбязательнуюМаркировку</c>: the first decides
/// whether the per-unit IDENTITY (SSCC) is mandatory for the line, the second whether
/// the identity must carry individual CODES (per-unit IDENTITY alone with per-series /
/// per-batch codes is a real configuration). On Tip-2 the reader authors the
/// grouping (USE/ASSOCIATE); the server verifies it.
/// </summary>
public sealed record OutboundLineSpec(
    int LineNo, Guid ProductId, string ProductName, string Gtin, string Unit,
    decimal Quantity, LineTracking Tracking,
    string? SourceLineRef = null, string? SourceOrderId = null,
    string? SourceOrderNumber = null, decimal? SourceOrderQuantity = null);
