using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Regulation;

/// <summary>
/// Regulatory requirements attached to a product or a GTIN.
///
/// The profile is <b>configurable data, not hard-coded logic</b>: every dated claim it
/// makes carries its own <see cref="ValidFrom"/> / <see cref="ValidTo"/> and can be
/// replaced when the norm turns out to be different.
/// </summary>
public sealed class RegulatoryProfile
{
    private RegulatoryProfile(Guid id, ProfileSource source)
    {
        Id = id;
        Source = source;
    }

    public Guid Id { get; }

    /// <summary>At least one of <see cref="ProductId"/> and <see cref="Gtin"/> identifies the target.</summary>
    public Guid? ProductId { get; private set; }

    public string? Gtin { get; private set; }

    public DateTimeOffset? ValidFrom { get; private set; }
    public DateTimeOffset? ValidTo { get; private set; }

    public bool ChestnyZnakRequired { get; private set; }

    public string? ChestnyZnakGroup { get; private set; }

    public ChestnyZnakMode ChestnyZnakMode { get; private set; }

    public bool MercuryRequired { get; private set; }

    public bool EtrnRequired { get; private set; }

    /// <summary>Which operations the rule applies to. <c>null</c> means all of them.</summary>
    public IReadOnlySet<RegulatedOperation>? Operations { get; private set; }

    public string? Note { get; private set; }

    public ProfileSource Source { get; }

    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>
    /// When this exact version was created. Unlike
    /// <see cref="UpdatedAt"/> it does not change afterwards.
    /// </summary>
    public DateTimeOffset ChangedAt { get; private set; }

    /// <summary>Who created this version. Required for manual profiles.</summary>
    public string? ChangedBy { get; private set; }

    /// <summary>Why this version exists. Required for manual profiles.</summary>
    public string? Reason { get; private set; }

    /// <summary>
    /// The rule applies "until revoked" instead of up to a fixed date. Only
    /// declared, never implied by a missing ValidTo.
    /// </summary>
    public bool UntilRevoked { get; private set; }

    /// <summary>The version this one replaced, if it was a replacement.</summary>
    public Guid? ReplacesId { get; private set; }

    /// <summary>
    /// When this version stopped being current.
    /// </summary>
    public DateTimeOffset? SupersededAt { get; private set; }

    public string? SupersededBy { get; private set; }

    public string? SupersedeReason { get; private set; }

    /// <summary>
    /// The rule was cancelled without a replacement. Distinct from
    /// <see cref="SupersededAt"/>: nothing took its place, so it never applies again.
    /// </summary>
    public bool Retired { get; private set; }

    /// <summary>
    /// A version counts as current until it is superseded, whatever its validity dates say.
    /// </summary>
    public bool IsCurrent => SupersededAt is null;

    /// <summary>
    /// Only current versions count as expired. ValidTo is exclusive, so with ValidTo 10:00, a check
    /// at exactly 10:00 is already expired.
    /// </summary>
    public bool IsExpiredAt(DateTimeOffset now)
        => IsCurrent && ValidTo is { } to && to <= now;

    public static RegulatoryProfile Create(Guid id, RegulatoryProfileSpec spec, ProfileSource source, DateTimeOffset at, ProfileProvenance? provenance = null)
    {
        var profile = new RegulatoryProfile(id, source);
        profile.Apply(spec, at);
        // Apply must run first, because Stamp checks ValidFrom and ValidTo, and those are only set
        // by Apply.
        profile.Stamp(provenance, at, requireValidFrom: true);
        return profile;
    }

    /// <summary>
    /// Rebuild a stored profile.
    /// Used by the persistence layer for rows that were already accepted once.
    /// </summary>
    public static RegulatoryProfile Restore(
        Guid id, RegulatoryProfileSpec spec, ProfileSource source, DateTimeOffset updatedAt,
        DateTimeOffset? supersededAt,
        ProfileProvenance? provenance = null, DateTimeOffset? changedAt = null,
        Guid? replacesId = null, string? supersededBy = null, string? supersedeReason = null,
        bool retired = false)
    {
        var profile = new RegulatoryProfile(id, source);
        profile.Apply(spec, updatedAt);
        // Stored rows skip the ValidFrom requirement so older accepted rows still load. Manual
        // rows must still carry a reason, an author and a ValidTo or UntilRevoked, or Restore
        // throws.
        profile.Stamp(provenance, changedAt ?? updatedAt, requireValidFrom: false);
        profile.ReplacesId = replacesId;
        profile.SupersededAt = supersededAt;
        profile.SupersededBy = supersededBy;
        profile.SupersedeReason = supersedeReason;
        profile.Retired = retired;
        return profile;
    }

