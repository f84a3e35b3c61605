/*
 * Keeps the rule set used for planning and manages installed signed packs. EnsureLoadedAsync
 * caches the current set and reloads it under a semaphore on first use, after an install clears
 * _loaded, or once the earliest pending pack's EffectiveFrom has passed. The chosen set is the
 * highest-versioned pack already in effect that still verifies against Trust, otherwise the
 * built-in rules. InstallAsync verifies the bytes, treats a pack with the same version and hash as
 * already installed, refuses versions not above every installed one, stores the pack and writes an
 * audit event. ListAsync and View report each pack's status by verifying it again and comparing
 * its hash with the current set.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Regulation.Planning;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Пакеты правил планирования: установка подписанного пакета, история и текущий набор правил.
/// Текущий — самый новый установленный пакет, который проверяется и уже вступил в силу; без него —
/// <see cref="BuiltInRules"/>.
/// </summary>
public sealed class RegulatoryRulePackService
{
    private readonly IRulePackRepository _packs;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Serializes reloads, so concurrent callers do not list and verify packs at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts as the built-in set, so Current is usable before the first load.
    /// </summary>
    private RegulatoryRuleSet _current = BuiltInRules.Create();
    private bool _loaded;
    /// <summary>
    /// Earliest EffectiveFrom that was still in the future at the last load; null when no pack is
    /// pending.
    /// </summary>
    private DateTimeOffset? _pendingFrom;

    public RegulatoryRulePackService(IRulePackRepository packs, IAuditLog audit, IClock clock, RulePackTrust? trust = null)
    {
        _packs = packs;
        _audit = audit;
        _clock = clock;
        // Without explicit trust, the embedded keys are used.
        Trust = trust ?? RulePackTrust.Embedded;
    }

    /// <summary>Ключи, которым доверяют пакеты.</summary>
    public RulePackTrust Trust { get; }

    /// <summary>Набор правил, по которому планируется сейчас.</summary>
    public RegulatoryRuleSet Current => _current;

    /// <summary>
    /// Выбирает текущий набор из установленных пакетов; повторно — после установки или когда
    /// вступает в силу отложенный пакет.
    /// </summary>
    public async Task<RegulatoryRuleSet> EnsureLoadedAsync(CancellationToken ct = default)
    {
        // Fast path without the lock. With _pendingFrom null the lifted comparison is false, so a
        // loaded set is returned; once the clock reaches the pending time the set is reloaded.
        if (_loaded && !(_pendingFrom <= _clock.UtcNow)) return _current;
        await _gate.WaitAsync(ct);
        try
        {
            var now = _clock.UtcNow;
            // Checked again after the wait: a caller queued behind a reload finds it done and
            // returns the fresh set.
            if (!_loaded || _pendingFrom <= now)
            {
                var all = await _packs.ListAsync(ct);
                // Example: at hour 10, with packs effective at hours 9, 12 and 15, pending becomes
                // hour 12 and only the pack from hour 9 is a candidate.
                _pendingFrom = all.Where(p => p.EffectiveFrom > now).Select(p => (DateTimeOffset?)p.EffectiveFrom).Min();
                // Candidates are tried from the highest version down. A pack that fails
                // verification is passed over rather than failing the load, and if none verifies,
                // the built-in rules apply.
                _current = all
                    .Where(p => p.EffectiveFrom <= now)
                    .OrderByDescending(p => ParseVersion(p.Version))
                    .Select(TryVerify)
                    .FirstOrDefault(v => v is not null)?.Rules ?? BuiltInRules.Create();
                _loaded = true;
            }
            return _current;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Встроенные правила и установленные пакеты с их состоянием, новые в конце.</summary>
    public async Task<IReadOnlyList<RulePackView>> ListAsync(CancellationToken ct = default)
    {
        var current = await EnsureLoadedAsync(ct);
        // The built-in entry always comes first. It is Active exactly when the current set has no
        // pack hash.
        var views = new List<RulePackView>
        {
            new(BuiltInRules.Version, "", "встроенные",
                current.PackSha256 is null ? RulePackStatus.Active : RulePackStatus.Superseded,
                "", null, [], null, null, null, null, BuiltInRules.Create().Rules.Count),
        };
        foreach (var stored in await _packs.ListAsync(ct))
            views.Add(View(stored, current));
        return views;
    }

    /// <summary>Установленный пакет по версии.</summary>
    public Task<StoredRulePack?> FindAsync(string version, CancellationToken ct = default) =>
        _packs.FindAsync(version, ct);

    /// <summary>
    /// Проверяет и сохраняет пакет. Тот же пакет повторно — <c>Installed = false</c>; версия не
    /// новее установленных — <see cref="RulePackCodes.NotNewer"/>.
    /// </summary>
    public async Task<RulePackInstallResult> InstallAsync(byte[] pack, string actor, CancellationToken ct = default)
    {
        // If verification throws, nothing is read from storage or stored.
        var verified = RulePack.Verify(pack, Trust);
        var installed = await _packs.ListAsync(ct);
        // A pack with the same version and the same rules hash, compared without regard to case,
        // counts as a repeat. It returns Installed false and writes no audit entry.
        if (installed.FirstOrDefault(p => p.Version == verified.Version) is { } same
            && string.Equals(same.RulesSha256, verified.Sha256, StringComparison.OrdinalIgnoreCase))
            return new RulePackInstallResult(false, View(same, await EnsureLoadedAsync(ct)));
        // Any installed version equal or higher blocks the install; for example, 1.2 cannot follow
        // 1.10. A same-version pack with a different hash also ends up here.
        if (installed.Any(p => ParseVersion(p.Version) >= ParseVersion(verified.Version)))
            throw new RulePackException(RulePackCodes.NotNewer,
                $"Версия {verified.Version} не новее уже установленных пакетов.");

        var stored = new StoredRulePack(verified.Version, verified.Sha256, verified.KeyId,
            verified.Manifest.EffectiveFrom, _clock.UtcNow, actor, pack);
        var inserted = await _packs.InsertAsync(stored, ct);
        // When InsertAsync returns false, the cache is not invalidated and no audit entry is
        // written.
        if (inserted)
        {
            // Forces the next EnsureLoadedAsync, including the one below, to choose again. A pack
            // effective later becomes only the pending time, not the current set.
            _loaded = false;
            await _audit.WriteAsync(new AuditEvent(_clock.UtcNow, actor, "rule_pack.installed", null,
                $"version={verified.Version}; sha256={verified.Sha256}; key={verified.KeyId}"), ct);
        }
        return new RulePackInstallResult(inserted, View(stored, await EnsureLoadedAsync(ct)));
    }

    /// <summary>
    /// Only RulePackException is absorbed; any other exception from verification ends the load.
    /// </summary>
    private VerifiedRulePack? TryVerify(StoredRulePack stored)
    {
        try { return RulePack.Verify(stored.Pack, Trust); }
        catch (RulePackException) { return null; }
    }

    private RulePackView View(StoredRulePack stored, RegulatoryRuleSet current)
    {
        VerifiedRulePack? verified = null;
        string? problem = null;
        try { verified = RulePack.Verify(stored.Pack, Trust); }
        catch (RulePackException e) { problem = $"{e.Code}: {e.Message}"; }

        // Status order: a pack failing verification is Rejected, a hash equal to the current set's
        // is Active, a future EffectiveFrom is Pending, and everything else is Superseded,
        // including a verified lower-version pack already in effect.
        var status = verified is null ? RulePackStatus.Rejected
            : current.PackSha256 == verified.Rules.PackSha256 ? RulePackStatus.Active
            : stored.EffectiveFrom > _clock.UtcNow ? RulePackStatus.Pending
            : RulePackStatus.Superseded;
        return new RulePackView(stored.Version, stored.RulesSha256, verified?.Rules.PackSource ?? "пакет",
            status, stored.KeyId, stored.EffectiveFrom, verified?.Manifest.Sources ?? [],
            verified?.Manifest.CreatedAt, stored.InstalledAt, stored.InstalledBy, problem,
            verified?.Rules.Rules.Count ?? 0);
    }

    /// <summary>
    /// An unparseable version becomes 0.0, so it sorts below any real version, and a new pack with
    /// one is refused once any pack is installed.
    /// </summary>
    private static System.Version ParseVersion(string version) =>
        System.Version.TryParse(version, out var parsed) ? parsed : new System.Version(0, 0);
}
