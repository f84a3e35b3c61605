namespace ZennoZo.Application.Mercury;

using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Outbound;

public static class MercuryOutboundKeys
{
    /// <summary>r1 → bare consignment; r2 → bare.r2. Old r1 subject unchanged.</summary>
    public static string Subject(string consignment, int revision)
        => revision <= 1 ? consignment : $"{consignment}.r{revision}";

    /// <summary>
    /// Keeps everything before the first ".r", so "stop-3.r2" gives "stop-3" and a bare consignment
    /// comes back unchanged.
    /// </summary>
    public static string Consignment(string subject) => subject.Split(".r", StringSplitOptions.None)[0];

    public static int Revision(string subject)
    {
        var parts = subject.Split(".r", StringSplitOptions.None);
        // Anything other than exactly one ".r" followed by an integer reads as revision 1:
        // "stop-3.r2" gives 2, "stop-3" gives 1.
        return parts.Length == 2 && int.TryParse(parts[1], out var r) ? r : 1;
    }

    /// <summary>stop-3 or stop-3.r2 → 3.</summary>
    public static int? Stop(string subjectOrConsignment)
        => int.TryParse(Consignment(subjectOrConsignment).Replace("stop-", ""), out var n) ? n : null;
}

public sealed record MercuryOutboundPlan(
    Guid ShipmentId,
    string Consignment,
    string State,
    string? Note,
    MercuryAllocationPolicy? Policy,
    MercuryTransactionType? TransactionType,
    Guid? OperationId,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Allowed values for State.
    /// </summary>
    public const string WaitingForManual = "WAITING_FOR_MANUAL";
    public const string NeedsReview = "NEEDS_REVIEW";
    public const string NeedsConfiguration = "NEEDS_CONFIGURATION";
    public const string Frozen = "FROZEN";
    public const string Done = "DONE";
}

/// <summary>
/// A consignment may have several snapshots, one per revision. <see cref="Subject"/> derives the projection
/// subject from (Consignment, Revision) — r1 keeps the bare consignment so older subjects survive.
/// </summary>
public sealed record MercuryShipmentSnapshot(
    Guid ShipmentId,
    int Revision,
    PreDispatchFacts Facts,
    string FactsSha256,
    DateTimeOffset FrozenAt,
    string FrozenBy,
    DateTimeOffset? DiscardedAt = null,
    string? DiscardedBy = null,
    string? DiscardKind = null,
    string? DiscardReason = null)
{
    /// <summary>
    /// Allowed values for DiscardKind.
    /// </summary>
    public const string Changed = "CHANGED";
    public const string Rebuilt = "REBUILT";
    public const string Annulled = "ANNULLED";

    /// <summary>
    /// A snapshot stays current until DiscardedAt is set.
    /// </summary>
    public bool IsCurrent => DiscardedAt is null;

    public string Subject(string consignment) => MercuryOutboundKeys.Subject(consignment, Revision);
}
