namespace ZennoZo.Domain.Sync;

/// <summary>
/// Τα canonical ExternalActionState και οι κανόνες γύρω από αυτά.
/// </summary>
public static class ExternalActionStates
{
    /// <summary>Αντιστοίχιση από το per-step status ενός εξωτερικού βήματος.</summary>
    public static ExternalActionState From(ExternalStep step) => step.Status switch
    {
        ExternalStepStatus.Pending => ExternalActionState.Pending,
        ExternalStepStatus.Running => ExternalActionState.Processing,
        ExternalStepStatus.Submitted => ExternalActionState.Submitted,
        ExternalStepStatus.Uncertain => ExternalActionState.Uncertain,
        ExternalStepStatus.Succeeded => ExternalActionState.Succeeded,
        ExternalStepStatus.Rejected => ExternalActionState.Rejected,
        ExternalStepStatus.Failed => ExternalActionState.FailedRetryable,
        ExternalStepStatus.WaitingForSignature => ExternalActionState.WaitingForSignature,
        ExternalStepStatus.Skipped => ExternalActionState.NotRequired,
        ExternalStepStatus.AuthRequired => ExternalActionState.AuthRequired,
        ExternalStepStatus.Forbidden => ExternalActionState.Forbidden,
        ExternalStepStatus.CredentialInvalid => ExternalActionState.CredentialInvalid,
        _ => ExternalActionState.Pending,
    };

    /// <summary>«Χρειάζεται ο άνθρωπος» states.</summary>
    public static bool NeedsPerson(ExternalActionState s) => s is
        ExternalActionState.NeedsConfiguration or
        ExternalActionState.Rejected or
        ExternalActionState.AuthRequired or
        ExternalActionState.Forbidden or
        ExternalActionState.CredentialInvalid or
        ExternalActionState.HeldForApproval;
}
