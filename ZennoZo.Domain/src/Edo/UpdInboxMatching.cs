using System;
using System.Collections.Generic;

namespace ZennoZo.Domain.Edo;

/// <summary>Кандидат для сопоставления УПД из EDO Inbox с локальной задачей сканирования.</summary>
public sealed record UpdMatchCandidate(
    Guid TaskId,
    string Number,
    DateOnly? Date,
    string SupplierInn,
    IReadOnlyCollection<string> Gtins,
    IReadOnlyCollection<string> Codes);

/// <summary>
/// Per-candidate score, linked to UpdMatchCandidate by TaskId.
/// </summary>
public sealed record UpdMatchScore(Guid TaskId, int Score, IReadOnlyList<string> Reasons);

/// <summary>
/// TaskId is null when no task is chosen; Reason explains the outcome.
/// </summary>
public sealed record UpdMatchResult(Guid? TaskId, string Reason, IReadOnlyList<UpdMatchScore> Candidates);
