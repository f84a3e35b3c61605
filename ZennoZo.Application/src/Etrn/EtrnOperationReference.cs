namespace ZennoZo.Application.Etrn;

/// <summary>
/// Внешняя ссылка шага ЭТрН в очереди операций: идентификатор документа у оператора и, если есть,
/// идентификатор титула — <c>документ/титул</c>.
/// </summary>
public readonly record struct EtrnOperationReference(string DocumentId, string? TitleId)
{
    private const char Separator = '/';

    public static string Format(string documentId, string? titleId) =>
        string.IsNullOrEmpty(titleId) ? documentId : documentId + Separator + titleId;

    /// <summary>Разбирает ссылку; пустая ссылка даёт пустой идентификатор документа.</summary>
    public static EtrnOperationReference Parse(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return new EtrnOperationReference("", null);
        var at = reference.IndexOf(Separator);
        return at < 0
            ? new EtrnOperationReference(reference, null)
            : new EtrnOperationReference(reference[..at], at + 1 < reference.Length ? reference[(at + 1)..] : null);
    }

    /// <summary>Идентификатор документа из ссылки; <c>null</c> без ссылки.</summary>
    public static string? DocumentOf(string? reference) =>
        string.IsNullOrEmpty(reference) ? null : Parse(reference).DocumentId;
}