    public RegulatoryProfile ReplaceManual(
        Guid newId, RegulatoryProfileSpec spec, ProfileProvenance provenance, DateTimeOffset at)
    {
        EnsureEditableManual();

        // The replacement is built and validated before this version is superseded. If the new
        // spec or provenance is rejected, this version stays current and nothing is lost.
        var replacement = Create(newId, spec, ProfileSource.Manual, at, provenance);
        // Set after Create, because Create has no parameter for the link to the previous version.
        replacement.ReplacesId = Id;
        Supersede(at, provenance.ChangedBy, $"Заменено новой редакцией: {replacement.Reason}");
        return replacement;
    }

    public void Retire(DateTimeOffset at, string by, string reason)
    {
        if (Source != ProfileSource.Manual)
            throw new DomainException("regulation.not_manual", $"Profile {Id} comes from {Source}; only manual profiles are retired by hand.");
        if (string.IsNullOrWhiteSpace(by))
            throw new DomainException("regulation.actor_required", "Who retires the profile must be known.");

        // Source and actor are checked first. Retiring a version that is already superseded then
        // does nothing, so it does not overwrite the earlier supersession or set Retired on
        // history.
        if (!IsCurrent)
            return;

        Supersede(at, by, string.IsNullOrWhiteSpace(reason) ? "Отменено" : reason.Trim());
        Retired = true;
    }

    public void Supersede(DateTimeOffset at, string? by = null, string? reason = null)
    {
        // The first supersession wins. Later calls leave the original time, actor and reason
        // unchanged.
        if (SupersededAt is not null)
            return;

        SupersededAt = at;
        SupersededBy = by;
        SupersedeReason = reason;
        UpdatedAt = at;
    }

    public bool IsValidAt(DateTimeOffset date)
        => (ValidFrom is null || ValidFrom <= date) && (ValidTo is null || date < ValidTo);

    /// <summary>The profile names a product, not only a GTIN.</summary>
    public bool IsProductSpecific => ProductId is not null;

    public bool AppliesTo(RegulatedOperation operation)
        => Operations is null || Operations.Contains(operation);

    /// <summary>The spec this profile currently holds. Used to carry the profile forward when something else changes.</summary>
    public RegulatoryProfileSpec ToSpec()
        => new(ProductId, Gtin, ValidFrom, ValidTo, ChestnyZnakRequired, ChestnyZnakGroup,
               ChestnyZnakMode, MercuryRequired, EtrnRequired,
               Operations is null ? null : Operations.Order().ToArray(), Note);

    /// <summary>
    /// Whether the given spec says the same thing as this profile. Runs it through the
    /// same Apply the domain uses, so "the same" means the same after normalisation,
    /// not the same letters.
    /// </summary>
    public bool SaysTheSameAs(RegulatoryProfileSpec spec)
    {
        // The scratch profile goes through the same Apply, so a spec that fails validation throws
        // here instead of returning false. Stamp is not run, so author, reason and UntilRevoked
        // are never compared; only the normalised rule fields are.
        var scratch = new RegulatoryProfile(Guid.Empty, Source);
        scratch.Apply(spec, UpdatedAt);

        return ProductId == scratch.ProductId
            && Gtin == scratch.Gtin
            && ValidFrom == scratch.ValidFrom
            && ValidTo == scratch.ValidTo
            && ChestnyZnakRequired == scratch.ChestnyZnakRequired
            && ChestnyZnakGroup == scratch.ChestnyZnakGroup
            && ChestnyZnakMode == scratch.ChestnyZnakMode
            && MercuryRequired == scratch.MercuryRequired
            && EtrnRequired == scratch.EtrnRequired
            && Note == scratch.Note
            && (Operations is null
                ? scratch.Operations is null
                : scratch.Operations is not null && Operations.SetEquals(scratch.Operations))
            ;
    }

    private void EnsureEditableManual()
    {
        if (Source != ProfileSource.Manual)
            throw new DomainException(
                "regulation.not_manual",
                $"Profile {Id} comes from {Source}; create a manual profile to override it instead of editing it.");

        if (!IsCurrent)
            throw new DomainException("regulation.superseded", $"Profile {Id} was superseded and is kept only as history.");
    }

