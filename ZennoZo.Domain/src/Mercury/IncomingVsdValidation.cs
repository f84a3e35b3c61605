/*
 * Records the data exchanged with the incoming eVSD check: the receipt and the lines a document is
 * matched against, and the verdict with its line, volume, problems and passed checks.
 */
namespace ZennoZo.Domain.Mercury;

public sealed record MercuryReceiptContext(
    Guid TaskId,
    string Number,
    string SupplierInn,
    string SupplierName,
    IReadOnlyList<string> OurEnterpriseGuids,
    IReadOnlyList<MercuryReceiptLine> Lines,
    string? UpdNumber = null);

public sealed record IncomingVsdValidation(
    IncomingVsdMatchState State,
    int? LineNo,
    decimal AcceptedVolume,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Checks);
