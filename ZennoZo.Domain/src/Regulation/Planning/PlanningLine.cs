namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// Строка плана: товар, признаки контроля и принятые коды.
/// </summary>
public sealed record PlanningLine(
    int LineNo,
    Guid? ProductId,
    string? ProductName,
    /// <summary>GTIN товара; у немаркированного нет.</summary>
    string? Gtin,
    /// <summary>Режим маркировки строки.</summary>
    ChestnyZnakMode Mode,
    /// <summary>Товарная группа строки.</summary>
    string? ProductGroup,
    /// <summary>Позиция требует ВСД Меркурий.</summary>
    bool MercuryRequired,
    /// <summary>Позиция требует ЭТрН.</summary>
    bool EtrnRequired,
    decimal Quantity,
    /// <summary>Коды строки. Пустой список у немаркированной строки.</summary>
    IReadOnlyList<string> Codes,
    /// <summary>Обоснование решения профиля; <c>null</c>, если решения профиля нет.</summary>
    string? ProfileReason = null)
{
    /// <summary>Строка подлежит маркировке.</summary>
    public bool ChestnyZnakRequired => Mode != ChestnyZnakMode.None;
}

/// <summary>
/// Партия — группа строк одного контрагента с видом хозяйственной операции.
/// </summary>
public sealed record PlanningConsignment(
    /// <summary>Ключ партии.</summary>
    string Key,
    /// <summary>Метка для отчёта.</summary>
    string Label,
    /// <summary>Контрагент партии.</summary>
    PlanningParty Counterparty,
    BusinessTransaction Transaction,
    /// <summary>Обоснование выбора вида операции.</summary>
    string? TransactionReason,
    IReadOnlyList<PlanningLine> Lines);
