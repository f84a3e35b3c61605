using ZennoZo.Domain.Common;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// A regulatory rule — the Russian-rule map made manageable.
///
/// Russian practice maps one operation to many documents inside several ЕАЭС systems. A rule
/// says, as data: in this situation THIS system, THIS operation, THIS many per consignment.
/// It is data, not code, so it can grow — and so the app can say WHY: every answer quotes a
/// rule with a <see cref="Source"/>.
///
/// <see cref="Outcome"/> is what we KNOW; a rule never states "needs configuration" — that is
/// what the planner reports when no rule decides (see <see cref="Validate"/>).
/// </summary>
/// <param name="Id">Stable key of the rule, e.g. "mercury.kahy.export.kz". Versions of one rule share it.</param>
/// <param name="Version">Version of the rule, at least 1.</param>
/// <param name="System">The ЕАЭС system the action is executed in.</param>
/// <param name="Operation">The operation within that system, as a free-form string.</param>
/// <param name="Outcome">
/// What we know about doing it: whether the operation is required, not required or optional in
/// this situation. "Needs configuration" is NOT a state of a rule.
/// </param>
/// <param name="Granularity">
/// How many operations the rule describes: one per consignment, per box, per pallet or per
/// piece. Defaults to <see cref="ActionGranularity.Consignment"/> — the common case.
/// </param>
/// <param name="Priority">Lower = first. Kept in the rule, because action order is rule data too.</param>
/// <param name="Events">
/// The warehouse events the rule answers. A rule with no event cannot be reached and is
/// rejected by <see cref="Validate"/>.
/// </param>
/// <param name="Title">Short action title shown to the user.</param>
/// <param name="Explanation">Why it is needed — a plan that explains itself.</param>
/// <param name="Source">Reference of the basis, e.g. «постановление Правительства РФ №794».</param>
/// <param name="Modes">Chestny Znak fact mode the rule applies to. Empty = any.</param>
/// <param name="ProductGroups">Product group (tobacco/milk/…) the rule applies to. Empty = any.</param>
/// <param name="Transactions">Business transaction the rule applies to (domestic/export/import/in-bond). Empty = any.</param>
/// <param name="Roles">Our role in the operation. Empty = any.</param>
/// <param name="Transport">Transport mode the rule applies to (road/sea/avia/rail). Empty = any.</param>
/// <param name="Countries">Country the rule applies to, usually one of the ЕАЭС (KZ/BY/AM/KG). Empty = any.</param>
/// <param name="Mercury">Whether veterinary control (меркурий) applies.</param>
/// <param name="EtrnFlag">Whether ЭТРН is mandatory.</param>
/// <param name="ValidFrom">Start of the rule's validity; null = no start.</param>
/// <param name="ValidTo">End of the rule's validity (exclusive); null = still valid.</param>
public sealed record RegulatoryRule
{
    /// <summary>
    /// Rejects a rule that cannot be acted on: no id or version, no warehouse event, a
    /// "needs configuration" outcome, no operation/title/source, or a validity window that ends
    /// before it starts.
    /// </summary>
    internal void Validate()
    {
        // The Version default of 1 passes this check, so only an explicit zero or negative version
        // fails.
        if (string.IsNullOrWhiteSpace(Id) || Version < 1)
            throw new DomainException("planner.rule_invalid", $"A rule needs an id and a version ≥ 1 ('{Id}' v{Version}).");
        // A rule with no event can never be selected by the planner, so it is refused here rather
        // than silently ignored.
        if (Events.Count == 0)
            throw new DomainException("planner.rule_invalid", $"Rule {Id} names no warehouse event.");
        // Outcome is not required, so an unset value is the enum's default member, and this check
        // alone decides whether that passes.
        if (Outcome == PlannedActionOutcome.NeedsConfiguration)
            throw new DomainException("planner.rule_invalid",
                $"Rule {Id}: 'needs configuration' is what the planner says when no rule decides; a rule cannot state it.");
        // Whitespace-only strings count as missing here, the same as null or empty.
        if (string.IsNullOrWhiteSpace(Operation) || string.IsNullOrWhiteSpace(Title) || string.IsNullOrWhiteSpace(Source))
            throw new DomainException("planner.rule_invalid", $"Rule {Id} needs an operation, a title and a source.");
        // Equal bounds are rejected too: with ValidTo exclusive, ValidFrom == ValidTo would make
        // IsValidAt false at every instant. The check runs only when both bounds are set.
        if (ValidFrom is { } from && ValidTo is { } to && to <= from)
            throw new DomainException("planner.rule_invalid", $"Rule {Id}: validTo must be after validFrom.");
    }

