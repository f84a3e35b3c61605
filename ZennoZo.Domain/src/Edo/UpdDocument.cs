namespace ZennoZo.Domain.Edo;

/// <summary>One line of an УПД document.</summary>
/// <remarks>
/// All amount fields are optional. <see cref="MarkingCodes"/> are the raw marking code strings of the
/// codes this line covers.
/// </remarks>
public sealed record UpdLine(
    int LineNo,
    string Name,
    string Gtin,
    decimal Quantity,
    string UnitCode = "796",         // 796 = "штука" in ОКЕИ
    string UnitName = "шт",
    decimal? Price = null,
    decimal? AmountWithoutVat = null,
    string VatRate = "без НДС",
    decimal? VatAmount = null,
    decimal? AmountWithVat = null,
    IReadOnlyList<string>? MarkingCodes = null)
{
    /// <summary>
    /// Never null, so an absent list reads as empty.
    /// </summary>
    public IReadOnlyList<string> Codes => MarkingCodes ?? Array.Empty<string>();
}

/// <summary>
/// Нормализованный УПД.
/// </summary>
public sealed record UpdDocument(
    string Function,                  // "СЧФ", "ДОП" or "СЧФДОП"
    string Number,
    DateOnly Date,
    UpdParty Seller,
    UpdParty Buyer,
    IReadOnlyList<UpdLine> Lines,
    UpdParty? Consignee = null,
    DateOnly? ShippedOn = null,
    string CurrencyCode = "643",
    string? BasisDocument = null)
{
    /// <summary>
    /// Missing amounts count as zero.
    /// </summary>
    public decimal TotalWithoutVat => Lines.Sum(l => l.AmountWithoutVat ?? 0m);
    public decimal TotalVat => Lines.Sum(l => l.VatAmount ?? 0m);
    /// <summary>
    /// A line without AmountWithVat counts its amount without VAT, so a 100 line with no VAT
    /// figures adds 100 here and nothing to TotalVat.
    /// </summary>
    public decimal TotalWithVat => Lines.Sum(l => l.AmountWithVat ?? l.AmountWithoutVat ?? 0m);

    /// <summary>
    /// Codes are joined in line order and duplicates are kept.
    /// </summary>
    public IReadOnlyList<string> Codes => Lines.SelectMany(l => l.Codes).ToList();

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Number))
            throw new Common.DomainException("upd.number_required", "УПД needs a number.");
        if (Lines.Count == 0)
            throw new Common.DomainException("upd.no_lines", "УПД needs at least one line.");
        // Checks run in order, so the first rule broken decides the error code.
        if (Lines.Select(l => l.LineNo).Distinct().Count() != Lines.Count)
            throw new Common.DomainException("upd.duplicate_line", "УПД line numbers must be unique.");
        if (Lines.Any(l => l.Quantity <= 0))
            throw new Common.DomainException("upd.quantity", "УПД quantities must be positive.");
    }
}
