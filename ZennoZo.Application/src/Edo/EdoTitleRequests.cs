using ZennoZo.Domain.Edo;

namespace ZennoZo.Application.Edo;

/// <summary>Титул, подготовленный оператором к подписи: его ссылка, имя файла и байты.</summary>
public sealed record EdoPreparedTitle(string Reference, string FileName, byte[] Content);

/// <summary>Титул продавца (новый УПД) для подготовки у оператора.</summary>
/// <param name="RecipientParticipantId">Идентификатор участника ЭДО покупателя, если известен.</param>
public sealed record EdoSellerTitleRequest(
    UpdDocument Document,
    string FileName,
    byte[] Xml,
    string? RecipientParticipantId = null);

/// <summary>Титул покупателя — ответ на входящий документооборот.</summary>
/// <param name="Acceptance">Сведения о приёмке: результат, дата, операция, расхождения.</param>
/// <param name="Signer">Кто подписывает титул покупателя.</param>
public sealed record EdoBuyerTitleRequest(
    string DocflowId,
    UpdAcceptance Acceptance,
    UpdPerson Signer,
    string FileName,
    byte[] Xml);
