/*
 * Builds the setup wizard's "connection status" board for the window. Local facts are always
 * gathered: whether 1C is configured, active locations, leaf storage zones, the receiving point,
 * active phones, settings and the licence. Network checks run only when their key is in the run
 * set: 1C, listing certificates and the regulatory connection tests. Certificate and regulatory
 * failures, except cancellation, are turned into data on the board and are not thrown.
 * SetupSummary.Build turns the facts into the board, and when any checks ran, their records are
 * saved through SetupService.RecordChecksAsync under the given actor.
 */
using Microsoft.Extensions.DependencyInjection;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Devices;
using ZennoZo.Application.Etrn;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Setup;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Locations;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Setup;

/// <summary>
/// Собирает «Состояние связей» для окна мастера. Проверки выполняются только
/// по явному запуску (<c>run</c>).
/// </summary>
public sealed class SetupSummaryService
{
    private readonly SetupService _setup;
    private readonly OneCIntegration _oneC;
    private readonly DeviceService _devices;
    private readonly ILocationRepository _locations;
    private readonly IChestnyZnakAdapter _chestnyZnak;
    private readonly IEtrnOperatorAdapter _etrn;
    private readonly IEtrnSettingsStore _etrnSettings;
    private readonly IMercuryAdapter _mercury;
    private readonly IServiceProvider _services;
    private readonly IClock _clock;
    /// <summary>
    /// Optional dependency; when it is absent or has no snapshot, the board gets no licence
    /// section.
    /// </summary>
    private readonly IEntitlements? _entitlements;

    public SetupSummaryService(
        SetupService setup, OneCIntegration oneC, DeviceService devices, ILocationRepository locations,
        IChestnyZnakAdapter chestnyZnak, IEtrnOperatorAdapter etrn, IEtrnSettingsStore etrnSettings,
        IMercuryAdapter mercury,
        IServiceProvider services, IClock clock, IEntitlements? entitlements = null)
    {
        _setup = setup; _oneC = oneC; _devices = devices; _locations = locations;
        _chestnyZnak = chestnyZnak; _etrn = etrn; _etrnSettings = etrnSettings; _mercury = mercury;
        _services = services; _clock = clock; _entitlements = entitlements;
    }

