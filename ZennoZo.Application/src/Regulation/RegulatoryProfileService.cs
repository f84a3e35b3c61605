using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Regulation;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// The engine's regulatory brains. Whatever source a profile comes from — 1С or a
/// supervisor's hand — the profile is what a product IS as far as the supervising
/// authorities are concerned, and every operation derives its requirements from it.
/// Syncing the same facts over and over leaves the same profile behind; only an
/// actual change adds a new one.
/// </summary>
public sealed class RegulatoryProfileService
{
    public const string ProfileCreated = "regulation.profile_created";
    public const string ProfileUpdated = "regulation.profile_updated";
    public const string ProfileRetired = "regulation.profile_retired";
    public const string OneCActor = "1С";

    private readonly IRegulatoryProfileRepository _profiles;
    private readonly IProductRepository _products;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;

    public RegulatoryProfileService(
        IRegulatoryProfileRepository profiles,
        IProductRepository products,
        IUnitOfWork unitOfWork,
        IAuditLog audit,
        IClock clock)
    {
        _profiles = profiles;
        _products = products;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>What the rules say about a known product for an operation at a date.</summary>
    public async Task<ResolvedRegulation> ResolveAsync(
        Product product, RegulatedOperation operation, DateTimeOffset effectiveDate,
        CancellationToken ct = default)
    {
        var candidates = await _profiles.FindCandidatesAsync(product.Id, product.Gtin, ct);
        return new RegulatoryProfileResolver(candidates).Resolve(product, operation, effectiveDate);
    }

    /// <summary>What the rules say about a product for an operation at a date, by
    /// product where one is given, by GTIN otherwise. A product id that is not in the
    /// catalogue is refused; a GTIN with no catalogued product is resolved by the bare
    /// code.</summary>
    public async Task<ResolvedRegulation> ResolveAsync(
        Guid? productId, string? gtin, RegulatedOperation operation,
        DateTimeOffset effectiveDate, CancellationToken ct = default)
    {
        string? gtin14 = null;
        if (!string.IsNullOrWhiteSpace(gtin))
        {
            // Every GTIN is normalized to 14 digits before lookup, so GTIN-8/12/13 forms of the
            // same code find the same profiles.
            if (!Gtin.TryNormalize(gtin, out var normalized))
                throw new DomainException("regulation.invalid_gtin",
                    $"'{gtin}' is not a GTIN-8/12/13/14.");
            gtin14 = normalized;
        }

        Product? product;
        if (productId is { } id)
        {
            product = (await _products.ListAsync(ct)).FirstOrDefault(p => p.Id == id)
                ?? throw new DomainException("regulation.product_not_found", $"Product {id} not found.");
        }
        else if (gtin14 is not null)
        {
            // A GTIN with no catalogued product leaves product null; resolution then goes by the
            // bare code.
            product = await _products.FindByGtinAsync(gtin14, ct);
        }
        else
            throw new DomainException("regulation.target_required",
                "Give a productId or a gtin.");

        // The given GTIN wins; without one, the catalogued product's own code is used.
        var lookupGtin = gtin14 ?? product?.Gtin;
        var candidates = await _profiles.FindCandidatesAsync(product?.Id, lookupGtin, ct);
        return new RegulatoryProfileResolver(candidates)
            .Resolve(product?.Id, lookupGtin, operation, effectiveDate);
    }

    public async Task<IReadOnlyList<RegulatoryProfile>> ListAsync(
        Guid? productId = null, string? gtin = null, bool includeHistory = false,
        CancellationToken ct = default)
    {
        var all = await _profiles.ListAsync(includeHistory, ct);
        // An unparsable or empty GTIN is dropped rather than refused, so listing falls back to no
        // GTIN filter.
        var gtin14 = Gtin.TryNormalize(gtin, out var normalized) ? normalized : null;
        return all
            .Where(p => productId is null || p.ProductId == productId)
            .Where(p => gtin14 is null || p.Gtin == gtin14)
            .ToList();
    }

    /// <summary>What 1С says about a product is what the system does with it from then
    /// on. Adds a profile only when what 1С says differs from what the rules already
    /// say — idempotent by design.</summary>
    public async Task<RegulatoryProfile?> RecordOneCAsync(Product product, CancellationToken ct = default)
    {
        var spec = new RegulatoryProfileSpec(
            ProductId: product.Id,
            Gtin: product.Gtin,
            ValidFrom: null,
            ValidTo: null,
            ChestnyZnakRequired: product.IsMarked,
            ChestnyZnakGroup: product.MarkingCategory,
            ChestnyZnakMode: product.IsMarked ? ChestnyZnakMode.Individual : ChestnyZnakMode.None,
            MercuryRequired: product.RequiresVeterinaryDocuments,
            EtrnRequired: false,
            Operations: null,
            Note: null);

        // Only the product id is passed, so profiles matched solely by GTIN are not considered;
        // the filter below also keeps only this product's 1С profiles, leaving manual ones
        // untouched.
        var candidates = await _profiles.FindCandidatesAsync(product.Id, null, ct);
        var current = candidates
            .Where(p => p.Source == ProfileSource.OneC && p.ProductId == product.Id)
            .ToList();

        // A single 1С profile that already says the same as the spec is returned as is, so
        // repeated syncs add nothing. Two or more current 1С profiles never match here and are
        // collapsed into one new profile below.
        if (current.Count == 1 && current[0].SaysTheSameAs(spec))
            return current[0];

        // With no 1С profile yet and nothing required by either marking or veterinary paperwork,
        // no profile is stored and null is returned. Once a profile exists, a product that stops
        // being marked still gets a new "off" profile.
        if (current.Count == 0 && !spec.ChestnyZnakRequired && !spec.MercuryRequired)
            return null;

        var now = _clock.UtcNow;
        var next = RegulatoryProfile.Create(Guid.NewGuid(), spec, ProfileSource.OneC, now,
            new ProfileProvenance(OneCActor, null, false));

        // Superseding the old 1С profiles and saving the new one share one transaction, so a
        // failure never leaves the product with none or with two current 1С profiles. No audit
        // entry is written for 1С changes.
        await _unitOfWork.InTransactionAsync(async () =>
        {
            foreach (var p in current)
            {
                p.Supersede(now, OneCActor, "1С изменила реквизиты товара");
                await _profiles.SaveAsync(p, ct);
            }
            await _profiles.SaveAsync(next, ct);
            return true;
        }, ct);

        return next;
    }

    /// <summary>A profile entered by hand, with the actor and reason on record. It
    /// holds from the given date, or from now when none is given.</summary>
    public async Task<RegulatoryProfile> CreateManualAsync(
        RegulatoryProfileSpec spec, string reason, bool untilRevoked, string actor,
        CancellationToken ct = default)
    {
        await EnsureProductExistsAsync(spec.ProductId, ct);

        var now = _clock.UtcNow;
        var profile = RegulatoryProfile.Create(
            Guid.NewGuid(),
            spec with { ValidFrom = spec.ValidFrom ?? now },
            ProfileSource.Manual,
            now,
            new ProfileProvenance(actor, reason, untilRevoked));

        await _unitOfWork.InTransactionAsync(async () =>
        {
            await _profiles.SaveAsync(profile, ct);
            await _audit.WriteAsync(new AuditEvent(now, actor, ProfileCreated, null, Describe(profile)), ct);
            return true;
        }, ct);
        return profile;
    }

    /// <summary>A human revising a profile: the old profile is replaced by a new one
    /// dated with actor and reason, and both are saved together with an audit entry.</summary>
    public async Task<RegulatoryProfile> UpdateManualAsync(
        Guid id, RegulatoryProfileSpec spec, string reason, bool untilRevoked, string actor,
        CancellationToken ct = default)
    {
        var profile = await FindAsync(id, ct);
        await EnsureProductExistsAsync(spec.ProductId, ct);

        var now = _clock.UtcNow;
        var next = profile.ReplaceManual(
            Guid.NewGuid(),
            spec with { ValidFrom = spec.ValidFrom ?? profile.ValidFrom ?? now },
            new ProfileProvenance(actor, reason, untilRevoked),
            now);
        await _unitOfWork.InTransactionAsync(async () =>
        {
            // The old profile is saved too because ReplaceManual changes it as well as producing
            // the next one; both saves and the audit entry commit together.
            await _profiles.SaveAsync(profile, ct);
            await _profiles.SaveAsync(next, ct);
            await _audit.WriteAsync(new AuditEvent(
                now, actor, ProfileUpdated, null, $"{Describe(profile)} -> {Describe(next)}"), ct);
            return true;
        }, ct);
        return next;
    }

    public async Task<RegulatoryProfile> RetireManualAsync(
        Guid id, string actor, string? reason = null, CancellationToken ct = default)
    {
        var profile = await FindAsync(id, ct);
        // 1С profiles are replaced only by the sync; retiring one by hand is refused.
        if (profile.Source != ProfileSource.Manual)
            throw new DomainException("regulation.not_manual",
                $"Profile {id} comes from {profile.Source}; only manual profiles are retired by hand.");
        // Retiring a profile that is no longer current does nothing and writes no audit entry, so
        // repeated requests are harmless.
        if (!profile.IsCurrent)
            return profile;

        var now = _clock.UtcNow;
        profile.Retire(now, actor, reason);
        await _unitOfWork.InTransactionAsync(async () =>
        {
            await _profiles.SaveAsync(profile, ct);
            await _audit.WriteAsync(new AuditEvent(
                now, actor, ProfileRetired, null, $"{Describe(profile)} retired: {profile.SupersedeReason}"), ct);
            return true;
        }, ct);
        return profile;
    }

    public async Task<IReadOnlyList<RegulatoryProfile>> HistoryAsync(
        Guid? productId, string? gtin, CancellationToken ct = default)
    {
        string? gtin14 = null;
        if (!string.IsNullOrWhiteSpace(gtin))
        {
            if (!Gtin.TryNormalize(gtin, out var normalized))
                throw new DomainException("regulation.invalid_gtin",
                    $"'{gtin}' is not a GTIN-8/12/13/14.");
            gtin14 = normalized;
        }

        if (productId is { } id)
        {
            // Without a GTIN given, the product's own catalogued code is used.
            gtin14 ??= (await _products.ListAsync(ct)).FirstOrDefault(p => p.Id == id)?.Gtin;
        }
        // A product id alone is enough even when the catalogue has no GTIN for it; only a request
        // with neither is refused.
        if (productId is null && gtin14 is null)
            throw new DomainException("regulation.target_required", "Give a productId or a gtin.");

        return await _profiles.HistoryAsync(productId, gtin14, ct);
    }

    private async Task<RegulatoryProfile> FindAsync(Guid id, CancellationToken ct) =>
        await _profiles.FindByIdAsync(id, ct)
        ?? throw new DomainException("regulation.not_found", $"Regulatory profile {id} not found.");

    private async Task EnsureProductExistsAsync(Guid? productId, CancellationToken ct)
    {
        // A spec without a product id passes; only an id that is not in the catalogue is refused.
        if (productId is { } id
            && (await _products.ListAsync(ct)).All(p => p.Id != id))
            throw new DomainException("regulation.product_not_found", $"Product {id} not found.");
    }

    /// <summary>
    /// Operations are sorted so the same set always prints the same way, and a null set prints as
    /// ALL. A missing end date prints as until-revoked or as empty.
    /// </summary>
    internal static string Describe(RegulatoryProfile p) =>
        $"id={p.Id} source={p.Source} product={p.ProductId} gtin={p.Gtin} " +
        $"mode={p.ChestnyZnakMode} group={p.ChestnyZnakGroup} " +
        $"mercury={p.MercuryRequired} etrn={p.EtrnRequired} " +
        $"from={p.ValidFrom:O} to={p.ValidTo?.ToString("O") ?? (p.UntilRevoked ? "until-revoked" : "")} " +
        $"ops={(p.Operations is null ? "ALL" : string.Join(",", p.Operations.Order()))} " +
        $"reason={p.Reason}";
}
