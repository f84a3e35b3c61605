using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Метаданные титула ЭТрН.
/// </summary>
/// <param name="DocumentId">Id документа ЭТрН.</param>
/// <param name="Number">Номер титула.</param>
/// <param name="Kind">Вид титула.</param>
/// <param name="Role">Роль оператора (грузоотправитель/грузополучатель/перевозчик).</param>
/// <param name="FileName">Имя XML-файла титула.</param>
/// <param name="XmlSha256">SHA-256 XML титула.</param>
/// <param name="ProviderDocumentId">Ид документа у провайдера.</param>
/// <param name="Date">Дата документа.</param>
/// <param name="ShipperParticipantId">ProviderId грузоотправителя.</param>
/// <param name="ConsigneeParticipantId">ProviderId грузополучателя.</param>
/// <param name="CarrierParticipantId">ProviderId перевозчика.</param>
/// <param name="LocalSigning">Локальная подпись.</param>
public sealed record EtrnTitleMeta(
    Guid DocumentId,
    string Number,
    EtrnTitleKind Kind,
    EtrnRole Role,
    string FileName,
    string XmlSha256,
    string? ProviderDocumentId,
    DateOnly Date,
    string ShipperParticipantId,
    string ConsigneeParticipantId,
    string? CarrierParticipantId,
    bool LocalSigning);

/// <summary>
/// Входные данные для формирования титула ЭТрН.
/// </summary>
/// <param name="Document">Документ ЭТрН, по которому формируем титул.</param>
/// <param name="Kind">Вид титула.</param>
/// <param name="ParentOperationId">Операция-родитель.</param>
/// <param name="At">Время операции.</param>
/// <param name="LocalSigning">Локальная подпись.</param>
public sealed record EtrnTitleInput(
    EtrnDocument Document,
    EtrnTitleKind Kind,
    Guid? ParentOperationId,
    DateTimeOffset At,
    bool LocalSigning);