    /// <param name="run">Ключи выполняемых проверок (<see cref="Checkable"/>); null — ничего не выполнять.</param>
    public async Task<SetupSummary.Board> BuildAsync(
        IReadOnlySet<string>? run, string actor, CancellationToken ct)
    {
        // A null run set, or a missing key, gives false, so opening the window performs no network
        // checks.
        bool IsRequested(string key) => run?.Contains(key) == true;

        // Only tests whether BaseUrl parses. When it does not, a requested "1c" check is skipped
        // and the last cached status is shown instead.
        var oneCConfigured = ConfiguredOneCAdapter.TryBaseUri(_setup.OneC.BaseUrl, out _);
        // Проверка 1С — сетевая операция: только явным запуском, открытие окна её не трогает.
        OneCIntegrationStatus oneCStatus;
        if (IsRequested("1c") && oneCConfigured)
        {
            oneCStatus = await _oneC.CheckAsync(refresh: true, ct);
        }
        else
            oneCStatus = _oneC.Last;

        var all = await _locations.ListAsync(ct);
        var tree = new LocationTree(all);
        // Activity is judged through LocationTree, not from the location record alone.
        bool IsLocationActive(Location l) => tree.IsEffectivelyActive(l.Id);
        var active = all.Where(IsLocationActive).ToList();
        // A storage zone counts only if it lies below warehouse level, its purpose is storage, and it
        // has no active children. Nested storage is therefore counted once, at its leaves.
        bool IsLeafStorage(Location l) => l.Kind > LocationKind.Warehouse
            && tree.PurposeOf(l.Id) == LocationPurpose.Storage
            && !active.Any(c => c.ParentId == l.Id);
        var storageZones = active.Count(IsLeafStorage);
        var receivingPoint = active.Any(l => l.Purpose == LocationPurpose.Receiving);

        var devices = await _devices.ListAsync(ct);
        var phonesActive = devices.Count(d => d.IsActive);

        SetupSummary.Certificates? certificates = null;
        if (IsRequested("certificate"))
        {
            // Resolved outside the try, so a missing "chestny-znak" signer throws from BuildAsync
            // and does not become a certificate problem.
            var signer = _services.GetRequiredKeyedService<ISignatureProvider>("chestny-znak");
            try
            {
                // The timestamp is taken before listing, so it marks when the check started.
                var at = _clock.UtcNow;
                var list = await signer.ListCertificatesAsync(ct);
                certificates = new SetupSummary.Certificates(at, list, null);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Provider-unavailable errors show their code, as "message [code]". Other errors
                // show only the message. Either way the list is empty.
                var unavailable = e as SignatureProviderUnavailableException;
                var problem = unavailable is not null ? $"{unavailable.Message} [{unavailable.Code}]" : e.Message;
                certificates = new SetupSummary.Certificates(_clock.UtcNow,
                    Array.Empty<SigningCertificate>(), problem);
            }
        }

        // EDO is optional. When no registered integration reports System "edo", the edo section
        // stays null and no EDO check runs.
        var edoAdapter = _services.GetServices<IRegulatoryIntegration>().FirstOrDefault(i => i.System == "edo");
        // "none" in any letter case, empty or whitespace all mean no ETRN provider is selected.
        var etrnSelected = !string.Equals(_etrnSettings.Current.Provider, "none",
                               StringComparison.OrdinalIgnoreCase)
                           && !string.IsNullOrWhiteSpace(_etrnSettings.Current.Provider);
        var regulatory = await RegulatoryAsync(_chestnyZnak, IsRequested("chestny-znak"), ct);
        SetupSummary.Regulatory? edo = edoAdapter is null ? null
            : await RegulatoryAsync(edoAdapter, IsRequested("edo"), ct);
        // The record is copied with ProviderSelected replaced. Only ETRN carries this flag from
        // settings.
        var etrnRegulatory = await RegulatoryAsync(_etrn, IsRequested("etrn"), ct)
            with { ProviderSelected = etrnSelected };
        var mercuryRegulatory = await RegulatoryAsync(_mercury, IsRequested("mercury"), ct);

        var facts = new SetupSummary.Facts(
            oneCStatus,
            oneCConfigured: oneCConfigured,
            warehouseCount: _setup.Warehouses?.Count ?? 0,
            storageZoneCount: storageZones,
            receivingPointConfigured: receivingPoint,
            phonesActive: phonesActive,
            organizationInn: _setup.Organization.Inn,
            certificates: certificates,
            regulatory: regulatory,
            regulatoryEdo: edo,
            etrn: etrnRegulatory,
            mercury: mercuryRegulatory,
            checks: _setup.Document.Checks,
            now: _clock.UtcNow,
            licence: _entitlements?.Snapshot is { } L
                ? new SetupSummary.Licence(L.StatusName, L.Label, L.NewWorkAllowed, L.Problem,
                    L.ValidUntil, L.License?.Document.Plan, L.Severity.ToString().ToLowerInvariant())
                : null);
        var board = SetupSummary.Build(facts);

        // Results are recorded only when at least one check was requested. A 1C check also records
        // the "package" entry, which has no key of its own in Checkable.
        if (run is { Count: > 0 })
        {
            var picked = new HashSet<string>(run);
            if (picked.Contains("1c")) picked.Add("package");
            await _setup.RecordChecksAsync(SetupSummary.Records(board, picked), actor, ct);
        }

        return board;
    }

    /// <summary>
    /// Состояние регуляторного адаптера; проверка соединения выполняется только
    /// по явному запуску (<paramref name="run"/>).
    /// </summary>
    private async Task<SetupSummary.Regulatory> RegulatoryAsync(IRegulatoryIntegration integration, bool run, CancellationToken ct)
    {
        // Stays null when the check was not requested or the integration is not configured, so the
        // board shows the state without a test result.
        ConnectionTestResult? test = null;
        if (run && integration.IsConfigured)
        {
            try { test = await integration.TestConnectionAsync(ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A thrown error becomes a disconnected result of kind Unavailable with code
                // "CHECK_FAILED" and the exception message, stamped with the current time.
                test = new ConnectionTestResult(integration.System, integration.Provider, Connected: false, _clock.UtcNow,
                    integration.Capabilities, new Dictionary<string, string>(), new RegulatoryError(
                        RegulatoryErrorKind.Unavailable, "CHECK_FAILED", e.Message, null)
                    { System = integration.System }, null);
            }
        }
        return new SetupSummary.Regulatory(integration.IsConfigured, integration.Provider, integration.Capabilities, test, false);
    }

    /// <summary>Идентификаторы проверок, выполняемых переключателем «Выполнить проверку».</summary>
    public static readonly string[] Checkable =
        ["1c", "certificate", "chestny-znak", "edo", "etrn", "mercury"];
}
