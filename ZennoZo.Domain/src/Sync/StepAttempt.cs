namespace ZennoZo.Domain.Sync;

/// <summary>One attempt to execute a sync step against its external target.</summary>
public sealed record StepAttempt(int Number, DateTimeOffset StartedAt, DateTimeOffset? FinishedAt, ExternalStepStatus Outcome, string Error, string ExternalReference);
