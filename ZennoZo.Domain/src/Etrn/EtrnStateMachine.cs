/*
 * Holds the ЭТрН title rules. Allowed, keyed by target status, lists the statuses a title may move
 * from; CanMove and EnsureMove consult it before any change. RoleOf maps each of the four titles
 * to the party that owns it, while NextTitle and StageAfter walk the graph together: Draft takes
 * T1 and becomes Issued, then T2 gives AcceptedByCarrier, T3 gives ReceivedByConsignee, and T4 or
 * any other kind leads to Completed. Previous steps back by subtracting one from the enum value.
 */
namespace ZennoZo.Domain.Etrn;

using ZennoZo.Domain.Common;

/// <summary>
/// Машина состояний ЭТрН: разрешённые переходы титулов и порядок титулов графа.
/// </summary>
public static class EtrnStateMachine
{
    /// <summary>
    /// Prepared is never a key, so no move enters it; it exists only as the starting status of our
    /// own titles. Succeeded appears in no source list, so it is terminal, but Rejected may return
    /// to Queued. WaitingForSignature, Processing, FailedRetryable, Uncertain and AuthRequired list
    /// themselves as sources, so repeating them is legal, whereas Signed to Signed is refused.
    /// </summary>
    private static readonly Dictionary<EtrnTitleStatus, EtrnTitleStatus[]> Allowed = new()
    {
        [EtrnTitleStatus.Queued] = [EtrnTitleStatus.Prepared, EtrnTitleStatus.Rejected, EtrnTitleStatus.AuthRequired],
        [EtrnTitleStatus.WaitingForSignature] = [EtrnTitleStatus.Queued, EtrnTitleStatus.WaitingForSignature, EtrnTitleStatus.FailedRetryable],
        [EtrnTitleStatus.Signed] = [EtrnTitleStatus.Queued, EtrnTitleStatus.WaitingForSignature, EtrnTitleStatus.FailedRetryable, EtrnTitleStatus.AuthRequired],
        [EtrnTitleStatus.Submitted] = [EtrnTitleStatus.Signed, EtrnTitleStatus.FailedRetryable, EtrnTitleStatus.Queued, EtrnTitleStatus.Uncertain, EtrnTitleStatus.AuthRequired],
        [EtrnTitleStatus.Processing] = [EtrnTitleStatus.Submitted, EtrnTitleStatus.Processing],
        [EtrnTitleStatus.Succeeded] = [EtrnTitleStatus.Submitted, EtrnTitleStatus.Processing],
        [EtrnTitleStatus.Rejected] = [EtrnTitleStatus.Signed, EtrnTitleStatus.Submitted, EtrnTitleStatus.Processing,
                                      EtrnTitleStatus.FailedRetryable, EtrnTitleStatus.Queued, EtrnTitleStatus.WaitingForSignature,
                                      EtrnTitleStatus.AuthRequired],
        [EtrnTitleStatus.FailedRetryable] = [EtrnTitleStatus.Queued, EtrnTitleStatus.Signed, EtrnTitleStatus.Submitted,
                                             EtrnTitleStatus.Processing, EtrnTitleStatus.FailedRetryable, EtrnTitleStatus.Uncertain,
                                             EtrnTitleStatus.WaitingForSignature, EtrnTitleStatus.AuthRequired],
        [EtrnTitleStatus.Uncertain] = [EtrnTitleStatus.Signed, EtrnTitleStatus.FailedRetryable, EtrnTitleStatus.Queued,
                                       EtrnTitleStatus.Uncertain, EtrnTitleStatus.AuthRequired],
        [EtrnTitleStatus.AuthRequired] = [EtrnTitleStatus.Queued, EtrnTitleStatus.Signed, EtrnTitleStatus.FailedRetryable,
                                          EtrnTitleStatus.WaitingForSignature, EtrnTitleStatus.AuthRequired],
    };

    /// <summary>Сторона по определению графа: титул-1 — отправителя, -2/-4 — перевозчика, -3 — грузополучателя.</summary>
    public static EtrnRole RoleOf(EtrnTitleKind kind) => kind switch
    {
        EtrnTitleKind.T1 => EtrnRole.Shipper,
        EtrnTitleKind.T2 or EtrnTitleKind.T4 => EtrnRole.Carrier,
        EtrnTitleKind.T3 => EtrnRole.Consignee,
        _ => throw new DomainException("etrn.title_unknown", $"Unknown title {kind}."),
    };

    /// <summary>Следующий титул графа для сохранённого состояния документа.</summary>
    public static EtrnTitleKind? NextTitle(EtrnDocumentStage stage) => stage switch
    {
        EtrnDocumentStage.Draft => EtrnTitleKind.T1,
        EtrnDocumentStage.Issued => EtrnTitleKind.T2,
        EtrnDocumentStage.AcceptedByCarrier => EtrnTitleKind.T3,
        EtrnDocumentStage.ReceivedByConsignee => EtrnTitleKind.T4,
        _ => null,
    };

    /// <summary>Титул предыдущей стадии графа; у первого титула его нет.</summary>
    public static EtrnTitleKind? Previous(EtrnTitleKind kind) => kind == EtrnTitleKind.T1 ? null : kind - 1;

    /// <summary>На какой стадии документ оказывается после приёма титула этого шага графа.</summary>
    public static EtrnDocumentStage StageAfter(EtrnTitleKind kind) => kind switch
    {
        EtrnTitleKind.T1 => EtrnDocumentStage.Issued,
        EtrnTitleKind.T2 => EtrnDocumentStage.AcceptedByCarrier,
        EtrnTitleKind.T3 => EtrnDocumentStage.ReceivedByConsignee,
        _ => EtrnDocumentStage.Completed,
    };

    /// <summary>
    /// A target missing from the table yields false, so a move to Prepared fails from every status,
    /// and Succeeded fails as a source for every target.
    /// </summary>
    public static bool CanMove(EtrnTitleStatus from, EtrnTitleStatus to)
        => Allowed.TryGetValue(to, out var sources) && Array.IndexOf(sources, from) >= 0;

    public static void EnsureMove(EtrnTitleKind kind, EtrnTitleStatus from, EtrnTitleStatus to)
    {
        // The thrown error names the title kind and both statuses, while the code
        // "etrn.illegal_transition" stays fixed for callers to match.
        if (!CanMove(from, to))
            throw new DomainException("etrn.illegal_transition", $"Title {kind} cannot go from {from} to {to}.");
    }
}
