namespace ZennoZo.Application.Etrn;

/// <summary>
/// Ограниченный набор сведений для создания ПДО на складе и оседающих на нем ответных
/// титулов.
/// </summary>
public sealed record EtrnFollowUpContext(
    EtrnSignerInfo Signer,
    EtrnTitleProfile Profile,
    Guid FileGuid,
    DateTimeOffset CreatedAt,
    string? WaybillUid,
    EtrnTitleReference? Previous,
    string? Remarks = null,
    string ProgramVersion = "СкладСкан");
