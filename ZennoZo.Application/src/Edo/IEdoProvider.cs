using ZennoZo.Domain.Edo;

namespace ZennoZo.Application.Edo;

/// <summary>Запрос отправки титула УПД.</summary>
public sealed record EdoSendTitleRequest(
    /// <summary>Идентификатор документооборота; у титула продавца его ещё нет.</summary>
    string? DocflowId,
    string Reference,
    string FileName,
    /// <summary>Содержимое XML.</summary>
    byte[] Content,
    /// <summary>Отсоединенная подпись содержимого.</summary>
    byte[] Signature,
    string? RecipientInn = null,
    string? RecipientKpp = null,
    string? RecipientParticipantId = null);

/// <summary>Результат отправки.</summary>
public sealed record EdoSendReceipt(string DocflowId, string DocumentId, EdoDocflowStatus Status);

/// <summary>Статус документооборота.</summary>
public sealed record EdoStatus(
    string DocflowId,
    EdoDocflowStatus Status,
    string? ProviderStatus = null,
    string? Message = null,
    bool AnswerSent = false);

/// <summary>Критерии поиска исходящего документа.</summary>
public sealed record EdoOutgoingLookup(string RecipientInn, string DocumentNumber, string FileName, DateTimeOffset Since);

/// <summary>УПД в XML-формате.</summary>
public sealed record UpdFile(string FileId, byte[] Xml);

/// <summary>Метаданные титула УПД.</summary>
public sealed record UpdTitleContext(
    UpdPerson Signer,
    string ProgramVersion,
    DateTimeOffset CreatedAt,
    Guid FileGuid,
    /// <summary>Идентификатор участника обмена отправителя.</summary>
    string SenderId,
    /// <summary>Идентификатор участника обмена получателя.</summary>
    string RecipientId,
    string? CompilerName = null);
