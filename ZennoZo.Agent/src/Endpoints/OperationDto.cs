using ZennoZo.Domain;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Agent.Endpoints;

/// <summary>
/// One logical operation row, as the terminal's operator screen reads it — including the
/// discipline surface the worklist exposes: the <see cref="System"/> awaited, the
/// <see cref="State"/> from the shared <see cref="ExternalActionStates"/> rule, and the
/// step's attempt history.
/// </summary>
public sealed record OperationDto(
    Guid Id,
    Guid TaskId,
    string Kind,
    Guid? ParentId,
    string Status,
    int Attempts,
    string? Reference,
    string? LastError,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastAttemptAt,
    string? TaskNumber = null)
{
    /// <summary>The external system awaited (1C, ЧЗ, ЭДО, ЭТрН).</summary>
    public string System { get; init; } = "1C";

    /// <summary>The unit, document or title the external step is about.</summary>
    public string? Subject { get; init; }

    /// <summary>
    /// Defaults apply only when the record is built directly; From always replaces State with the
    /// value ExternalActionStates derives from the chosen step.
    /// </summary>
    public string State { get; init; } = "PENDING";

    /// <summary>True when the step already refused its first read (the repeat-read path).</summary>
    public bool ResumesReading { get; init; }

    /// <summary>Every attempt of the step's retry history.</summary>
    public IReadOnlyList<OperationAttemptDto> History { get; init; } = Array.Empty<OperationAttemptDto>();

    /// <summary>
    /// Every step-level field, including System, status, attempts, error and history, comes from
    /// one chosen step, so the operation's other steps never appear in the row.
    /// </summary>
    public static OperationDto From(OperationExecution o, string? taskNumber = null)
    {
        // The 1C step is preferred; otherwise the first step is used, so an operation with no
        // steps cannot be mapped.
        var step = o.Steps.FirstOrDefault(s => s.System == ExternalSystem.OneC) ?? o.Steps[0];
        // Stable wire names for the known kinds.
        var kind = o.Kind switch
        {
            OperationKind.ReceiptAcceptance => "ACCEPTANCE",
            OperationKind.ReceiptPlacement => "PLACEMENT",
            OperationKind.ChestnyZnakAcceptance => "CZ_ACCEPTANCE",
            OperationKind.EdoBuyerTitle => "EDO_BUYER_TITLE",
            OperationKind.EdoSellerTitle => "EDO_SELLER_TITLE",
            OperationKind.EtrnTitle => "ETRN_TITLE",
            _ => ApiEnum.Name(o.Kind),
        };
        // History is copied with ToList so the row does not share the step's collection; kinds and
        // systems without a fixed wire name fall back to ApiEnum.Name.
        return new OperationDto(
            o.Id,
            o.TaskId,
            kind,
            o.ParentId,
            ApiEnum.Name(step.Status),
            step.Attempts,
            step.ExternalReference,
            step.LastError,
            o.CreatedAt,
            step.LastAttemptAt,
            taskNumber)
        {
            System = step.System switch
            {
                ExternalSystem.OneC => "1C",
                ExternalSystem.ChestnyZnak => "ЧЗ",
                ExternalSystem.Edo => "ЭДО",
                ExternalSystem.Etrn => "ЭТрН",
                _ => ApiEnum.Name(step.System),
            },
            Subject = o.Subject,
            State = ApiEnum.Name(ExternalActionStates.From(step)),
            ResumesReading = step.ReadRefused,
            History = step.History
                .Select(h => new OperationAttemptDto(
                    h.Number, h.StartedAt, h.FinishedAt, ApiEnum.Name(h.Outcome), h.Error, h.ExternalReference))
                .ToList(),
        };
    }
}

/// <summary>One attempt of a step's retry history.</summary>
public sealed record OperationAttemptDto(
    int Number,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Outcome,
    string? Error,
    string? Reference);
