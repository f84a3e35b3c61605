namespace ZennoZo.Application.Regulation;

using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Regulation;

/// <summary>
/// Сверка с Честным ЗНАКом (обязательное государственное регулирование, Chestny ZNAK
/// integration): what the national system of flow marking says about one artikul, turned
/// into the same <see cref="RegulatoryProfile"/> every other source produces — so every answer
/// still quotes its basis, however and whenever it was obtained.
/// </summary>
/// <remarks>
/// <para><b>Choir, Diversity.</b> Each source keeps its own voice and its own record: Честный
/// ЗНАК, 1С and manual entry may know the same artikul, and none of the three is made to filter
/// or rescue the others. What this
/// service does is only write what the register said, the way the register said it — a card
/// found → "На обороте: Да", per the schema. A disagreement is therefore both visible and
/// double: "Честный ЗНАК: На обороте: Нет" next to "Данные 1С: На обороте: Да".</para>
/// <para><b>Ground rule.</b> A profile is recorded — or replaced — only on a
/// positive answer saying "В обороте". Silence (no card), an outage, a refusal, an unanswered
/// request: the previous profile stays in force, and the product is not "not marked" because a
/// server did not answer. The refresh here records what the register says now.</para>
/// <para><b>Honesty Fetch.</b> Every attempt writes its own row (<see cref="ChestnyZnakProductCheck"/>),
/// successful or not, so the answer page can say "Честный ЗНАК: проверен …" — including the
/// honest "Проверен: нет карточки". An automatic refresh does not hammer the register: a check
/// younger than <see cref="Freshness"/> is reused, and after a failure the register is not asked
/// again for <see cref="PauseAfterFailure"/> while that window is in force.</para>
/// </remarks>
public sealed class ChestnyZnakProfileSync
{
    /// <summary>Author stamp of the records this source writes — never confused with "1С" or "manual".</summary>
    public const string Actor = "Честный ЗНАК";

    public const string ProfileRecorded = "regulation.cz_profile_recorded";
    public const string RefreshRequested = "regulation.cz_refresh";

    /// <summary>
    /// How long one answer is reused. A day is the reading of "daily freshness":
    /// a terminal looking up the artikul of a
    /// parcel already looked up an hour ago costs the customer nothing new and the server a
    /// request. The operator can force a refresh — the button does, since pressing it is an
    /// explicit demand for a new answer.
    /// </summary>
    public static readonly TimeSpan Freshness = TimeSpan.FromHours(24);

    /// <summary>
    /// Pause after an unanswered request to the register of Честный ЗНАК (a transport failure
    /// or a bad server page). Refused requests are a different case — see
    /// <see cref="IChestnyZnakAdapter"/>: they do not pause product lookups here.
    /// </summary>
    public static readonly TimeSpan PauseAfterFailure = TimeSpan.FromMinutes(5);

    private readonly IChestnyZnakAdapter _chestnyZnak;
    private readonly IRegulatoryProfileRepository _profiles;
    private readonly IProductRepository _products;
    private readonly IChestnyZnakProductCheckRepository _checks;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>
    /// The pause lives only in this instance and is only read by EnsureFreshAsync. RefreshAsync
    /// always asks the register, but its failures still set the pause for later scans.
    /// </summary>
    private DateTimeOffset _pausedUntil;

    public ChestnyZnakProfileSync(
        IChestnyZnakAdapter chestnyZnak,
        IRegulatoryProfileRepository profiles,
        IProductRepository products,
        IChestnyZnakProductCheckRepository checks,
        IUnitOfWork unitOfWork,
        IAuditLog audit,
        IClock clock)
    {
        _chestnyZnak = chestnyZnak;
        _profiles = profiles;
        _products = products;
        _checks = checks;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _clock = clock;
        // MinValue means no pause is in force.
        _pausedUntil = DateTimeOffset.MinValue;
    }

    /// <summary>Is the source configured to be asked at all?</summary>
    public bool IsConfigured => _chestnyZnak.IsConfigured;

