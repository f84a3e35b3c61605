/*
 * Registers the ЭТрН engine in dependency injection: worker and Astral options are bound from
 * configuration, a SQLite settings store is seeded from the "Etrn" section, and each ИС ЭПД
 * operator adapter is registered under its provider key. A selecting adapter is the unkeyed
 * IEtrnOperatorAdapter, so the title operation, the service and the plan linker all depend on it
 * and reach the live operator through it. Options, settings and the signature provider are handed
 * over as delegates that are read on each use, which lets settings changes apply to the long-lived
 * singletons without a restart.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.Etrn.Astral;
using ZennoZo.Adapters.Etrn.Fns;
using ZennoZo.Agent.Setup;
using ZennoZo.Adapters.Etrn.Astral;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Adapters.Etrn.Fns;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Etrn;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Application.Signing;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Agent.Regulation;

/// <summary>Wires the operator-agnostic ЭТрН engine and its ИС ЭПД operator adapters.</summary>
public static class EtrnRegistration
{
    /// <summary>Each ИС ЭПД operator is its own adapter (own protocol, differing submission results):
    /// «Калуга Астрал» (готов), «Контур», «СБИС», «Такском» (допускаются оператором, пока недоступны).
    /// Выбранный оператор и реквизиты хранит <see cref="EtrnSettings"/> (<c>settings.db</c>); активный
    /// адаптер резолвится по <c>provider</c>.</summary>
    public static readonly (string Id, string Title, bool Available)[] Providers =
    [
        ("astral", "Калуга Астрал", true),
        ("kontur", "Контур (СКБ Контур)", false),
        ("sbis", "СБИС (Тензор)", false),
        ("taxcom", "Такском", false),
    ];

    /// <summary>
    /// Returns the same collection for chaining; services such as SqliteDatabase, IAuditLog, IClock
    /// and the repositories are fetched with GetRequiredService and must be registered by
    /// resolution time, or resolving the factories below throws.
    /// </summary>
    public static IServiceCollection AddEtrn(this IServiceCollection services, IConfiguration configuration)
    {
        // The section is captured here and bound into EtrnSettings later, only when the settings
        // store is first resolved.
        var section = configuration.GetSection("Etrn");
        services.Configure<EtrnWorkerOptions>(section);
        // Astral options come from the nested "Etrn:Astral" path, separate from worker options,
        // which bind from the whole "Etrn" section.
        services.Configure<AstralOptions>(configuration.GetSection("Etrn:Astral"));

        // Настройки ЭТрН (провайдер + реквизиты) — SQLite-хранилище, изменяемое без рестарта.
        // Старт — из конфигурации.
        services.AddSingleton<IEtrnSettingsStore>(sp =>
        {
            var initial = new EtrnSettings();
            section.Bind(initial);
            // Normalises the configured provider so it can match adapter keys, e.g. " Astral "
            // becomes "astral", and a missing or blank value becomes "none", which the selecting
            // adapter treats as not configured.
            initial.Provider = string.IsNullOrWhiteSpace(initial.Provider) ? "none" : initial.Provider.Trim().ToLowerInvariant();
            return new SqliteEtrnSettingsStore(sp.GetRequiredService<SqliteDatabase>(), initial);
        });
        services.AddSingleton<IEtrnRepository, SqliteEtrnRepository>();
        services.AddSingleton<IEtrnTitleBuilder, FnsEtrnTitleBuilder>();

        // The client name must match the one passed to CreateClient in the Astral factory below.
        services.AddHttpClient("etrn-astral");
        // The key "astral" matches the Id in Providers and the normalised provider value that
        // SelectingEtrnOperatorAdapter looks up.
        services.AddKeyedSingleton<IEtrnOperatorAdapter>("astral", (sp, _) =>
        {
            var opts = sp.GetRequiredService<IOptionsMonitor<AstralOptions>>();
            var store = sp.GetRequiredService<IEtrnSettingsStore>();
            // SetupService is optional: if it is not registered, or EffectiveEtrnAstral returns
            // null, the adapter falls back to the bound AstralOptions.
            var setup = sp.GetService<SetupService>();
            return new AstralEtrnAdapter(
                () => setup?.EffectiveEtrnAstral(opts.CurrentValue) ?? opts.CurrentValue, // окружение мастерской
                () => store.Current,                                                      // реквизиты — живые
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("etrn-astral"),
                sp.GetRequiredService<IAuditLog>(),
                sp.GetRequiredService<IClock>());
        });
        // Активный адаптер — по настройкам; «не настроено» — заглушка «ЭТрН не подключён».
        services.AddSingleton<IEtrnOperatorAdapter>(sp =>
            new SelectingEtrnOperatorAdapter(sp, sp.GetRequiredService<IEtrnSettingsStore>(), sp.GetRequiredService<IClock>()));

        services.AddSingleton<IEtrnReceiptSource>(sp => new EtrnReceiptSource(
            sp.GetRequiredService<IOperationRepository>(), sp.GetRequiredService<ITaskRepository>(),
            sp.GetRequiredService<IEtrnSettingsStore>()));

        services.AddSingleton<EtrnTitleOperation>(sp =>
        {
            // IOptionsMonitor is wrapped in a delegate so each read gets CurrentValue rather than
            // the value at construction time.
            var options = sp.GetRequiredService<IOptionsMonitor<EtrnWorkerOptions>>();
            return new EtrnTitleOperation(
                sp.GetRequiredService<IEtrnOperatorAdapter>(), sp.GetRequiredService<IEtrnSettingsStore>(), sp.GetRequiredService<IEtrnRepository>(),
                () => sp.GetService<ISignatureProvider>(), () => options.CurrentValue);
        });
        // Forwards to the EtrnTitleOperation singleton, so the handler and the concrete type share
        // one instance instead of the container building a second one.
        services.AddSingleton<IExternalOperationHandler>(sp => sp.GetRequiredService<EtrnTitleOperation>());
        // IOneCMasterDataRepository is resolved with GetService, so EtrnService receives null when
        // 1C master data is not registered.
        services.AddSingleton<EtrnService>(sp =>
        {
            var options = sp.GetRequiredService<IOptionsMonitor<EtrnWorkerOptions>>();
            return new EtrnService(
                sp.GetRequiredService<IEtrnRepository>(), sp.GetRequiredService<IShipmentRepository>(),
                sp.GetRequiredService<IEtrnSettingsStore>(), sp.GetRequiredService<IEtrnOperatorAdapter>(),
                sp.GetRequiredService<IEtrnTitleBuilder>(), sp.GetRequiredService<ExternalOperationCoordinator>(),
                sp.GetRequiredService<IOperationRepository>(), () => sp.GetService<ISignatureProvider>(), sp.GetRequiredService<IAuditLog>(),
                sp.GetRequiredService<IClock>(), () => options.CurrentValue, sp.GetRequiredService<IEtrnReceiptSource>(),
                sp.GetService<IOneCMasterDataRepository>());
        });
        // The linker gets the same EtrnService singleton and the selecting adapter, so plan links
        // follow the currently chosen operator.
        services.AddSingleton<IEtrnActionLinker>(sp => new EtrnPlanLinker(
            sp.GetRequiredService<EtrnService>(), sp.GetRequiredService<IEtrnRepository>(),
            sp.GetRequiredService<IEtrnSettingsStore>(), sp.GetRequiredService<IEtrnOperatorAdapter>()));
        // Exposes the same EtrnService instance as an external operation source.
        services.AddSingleton<IExternalOperationSource>(sp => sp.GetRequiredService<EtrnService>());
        return services;
    }
}

/// <summary>IS-ЭПД adapter chosen at call time from <see cref="IEtrnSettingsStore"/> — the operator
/// can be switched in the UI without a restart. "none" (or an unbuilt adapter) reports that
/// ЭТрН is not connected.</summary>
internal sealed class SelectingEtrnOperatorAdapter(
    IServiceProvider services, IEtrnSettingsStore settings, IClock clock) : IEtrnOperatorAdapter
{
    /// <summary>
    /// Resolved again on every member access, so switching the provider in settings takes effect on
    /// the next call. For example, provider " SBIS " becomes "sbis"; with no keyed adapter
    /// registered under "sbis", a NotConfiguredEtrnOperatorAdapter is returned whose message names
    /// «sbis». A null, empty or "none" provider gets the "select an operator" message instead.
    /// </summary>
    private IEtrnOperatorAdapter Current
    {
        get
        {
            var key = settings.Current.Provider?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(key) || key == "none")
                return new NotConfiguredEtrnOperatorAdapter(clock, "ЭТрН is not configured: select an ИС ЭПД operator in «Настройка → ЭТрН».");
            return services.GetKeyedService<IEtrnOperatorAdapter>(key)
                ?? new NotConfiguredEtrnOperatorAdapter(clock, $"ЭТрН: оператор «{key}» не установлен в этом Агенте.");
        }
    }

    /// <summary>
    /// System stays "etrn" whichever operator is selected; Provider and the other members come from
    /// the adapter chosen at call time.
    /// </summary>
    public string System => "etrn";
    public string Provider => Current.Provider;
    public bool IsConfigured => Current.IsConfigured;
    public IReadOnlyList<string> Capabilities => Current.Capabilities;
    /// <summary>
    /// Each operation forwards to the adapter selected at that moment, so one call never mixes
    /// operators, although two consecutive calls can go to different operators if settings change
    /// in between.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default) => Current.TestConnectionAsync(ct);
    public Task<RegulatoryResult<EtrnOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default) => Current.GetCapabilitiesAsync(ct);
    public Task<RegulatoryResult<EtrnOrganization>> GetOrganizationAsync(CancellationToken ct = default) => Current.GetOrganizationAsync(ct);
    public Task<RegulatoryResult<EtrnCounterparty>> FindCounterpartyAsync(string inn, string? kpp = null, CancellationToken ct = default) => Current.FindCounterpartyAsync(inn, kpp, ct);
    public Task<RegulatoryResult<EtrnRemoteDocumentRef>> CreateTransportDocumentAsync(EtrnCreateRequest request, CancellationToken ct = default) => Current.CreateTransportDocumentAsync(request, ct);
    public Task<RegulatoryResult<EtrnRemoteDocument>> GetDocumentAsync(string providerDocumentId, CancellationToken ct = default) => Current.GetDocumentAsync(providerDocumentId, ct);
    public Task<RegulatoryResult<EtrnRemoteStatus>> GetStatusAsync(string providerDocumentId, CancellationToken ct = default) => Current.GetStatusAsync(providerDocumentId, ct);
    public Task<RegulatoryResult<EtrnTitleReceipt>> SubmitTitleAsync(EtrnSignedTitle title, CancellationToken ct = default) => Current.SubmitTitleAsync(title, ct);
    public Task<RegulatoryResult<EtrnTitleReceipt>> SignAndSubmitTitleAsync(EtrnUnsignedTitle title, CancellationToken ct = default) => Current.SignAndSubmitTitleAsync(title, ct);
    public Task<RegulatoryResult<IReadOnlyList<EtrnRemoteDocument>>> GetIncomingAsync(DateTimeOffset since, CancellationToken ct = default) => Current.GetIncomingAsync(since, ct);
    public Task<RegulatoryResult<EtrnRemoteStatus>> CancelAsync(string providerDocumentId, string reason, CancellationToken ct = default) => Current.CancelAsync(providerDocumentId, reason, ct);
    public Task<RegulatoryResult<EtrnEventBatch>> SubscribeEventsAsync(string cursor, CancellationToken ct = default) => Current.SubscribeEventsAsync(cursor, ct);
    public Task<RegulatoryResult<EtrnLookupResult>> LookupSubmissionAsync(EtrnSubmissionLookup lookup, CancellationToken ct = default) => Current.LookupSubmissionAsync(lookup, ct);
    public Task<RegulatoryResult<EtrnTitleFileContent>> GetTitleFileAsync(string providerDocumentId, EtrnTitleKind kind, CancellationToken ct = default) => Current.GetTitleFileAsync(providerDocumentId, kind, ct);
}
