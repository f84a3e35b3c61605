namespace ZennoZo.Domain.Edo;

/// <summary>
/// Фактическая приемка по УПД — что получил принимающий, расхождения с отгрузкой.
/// </summary>
/// <param name="Result">Результат приемки.</param>
/// <param name="AcceptedOn">Дата приемки.</param>
/// <param name="Operation">Операция приемки.</param>
/// <param name="Lines">Принятые товары.</param>
/// <param name="Discrepancies">Расхождения с отгрузкой.</param>
/// <param name="DiscrepancyDocument">Документ о расхождениях.</param>
public sealed record UpdAcceptance(UpdAcceptanceResult Result, DateOnly AcceptedOn, string Operation,
    IReadOnlyList<UpdAcceptedLine> Lines, IReadOnlyList<UpdDiscrepancy> Discrepancies,
    UpdDiscrepancyDocument? DiscrepancyDocument = null)
{
    /// <summary>True, если есть расхождения.</summary>
    public bool HasDiscrepancies => Discrepancies.Count > 0;
}

/// <summary>Принятая единица документа УПД.</summary>
/// <param name="UpdLineNo">Номер строки в УПД.</param>
/// <param name="Gtin">GTIN.</param>
/// <param name="Shipped">Количество в отгрузке.</param>
/// <param name="Accepted">Количество фактически принято.</param>
/// <param name="AcceptedCodes">Коды маркировки принятых единиц.</param>
/// <param name="RejectedCodes">Коды маркировки отказанных единиц.</param>
public sealed record UpdAcceptedLine(int UpdLineNo, string Gtin, decimal Shipped, decimal Accepted,
    IReadOnlyList<string> AcceptedCodes, IReadOnlyList<string> RejectedCodes);

/// <summary>Документ о расхождениях.</summary>
/// <param name="Name">Наименование документа.</param>
/// <param name="Number">Номер документа.</param>
/// <param name="Date">Дата документа.</param>
public sealed record UpdDiscrepancyDocument(string Name, string Number, DateOnly Date);
