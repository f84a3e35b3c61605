using ZennoZo.Domain.Edo;

namespace ZennoZo.Application.Edo;

/// <summary>Что умеет оператор ЭДО: имена возможностей и версия формата УПД.</summary>
/// <param name="Supported">Имена возможностей, например <c>operator-signature</c>.</param>
/// <param name="Note">Пояснение оператора для экрана проверки.</param>
public sealed record EdoOperatorCapabilities(
    string Provider,
    IReadOnlyList<string> Supported,
    string FormatVersion,
    string? Note)
{
    /// <summary>Есть ли возможность с этим именем.</summary>
    public bool Supports(string capability) => Supported.Contains(capability, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Своя организация у оператора ЭДО.</summary>
/// <param name="ParticipantId">Идентификатор участника ЭДО.</param>
/// <param name="Status">Состояние регистрации у оператора.</param>
public sealed record EdoOrganization(string Name, string Inn, string? Kpp, string? ParticipantId, string? Status);

/// <summary>Контрагент, найденный у оператора ЭДО.</summary>
/// <param name="Connected">Есть ли с ним связь в ЭДО.</param>
/// <param name="Operator">Оператор ЭДО контрагента.</param>
public sealed record EdoCounterparty(
    string Name,
    string Inn,
    string? Kpp,
    string? ParticipantId,
    bool Connected,
    string? Operator);

/// <summary>Входящий документооборот в списке оператора.</summary>
/// <param name="DocumentType">Тип основного документа у оператора (<c>Utd</c> — УПД).</param>
/// <param name="Function">Функция УПД (СЧФ, СЧФДОП, ДОП).</param>
/// <param name="ProviderStatus">Состояние у оператора как он его называет.</param>
public sealed record EdoDocumentSummary(
    string DocflowId,
    string? DocumentId,
    string DocumentType,
    string? Function,
    string Title,
    string? CounterpartyInn,
    string? CounterpartyName,
    DateTimeOffset CreatedAt,
    EdoDocflowStatus Status,
    string? ProviderStatus)
{
    /// <summary>УПД ли это — по типу документа у оператора или по функции УПД.</summary>
    public bool IsUpd =>
        DocumentType.Equals("Utd", StringComparison.OrdinalIgnoreCase)
        || Function is UpdFunctions.Invoice or UpdFunctions.InvoiceAndTransfer or UpdFunctions.Transfer;
}

/// <summary>Файл основного документа документооборота с подписью отправителя.</summary>
public sealed record EdoDocumentContent(
    string DocflowId,
    string DocumentId,
    string FileName,
    byte[] Content,
    byte[]? Signature,
    EdoDocflowStatus Status,
    string? ProviderStatus);
