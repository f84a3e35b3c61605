using ZennoZo.Application.Signing;            // DiagnosticCheck (используется в EdoCheckReport)

namespace ZennoZo.Application.Edo;

/// <summary>Цена и ставка налога по одной позиции УПД.</summary>
/// <param name="LineNo">Номер позиции в УПД.</param>
/// <param name="Price">Цена позиции.</param>
/// <param name="VatRate">Ставка налога.</param>
public sealed record EdoLinePrice(int LineNo, decimal Price, string VatRate);

/// <summary>Готовность механизма подписи УПД к работе: общий итог, провайдер,
/// среда ЭДО и список отдельных проверок с моментом их выполнения.</summary>
public sealed record EdoCheckReport(
    bool Ok,
    string Provider,
    string Environment,
    IReadOnlyList<DiagnosticCheck> Checks,
    DateTimeOffset CheckedAt);

/// <summary>Одна транзакционная ЭДО-запись для UI вместе с отметкой прочтения.</summary>
/// <param name="Result">Результат отметки прочтения; <c>null</c>, когда его нет.</param>
/// <param name="Discrepancies">Количество расхождений.</param>
/// <param name="DiscrepancyNotes">Описания расхождений.</param>
/// <param name="FileName">Имя файла отметки.</param>
/// <param name="XmlSha256">SHA-256 XML-ответа; <c>null</c>, когда его нет.</param>
/// <param name="CreatedAt">Момент создания записи.</param>
public sealed record EdoTitleView(
    Guid OperationId,
    string Title,
    string Subject,
    string State,
    string? Reference,
    string? LastError,
    int Attempts,
    string? Number,
    string? Result,
    int Discrepancies,
    IReadOnlyList<string> DiscrepancyNotes,
    string? FileName,
    string? XmlSha256,
    DateTimeOffset CreatedAt);

/// <summary>Проекция ЭДО-записей одного товарного предмета для UI: список входящих
/// документов и список транзакционных записей.</summary>
/// <param name="SubjectId">Id товарного предмета.</param>
/// <param name="SubjectKind">Вид товарного предмета.</param>
/// <param name="Incoming">Входящие документы.</param>
/// <param name="Titles">Транзакционные записи с отметками прочтения.</param>
public sealed record EdoSubjectView(
    Guid SubjectId,
    string SubjectKind,
    IReadOnlyList<EdoInboxDocument> Incoming,
    IReadOnlyList<EdoTitleView> Titles);