    /// <summary>
    /// Automatic freshness: called on scanning an
    /// artikul. A recent answer is reused without a request; a failed request pauses the next
    /// ones for a while. The refresh itself is one more record with its basis — the current
    /// profile is replaced only by what the register now says.
    /// </summary>
    public async Task<ChestnyZnakRefreshOutcome> EnsureFreshAsync(Product product, CancellationToken ct = default)
    {
        if (!_chestnyZnak.IsConfigured)
        {
            return new ChestnyZnakRefreshOutcome(
                product.Gtin, product.Id, ChestnyZnakRefreshStatus.NotConfigured,
                "Честный ЗНАК не настроен.");
        }

        if (!Gtin.TryNormalize(product.Gtin, out var gtin14))
        {
            return new ChestnyZnakRefreshOutcome(
                product.Gtin, product.Id, ChestnyZnakRefreshStatus.NoGtin, "У товара нет GTIN.");
        }

        try
        {
            var now = _clock.UtcNow;
            var last = await _checks.FindAsync(gtin14, ct);

            // Freshness counts from the last successful answer: a failure row keeps the previous
            // check time, and a row written only by failures has none, so the lifted comparison is
            // false and the register is asked. A fresh answer is reused even while a pause is in
            // force, because this test comes first.
            if (last is not null && now - last.CheckedAt < Freshness)
            {
                return await ApplyAsync(product, gtin14, last, fromCache: true, ct);
            }

            // Only reached when no fresh answer exists. The register is not asked until the pause
            // ends.
            if (now < _pausedUntil)
            {
                // Not asked again: the register already refused this run, and this
                // time its silence is on the pause, not on the artikul.
                return new ChestnyZnakRefreshOutcome(
                    gtin14, product.Id, ChestnyZnakRefreshStatus.Failed,
                    $"Честный ЗНАК недоступен, повтор после {_pausedUntil:HH:mm} UTC; действуют прежние данные.");
            }

            return await LookupAsync(product, gtin14, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Chestny ZNAK may never create a failure on the terminal's path.
            return new ChestnyZnakRefreshOutcome(
                gtin14, product.Id, ChestnyZnakRefreshStatus.Failed,
                $"Не удалось обновить данные Честного ЗНАКа: {ex.Message}");
        }
    }

    /// <summary>
    /// Manual update from the Agent: for one product (GTIN taken from its
    /// record), for a whole request — or, without arguments, for every artikul of the
    /// catalogue that has a GTIN. Each artikul is asked once; the answers are applied at once
    /// — an artikul found
    /// in the register gets its profile, silence and outages leave the current one in force.
    /// </summary>
    public async Task<IReadOnlyList<ChestnyZnakRefreshOutcome>> RefreshAsync(
        Guid? productId, string? gtin, string actor, CancellationToken ct = default)
    {
        if (!_chestnyZnak.IsConfigured)
        {
            throw new DomainException(
                "regulation.chestny_znak_not_configured",
                "Честный ЗНАК не настроен: включите его в настройках Агента (раздел ChestnyZnak).");
        }

        var targets = new List<(Product Product, string Gtin14)>();
        // A product id takes precedence over a GTIN, and the GTIN over "all". The audit target
        // below follows the same order.
        if (productId is { } id)
        {
            var product = (await _products.ListAsync(ct)).FirstOrDefault(p => p.Id == id)
                ?? throw new DomainException("regulation.product_not_found", $"Product {id} not found.");
            if (!Gtin.TryNormalize(product.Gtin, out var gtin14))
            {
                throw new DomainException(
                    "regulation.no_gtin", "У товара нет GTIN — Честный ЗНАК ищет карточки по GTIN.");
            }

            targets.Add((product, gtin14));
        }
        else if (!string.IsNullOrWhiteSpace(gtin))
        {
            if (!Gtin.TryNormalize(gtin, out var gtin14))
            {
                throw new DomainException("regulation.invalid_gtin", $"'{gtin}' is not a GTIN-8/12/13/14.");
            }

            // The product may be null here. The lookup still runs, and any profile is then written
            // for the GTIN alone.
            targets.Add((await _products.FindByGtinAsync(gtin14, ct), gtin14));
        }
        else
        {
            // Products without a valid GTIN are skipped silently and do not appear among the
            // outcomes. An empty catalogue gives an empty list and an audit row with an empty
            // summary.
            foreach (var product in await _products.ListAsync(ct))
            {
                if (Gtin.TryNormalize(product.Gtin, out var gtin14))
                {
                    targets.Add((product, gtin14));
                }
            }
        }

        var outcomes = new List<ChestnyZnakRefreshOutcome>(targets.Count);
        foreach (var (product, gtin14) in targets)
        {
            // Lookups run one after another. A failure does not stop the remaining artikuli, and
            // freshness is ignored, since a manual refresh asks for a new answer.
            outcomes.Add(await LookupAsync(product, gtin14, ct));
        }

        // Counts outcomes per status, for example "Created=2, Failed=1".
        var summary = string.Join(", ", outcomes.GroupBy(o => o.Status)
            .Select(g => $"{g.Key}={g.Count()}"));
        await _audit.WriteAsync(
            new AuditEvent(
                _clock.UtcNow,
                actor,
                RefreshRequested,
                null,
                $"target={productId?.ToString() ?? gtin ?? "all"} {summary}"),
            ct);
        return outcomes;
    }

    /// <summary>
    /// The last recorded answer about a GTIN — GET /api/products/{gtin}/chestny-znak.
    /// Null if the service has never asked about this GTIN. Writes nothing.
    /// </summary>
    public Task<ChestnyZnakProductCheck?> LastCheckAsync(string gtin14, CancellationToken ct = default) =>
        _checks.FindAsync(gtin14, ct);

    /// <summary>
    /// The register is asked: the card exists and is ready for circulation → это
    /// Честный ЗНАК. No such card is the register's honest answer, recorded so the
    /// answer page can say "Проверен: нет карточки" — which is a basis, not a gap. Silence and
    /// transport failures are not a register answer and pause the next lookups.
    /// </summary>
    private async Task<ChestnyZnakRefreshOutcome> LookupAsync(Product? product, string gtin14, CancellationToken ct)
    {
        var result = await _chestnyZnak.GetProductAsync(gtin14, ct);
        var now = _clock.UtcNow;
        // The previous row is read after the register answers, so a failure can keep its earlier
        // content.
        var previous = await _checks.FindAsync(gtin14, ct);

        if (!result.Succeeded)
        {
            var error = result.Error;
            // Refused comes back for one GTIN, so it leaves the pause alone. Unavailable and
            // Unreadable say the register itself is not answering, so they pause every later scan
            // for PauseAfterFailure.
            if (error.Kind != RegulatoryErrorKind.Refused)
            {
                // Unavailable and Unreadable: hand the register a rest. Refused does NOT
                // pause a product lookup — the other artikuli may be allowed.
                _pausedUntil = now + PauseAfterFailure;
            }

            // A failure only stamps LastError on the existing row and keeps its earlier answer and
            // check time. With no earlier row, it writes a row that says nothing was found and has
            // no check time.
            await _checks.SaveAsync(
                (previous ?? new ChestnyZnakProductCheck(
                    gtin14, null, false, null, null, MarkingPackageKind.Unknown, false, null, null))
                with { LastError = $"{error.Code}: {error.Message}", LastErrorAt = now },
                ct);
            return new ChestnyZnakRefreshOutcome(
                gtin14, product?.Id, ChestnyZnakRefreshStatus.Failed,
                $"Честный ЗНАК не ответил ({error.Code}): {error.Message}. Действуют прежние данные.");
        }

        var value = result.Value!;
        // A successful answer clears LastError, so the last error only lasts until the next
        // success.
        var check = new ChestnyZnakProductCheck(
            gtin14, now, value.Found, value.Name, value.ProductGroup,
            value.PackageKind, value.ReadyForCirculation, null, null);
        await _checks.SaveAsync(check, ct);

        return await ApplyAsync(product, gtin14, check, fromCache: false, ct);
    }

    /// <summary>
    /// Turns one register answer into the profile that now says it. Only for the product:
    /// a GTIN known to nothing in the JT has no profile to write.
    /// </summary>
    private async Task<ChestnyZnakRefreshOutcome> ApplyAsync(
        Product? product, string gtin14, ChestnyZnakProductCheck check, bool fromCache, CancellationToken ct)
    {
        var productId = product?.Id;
        // Only this source's own profiles are candidates. Without a product, only GTIN-level
        // profiles with no ProductId are matched, so 1С and manual rules are never superseded
        // here.
        var current = (await _profiles.FindCandidatesAsync(productId, gtin14, ct))
            .Where(p => p.Source == ProfileSource.ChestnyZnak
                && p.ProductId == productId
                && (productId is not null || p.Gtin == gtin14))
            .ToList();

        // A card without a product group, or not ready for circulation, is treated like no card.
        // Nothing is superseded, and the profile already in force is returned as it was.
        if (!check.Found || check.ProductGroup is null || !check.ReadyForCirculation)
        {
            // No card — not "не обязательно". The products stay mandatorily marked
            // by whatever source said so, and what the register says is its own line on the
            // answer page (RegulatoryProfileReview.CheckingNote: the plainest reading —
            // "no such code in the register").
            return new ChestnyZnakRefreshOutcome(
                gtin14, productId, ChestnyZnakRefreshStatus.NotFound,
                "В Честном ЗНАКе нет готовой к обороту карточки этого GTIN. Действуют данные 1С или ручное правило.",
                current.FirstOrDefault(),
                fromCache);
        }

        // Group and Transport packages give Aggregate. Every other kind, Unknown included, gives
        // Individual.
        var mode = check.PackageKind == MarkingPackageKind.Group
                || check.PackageKind == MarkingPackageKind.Transport
            ? ChestnyZnakMode.Aggregate
            : ChestnyZnakMode.Individual;

        var spec = new RegulatoryProfileSpec(
            ProductId: productId,
            Gtin: gtin14,
            ValidFrom: null,
            ValidTo: null,
            ChestnyZnakRequired: true,
            ChestnyZnakGroup: check.ProductGroup,
            ChestnyZnakMode: mode,
            MercuryRequired: product?.RequiresVeterinaryDocuments ?? false,
            EtrnRequired: false);

        // Unchanged is reported only when exactly one current profile matches. With two or more,
        // all of them are superseded by the single new one.
        if (current.Count == 1 && current[0].SaysTheSameAs(spec))
        {
            // The register confirms what is already in force: the confirming record (the
            // check itself, dated and fed to the answer page) is kept; no new row of
            // the register's history is opened for an unchanged word.
            return new ChestnyZnakRefreshOutcome(
                gtin14, productId, ChestnyZnakRefreshStatus.Unchanged,
                "Данные Честного ЗНАКа не изменились.",
                current[0],
                fromCache);
        }

        // The superseded profiles close at the same instant the new one starts, so the history has
        // no gap between them.
        var now = _clock.UtcNow;
        var next = RegulatoryProfile.Create(
            Guid.NewGuid(), spec, ProfileSource.ChestnyZnak, now,
            new ProfileProvenance(Actor, null, false));

        // Superseding, saving and auditing happen together, so a failure cannot leave two open
        // profiles or a profile with no audit row.
        await _unitOfWork.InTransactionAsync(async () =>
        {
            foreach (var previous in current)
            {
                // The old word is closed with the date it leaves on — the history is never deleted.
                previous.Supersede(now, Actor, "Честный ЗНАК: данные карточки изменились");
                await _profiles.SaveAsync(previous, ct);
            }

            await _profiles.SaveAsync(next, ct);
            await _audit.WriteAsync(
                new AuditEvent(
                    now, Actor, ProfileRecorded, null,
                    RegulatoryProfileService.Describe(next)
                    + (current.Count > 0
                        ? " supersedes " + string.Join(",", current.Select(c => c.Id))
                        : "")),
                ct);
            return true;
        }, ct);

        // Created when no profile of this source existed, Superseded when earlier ones were
        // superseded.
        return new ChestnyZnakRefreshOutcome(
            gtin14, productId,
            current.Count == 0 ? ChestnyZnakRefreshStatus.Created : ChestnyZnakRefreshStatus.Superseded,
            current.Count == 0
                ? "Записано правило по данным Честного ЗНАКа."
                : "Данные Честного ЗНАКа изменились: прежнее правило сохранено в истории.",
            next,
            fromCache);
    }
}
