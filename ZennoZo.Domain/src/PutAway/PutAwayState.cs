/*
 * Immutable records describe a put-away task's state, with each line pairing its spec and the
 * placements recorded against it.
 */
namespace ZennoZo.Domain.PutAway;

using System;
using System.Collections.Generic;

/// <summary>
/// Record equality compares Lines by list reference, not by contents.
/// </summary>
public sealed record PutAwayTaskState(
    Guid Id,
    Guid ReceivingTaskId,
    string ReceivingTaskNumber,
    Guid WarehouseLocationId,
    Guid ReceivingLocationId,
    PutAwayStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? CompletedAt,
    int Version,
    IReadOnlyList<PutAwayLineState> Lines);

public sealed record PutAwayLineState(
    PutAwayLineSpec Spec,
    IReadOnlyList<PutAwayPlacement> Placements);
