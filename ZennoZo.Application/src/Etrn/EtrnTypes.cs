/*
 * Declares two immutable records: a context with signer, profile, file id and creation time, and a
 * goods row whose weights and volume may be absent.
 */
using ZennoZo.Domain;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// ProgramVersion is optional and defaults to a fixed string when callers leave it out.
/// </summary>
public sealed record EtrnTitle1Context(
    EtrnSignerInfo Signer,
    EtrnTitleProfile Profile,
    Guid FileGuid,
    DateTimeOffset CreatedAt,
    string ProgramVersion = "\u0421\u043A\u043B\u0430\u0434\u0421\u043A\u0430\u043D");

/// <summary>
/// One goods row of the title.
/// </summary>
public sealed record EtrnReceivedLine(
    string Name,
    int Places,
    decimal? GrossKg,
    decimal? NetKg,
    decimal? VolumeM3,
    string Condition,
    IReadOnlyList<string> Marks);