    private void Stamp(ProfileProvenance? provenance, DateTimeOffset at, bool requireValidFrom)
    {
        // Provenance is captured unconditionally.
        ChangedAt = at;
        // Blank values become null, so the manual checks in Stamp treat whitespace the same as
        // missing.
        ChangedBy = string.IsNullOrWhiteSpace(provenance?.ChangedBy) ? null : provenance.ChangedBy.Trim();
        Reason = string.IsNullOrWhiteSpace(provenance?.Reason) ? null : provenance.Reason.Trim();
        UntilRevoked = provenance?.UntilRevoked ?? false;

        // This check comes before the manual-only gate, so a profile from any source cannot have
        // both a ValidTo and UntilRevoked.
        if (UntilRevoked && ValidTo is not null)
            throw new DomainException("regulation.valid_to_conflict", "Either a ValidTo date or «до отмены», not both.");

        // The rules below apply to manual profiles only.
        if (Source != ProfileSource.Manual)
            return;

        if (Reason is null)
            throw new DomainException("regulation.reason_required", "A manual rule needs a reason.");
        if (ChangedBy is null)
            throw new DomainException("regulation.actor_required", "Who made the manual rule must be known.");

        if (requireValidFrom && ValidFrom is null)
            throw new DomainException("regulation.valid_from_required", "A manual rule needs a ValidFrom date.");
        if (ValidTo is null && !UntilRevoked)
            throw new DomainException(
                "regulation.valid_to_required",
                "A manual rule needs a ValidTo date, or must say explicitly that it applies until revoked.");
    }

    private void Apply(RegulatoryProfileSpec spec, DateTimeOffset at)
    {
        string? normalizedGtin = null;
        if (!string.IsNullOrWhiteSpace(spec.Gtin))
        {
            if (!Catalog.Gtin.TryNormalize(spec.Gtin, out var normalized, false))
                throw new DomainException("regulation.invalid_gtin", $"'{spec.Gtin}' is not a GTIN-8/12/13/14.");
            normalizedGtin = normalized;
        }

        if (spec.ProductId is null && normalizedGtin is null)
            throw new DomainException("regulation.target_required", "A regulatory profile targets a product or a GTIN.");
        // A product id that is set but empty does not count as a target, even if a GTIN is also
        // given.
        if (spec.ProductId == Guid.Empty)
            throw new DomainException("regulation.target_required", "Product id must not be empty.");

        // Equal bounds are rejected too, because a half-open period from 10:00 to 10:00 contains
        // no instant.
        if (spec.ValidFrom is { } from && spec.ValidTo is { } to && to <= from)
            throw new DomainException("regulation.invalid_period", "ValidTo must be later than ValidFrom.");

        // Casting can produce undefined enum values, so they are rejected here before the mode
        // rules below.
        if (!Enum.IsDefined(spec.ChestnyZnakMode))
            throw new DomainException("regulation.invalid_mode", $"Unknown Честный ЗНАК mode {spec.ChestnyZnakMode}.");
        // Mode and ChestnyZnakRequired must agree both ways: marked means a mode other than None,
        // and unmarked means None.
        if (spec.ChestnyZnakMode != ChestnyZnakMode.None && !spec.ChestnyZnakRequired)
            throw new DomainException("regulation.mode_requires_chestny_znak",
                $"Mode {spec.ChestnyZnakMode} means the product is marked: set ChestnyZnakRequired.");
        if (spec.ChestnyZnakRequired && spec.ChestnyZnakMode == ChestnyZnakMode.None)
            throw new DomainException("regulation.mode_required",
                "A marked product needs a Честный ЗНАК mode: QUANTITY, INDIVIDUAL or AGGREGATE.");

        var normalizedGroup = string.IsNullOrWhiteSpace(spec.ChestnyZnakGroup) ? null : spec.ChestnyZnakGroup.Trim();
        // The group is trimmed first, so a group made only of whitespace counts as missing.
        if (spec.ChestnyZnakRequired && normalizedGroup is null)
            throw new DomainException("regulation.group_required", "A marked product needs its Честный ЗНАК product group.");

        IReadOnlySet<RegulatedOperation>? operations = null;
        // A null or empty operations list both mean all operations.
        if (spec.Operations is { Count: > 0 })
        {
            if (spec.Operations.Any(o => !Enum.IsDefined(o)))
                throw new DomainException("regulation.invalid_operation", "Unknown operation in the profile.");
            var set = spec.Operations.ToHashSet();
            // All operations is stored as null so that "всегда" is one representation.
            operations = set.Count == RegulatedOperations.All.Count ? null : set;
        }

        ProductId = spec.ProductId;
        Gtin = normalizedGtin;
        ValidFrom = spec.ValidFrom;
        ValidTo = spec.ValidTo;
        ChestnyZnakRequired = spec.ChestnyZnakRequired;
        ChestnyZnakGroup = normalizedGroup;
        ChestnyZnakMode = spec.ChestnyZnakMode;
        MercuryRequired = spec.MercuryRequired;
        EtrnRequired = spec.EtrnRequired;
        Operations = operations;
        Note = string.IsNullOrWhiteSpace(spec.Note) ? null : spec.Note.Trim();
        UpdatedAt = at;
    }
}
