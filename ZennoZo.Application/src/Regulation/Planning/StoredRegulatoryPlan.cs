/*
 * Immutable records describe a stored regulatory plan for a warehouse event, with the list of
 * actions planned against external systems.
 */
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// One planned action with its outcome, source rule, lines and code count; the rule pack version
/// and hash are optional and default to null.
/// </summary>
public sealed record StoredPlannedAction(
    Guid Id, string ActionKey, ExternalSystem System, string Operation,
    PlannedActionOutcome Outcome, string Title, string? Consignment,
    string? ProductGroup, string RuleId, int? RuleVersion, string Source,
    IReadOnlyList<int> Lines, int CodeCount, string Reason,
    Guid? OperationId, string? RulePackVersion = null, string? RulePackSha256 = null);

/// <summary>
/// Facts and Summary are plain strings, and the plan-level rule pack hash defaults to null when
/// omitted.
/// </summary>
public sealed record StoredRegulatoryPlan(
    string EventKey, int Revision, WarehouseEventType EventType,
    string SubjectKind, Guid SubjectId, string SubjectNumber,
    DateTimeOffset OccurredAt, string RuleSetVersion, string Facts,
    string Summary, DateTimeOffset PlannedAt, string PlannedBy,
    IReadOnlyList<StoredPlannedAction> Actions,
    string? RulePackSha256 = null);