    public required string Id { get; init; }
    public int Version { get; init; } = 1;
    public required ExternalSystem System { get; init; }
    public required string Operation { get; init; }
    public PlannedActionOutcome Outcome { get; init; }

    /// <summary>How many operations the rule describes, stated not guessed — see the type's remarks.</summary>
    public ActionGranularity Granularity { get; init; } = ActionGranularity.Consignment;

    /// <summary>
    /// Validate does not check Priority, so any int is accepted, including negative values, which
    /// then sort ahead of the default.
    /// </summary>
    public int Priority { get; init; } = 10;

    /// <summary>
    /// The warehouse events the rule answers — non-empty. KAHY, for instance, is both
    /// "at the receiving place" and "at the dispatch place" in МЕРКУРИЙ.
    /// </summary>
    public required IReadOnlyList<WarehouseEventType> Events { get; init; }

    public required string Title { get; init; }
    public required string Explanation { get; init; }
    public required string Source { get; init; }

    /// <summary>
    /// Record equality compares these lists by reference, so two rules with the same entries in
    /// separate list instances are not equal. An empty list places no restriction on its dimension.
    /// </summary>
    public IReadOnlyList<ChestnyZnakMode> Modes { get; init; } = [];
    public IReadOnlyList<string> ProductGroups { get; init; } = [];
    public IReadOnlyList<BusinessTransaction> Transactions { get; init; } = [];
    public IReadOnlyList<OurRole> Roles { get; init; } = [];
    public IReadOnlyList<TransportMode> Transport { get; init; } = [];
    public IReadOnlyList<string> Countries { get; init; } = [];
    public bool? Mercury { get; init; }
    public bool? EtrnFlag { get; init; }

    /// <summary>
    /// IsValidAt treats the window as half-open, [ValidFrom, ValidTo), so at exactly ValidTo the
    /// rule is already out of force. DateTimeOffset compares UTC instants, so differing offsets do
    /// not shift the bounds.
    /// </summary>
    public DateTimeOffset? ValidFrom { get; init; }
    public DateTimeOffset? ValidTo { get; init; }

    /// <summary>An operator's advisory note recorded against the rule.</summary>
    public string? Note { get; init; }

    /// <summary>
    /// Whether the rule is in force at <paramref name="at"/>: on or after <see cref="ValidFrom"/>
    /// and before <see cref="ValidTo"/>; a missing bound does not restrict.
    /// </summary>
    public bool IsValidAt(DateTimeOffset at) =>
        (ValidFrom is not { } from || at >= from) && (ValidTo is not { } to || at < to);

    /// <summary>
    /// Whether the rule answers this event for this line of this consignment: the event is one of
    /// <see cref="Events"/>, every non-empty list holds the value of its dimension, and the
    /// Mercury/ЭТрН flags, when set, equal the line's.
    /// </summary>
    internal bool Matches(WarehouseEvent e, PlanningConsignment c, PlanningLine line) =>
        Events.Contains(e.Type)
        && (Modes.Count == 0 || Modes.Contains(line.Mode))
        && (ProductGroups.Count == 0 || (line.ProductGroup is { } g && ProductGroups.Contains(g, StringComparer.OrdinalIgnoreCase)))
        && (Transactions.Count == 0 || Transactions.Contains(c.Transaction))
        && (Roles.Count == 0 || Roles.Any(e.OurRoles.Contains))
        && (Transport.Count == 0 || Transport.Contains(e.Transport))
        && (Countries.Count == 0 || (c.Counterparty.Country is { } country && Countries.Contains(country, StringComparer.OrdinalIgnoreCase)))
        && (Mercury is not { } mercury || mercury == line.MercuryRequired)
        && (EtrnFlag is not { } etrn || etrn == line.EtrnRequired);
}
