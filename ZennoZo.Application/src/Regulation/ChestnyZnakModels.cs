/*
 * Immutable records carrying a GTIN lookup result and the inputs of an operation tied to a task,
 * parent operation and regulatory request.
 */
namespace ZennoZo.Application.Regulation;

/// <summary>
/// Only Gtin, CheckedAt and Found are required; unset values default to null, Unknown package kind
/// and not ready for circulation.
/// </summary>
public sealed record ChestnyZnakProductCheck(
    string Gtin,
    DateTimeOffset? CheckedAt,
    bool Found,
    string? ProductName = null,
    string? ProductGroup = null,
    MarkingPackageKind PackageKind = MarkingPackageKind.Unknown,
    bool ReadyForCirculation = false,
    string? LastError = null,
    DateTimeOffset? LastErrorAt = null)
{
}

public sealed record ChestnyZnakOperationInput(
    Guid OperationId,
    Guid TaskId,
    Guid ParentOperationId,
    string ProductGroup,
    RegulatoryDocumentRequest Request,
    int AcceptedCodes,
    int RejectedCodes,
    object? AuditDetails = null);
