/*
 * Wires the external-operation queue and the EDO subsystem into dependency injection. Two
 * handlers, Chestny Znak and the EDO title operation, are registered as IExternalOperationHandler
 * and handed together to ExternalOperationCoordinator, whose queue a hosted worker processes. EDO
 * settings are seeded from the "Edo" configuration section into a SQLite-backed store. Operator
 * adapters are registered under keys that match the Providers codes, and
 * SelectingEdoOperatorAdapter resolves the one named by the stored provider on each call.
 * EdoTitleOperation and EdoService both go through that selector, and EdoService is also exposed
 * as an IExternalOperationSource.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.Edo.Astral;
using ZennoZo.Adapters.Edo.Fake;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Edo;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Application.Signing;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Regulation;

/// <summary>Настройки внешних операций и рабочего цикла их очереди.</summary>
public sealed class ExternalOperationsOptions
{
    /// <summary>
    /// Configuration section name that AddExternalOperationsAndEdo binds these options to.
    /// </summary>
    public const string Section = "ExternalOperations";
    /// <summary>
    /// Stays null when the key is absent from the section.
    /// </summary>
    public int? WorkerIntervalSeconds { get; set; }
}

/// <summary>
/// Регистрация подсистемы ЭДО и очереди внешних операций.
/// </summary>
public static class EdoRegistration
{
    /// <summary>
    /// Доступные в мастере операторы ЭДО: код, название и признак наличия адаптера.
    /// Код совпадает с ключом регистрации адаптера.
    /// </summary>
    public static readonly (string Value, string Name, bool Live)[] Providers =
    {
        ("fake", "Демо-оператор (встроенный, для проверки и обучения)", true),
        ("astral", "Калуга Астрал (Астрал.ЭДО)", true),
        ("kontur", "Контур.Диадок", false),
        ("sbis", "СБИС (Тензор)", false),
        ("taxcom", "Такском", false),
    };
    /// <summary>
    /// Factories run lazily on first resolution, so registration order matters only where one
    /// service type is registered more than once. The two IExternalOperationHandler registrations
    /// both reach the coordinator through GetServices, while the keyed adapters do not compete with
    /// the unkeyed selector.
    /// </summary>
    public static IServiceCollection AddExternalOperationsAndEdo(this IServiceCollection services, IConfiguration configuration)
    {
        // Очередь внешних операций.
        services.Configure<ExternalOperationsOptions>(configuration.GetSection(ExternalOperationsOptions.Section));
        // The settings are passed as a delegate over CurrentValue, so the handler sees
        // configuration changes on each read instead of a value captured at construction.
        services.AddSingleton<IExternalOperationHandler>(sp =>
        {
            var cz = sp.GetRequiredService<IOptionsMonitor<ChestnyZnakSubmissionSettings>>();
            return new ChestnyZnakOperation(sp.GetRequiredService<IChestnyZnakAdapter>(), () => cz.CurrentValue);
        });
        // Forwards to the EdoTitleOperation singleton registered below, so the coordinator and
        // direct consumers share one instance.
        services.AddSingleton<IExternalOperationHandler>(sp => sp.GetRequiredService<EdoTitleOperation>());
        // The signature provider is wrapped in a delegate that resolves it with GetService on each
        // call, so it can be null when not registered. Entitlements and the license backlog
        // repository are optional in the same way.
        services.AddSingleton(sp => new ExternalOperationCoordinator(
            sp.GetRequiredService<IOperationRepository>(), sp.GetRequiredService<IUnitOfWork>(), sp.GetRequiredService<IAuditLog>(), sp.GetRequiredService<IClock>(),
            sp.GetServices<IExternalOperationHandler>(), () => sp.GetService<ISignatureProvider>(), sp.GetService<IEntitlements>(), sp.GetService<ILicenseBacklogRepository>()));
        services.AddHostedService<ExternalOperationWorker>();

        // The section object is kept so the settings store factory below can bind its seed from
        // it.
        var edoSection = configuration.GetSection("Edo");
        services.Configure<EdoOptions>(edoSection);
        services.Configure<AstralEdoOptions>(configuration.GetSection("Edo:Astral"));
        // The seed is bound from the "Edo" section and its provider is normalized. For example, "
        // Astral " becomes "astral", and a blank or missing value becomes "none", which the
        // selector treats as no operator.
        services.AddSingleton<IEdoSettingsStore>(sp =>
        {
            var seed = new EdoSettings();
            edoSection.Bind(seed);
            seed.Provider = string.IsNullOrWhiteSpace(seed.Provider) ? "none" : seed.Provider.Trim().ToLowerInvariant();
            return new SqliteEdoSettingsStore(sp.GetRequiredService<SqliteDatabase>(), seed);
        });
        services.AddSingleton<IEdoRepository, SqliteEdoRepository>();
        services.AddSingleton<IUpdFormat, Adapters.Edo.Fns.FnsUpdFormat>();
        // Registered as a concrete singleton so that the keyed "fake" registration returns this
        // same instance. Settings are read through store.Current each time rather than copied.
        services.AddSingleton<FakeEdoAdapter>(sp =>
        {
            var store = sp.GetRequiredService<IEdoSettingsStore>();
            return new FakeEdoAdapter(sp.GetRequiredService<IUpdFormat>(), () => store.Current, sp.GetRequiredService<IClock>());
        });
        // The key must equal the code in Providers and the normalized provider string, because the
        // selector looks adapters up by that text.
        services.AddKeyedSingleton<IEdoOperatorAdapter>("fake", (sp, _) => sp.GetRequiredService<FakeEdoAdapter>());
        services.AddHttpClient("edo-astral");
        // Effective Astral options come from SetupService when it is registered and returns a
        // value. Otherwise the current configured options are used. The HttpClient is created
        // once, when the adapter is built, and kept for the singleton's lifetime.
        services.AddKeyedSingleton<IEdoOperatorAdapter>("astral", (sp, _) =>
        {
            var astral = sp.GetRequiredService<IOptionsMonitor<AstralEdoOptions>>();
            var store = sp.GetRequiredService<IEdoSettingsStore>();
            var setup = sp.GetService<Setup.SetupService>();
            return new AstralEdoAdapter(
                () => setup?.EffectiveEdoAstral(astral.CurrentValue) ?? astral.CurrentValue,
                () => store.Current,
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("edo-astral"),
                () => sp.GetService<ISignatureProvider>(),
                sp.GetRequiredService<IAuditLog>(),
                sp.GetRequiredService<IClock>());
        });
        // The unkeyed IEdoOperatorAdapter is the selector. It receives the service provider so it
        // can resolve keyed adapters lazily, after the settings have chosen one.
        services.AddSingleton<IEdoOperatorAdapter>(sp => new SelectingEdoOperatorAdapter(
            sp, sp.GetRequiredService<IEdoSettingsStore>()));
        // Gets the selector rather than a concrete adapter, so titles go to whichever operator is
        // active when the operation runs.
        services.AddSingleton(sp =>
        {
            var o = sp.GetRequiredService<IOptionsMonitor<EdoOptions>>();
            return new EdoTitleOperation(
                sp.GetRequiredService<IEdoOperatorAdapter>(), sp.GetRequiredService<IEdoSettingsStore>(),
                () => o.CurrentValue);
        });
        // EdoService takes the coordinator and repositories as well as the selector, and reads
        // EdoOptions through a delegate so option changes are picked up.
        services.AddSingleton(sp =>
        {
            var o = sp.GetRequiredService<IOptionsMonitor<EdoOptions>>();
            return new EdoService(
                sp.GetRequiredService<IEdoOperatorAdapter>(), sp.GetRequiredService<IEdoSettingsStore>(), sp.GetRequiredService<IEdoRepository>(),
                sp.GetRequiredService<IUpdFormat>(), sp.GetRequiredService<ExternalOperationCoordinator>(), sp.GetRequiredService<IOperationRepository>(),
                sp.GetRequiredService<ITaskRepository>(), sp.GetRequiredService<Application.Outbound.IShipmentRepository>(),
                sp.GetRequiredService<RegulatoryPlanningService>(), sp.GetRequiredService<IRegulatoryPlanRepository>(),
                () => sp.GetService<ISignatureProvider>(), sp.GetRequiredService<IAuditLog>(), sp.GetRequiredService<IClock>(),
                () => o.CurrentValue);
        });
        // Forwards to the same EdoService singleton instead of building a second one.
        services.AddSingleton<IExternalOperationSource>(sp => sp.GetRequiredService<EdoService>());
        return services;
    }
}

/// <summary>
/// Переключатель операторов ЭДО: при каждом вызове берёт адаптер активного провайдера из настроек (Fake / Astral).
/// </summary>
internal sealed class SelectingEdoOperatorAdapter : IEdoOperatorAdapter, IRegulatoryIntegration
{
    /// <summary>
    /// Used only as a locator for the keyed operator adapters.
    /// </summary>
    private readonly IServiceProvider services;
    private readonly IEdoSettingsStore settings;

    public SelectingEdoOperatorAdapter(IServiceProvider services, IEdoSettingsStore settings)
    {
        this.services = services;
        this.settings = settings;
    }

    /// <summary>
    /// The stored provider is re-read and normalized on every access. Null, empty or "none" yield
    /// null. Any other code is looked up as a keyed service, which also yields null for codes with
    /// no registration, such as "kontur". For example, "Astral" becomes "astral", which resolves
    /// the Astral adapter.
    /// </summary>
    private IEdoOperatorAdapter? Current
    {
        get
        {
            var provider = settings.Current.Provider?.Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(provider) || provider == "none"
                ? null
                : services.GetKeyedService<IEdoOperatorAdapter>(provider);
        }
    }

    /// <summary>
    /// When the settings report HasProvider, the message names the stored provider as not installed
    /// in this Agent. Otherwise it asks the user to pick a provider in the setup screen.
    /// </summary>
    private RegulatoryError NotConfigured() => RegulatoryError.NotConfigured("edo",
        settings.Current.HasProvider
            ? "ЭДО: оператор «" + settings.Current.Provider + "» не установлен в этом Агенте."
            : "ЭДО не подключено: выберите провайдера в «Настройка → ЭДО».");

    /// <summary>
    /// Resolves the adapter once for this call. When none is active, it returns an already
    /// completed task carrying the NotConfigured error and never invokes the delegate.
    /// </summary>
    private Task<RegulatoryResult<T>> Call<T>(Func<IEdoOperatorAdapter, Task<RegulatoryResult<T>>> call)
    {
        var adapter = Current;
        return adapter is null ? Task.FromResult((RegulatoryResult<T>)NotConfigured()) : call(adapter);
    }

    // ---- IRegulatoryIntegration (делегирование в активный) ----
    public string System => "edo";
    /// <summary>
    /// An adapter that does not implement IRegulatoryIntegration reports the same as no adapter:
    /// provider "none", not configured, and no capabilities.
    /// </summary>
    public string Provider => (Current as IRegulatoryIntegration)?.Provider ?? "none";
    public bool IsConfigured => (Current as IRegulatoryIntegration)?.IsConfigured ?? false;
    public IReadOnlyList<string> Capabilities => (Current as IRegulatoryIntegration)?.Capabilities ?? Array.Empty<string>();

    /// <summary>
    /// With no integration available, returns a failed result for "edo"/"none" stamped with the
    /// current UTC time, with empty lists and the NotConfigured error.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default) =>
        (Current as IRegulatoryIntegration)?.TestConnectionAsync(ct) ?? Task.FromResult(new ConnectionTestResult("edo", "none", false, DateTimeOffset.UtcNow, Array.Empty<string>(), new Dictionary<string, string>(), NotConfigured(), null));

    // ---- IEdoOperatorAdapter ----
    public Task<RegulatoryResult<EdoOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default) => Call(a => a.GetCapabilitiesAsync(ct));
    /// <summary>
    /// Each call resolves the active operator anew. If the provider changes between steps of one
    /// workflow, later steps, such as signing or sending a title, go to the new operator.
    /// </summary>
    public Task<RegulatoryResult<EdoOrganization>> GetOrganizationAsync(CancellationToken ct = default) => Call(a => a.GetOrganizationAsync(ct));
    public Task<RegulatoryResult<EdoCounterparty?>> FindCounterpartyAsync(string inn, string? kpp = null, CancellationToken ct = default) => Call(a => a.FindCounterpartyAsync(inn, kpp, ct));
    public Task<RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>> GetIncomingDocumentsAsync(DateTimeOffset since, CancellationToken ct = default) => Call(a => a.GetIncomingDocumentsAsync(since, ct));
    public Task<RegulatoryResult<EdoDocumentContent>> GetDocumentAsync(string docflowId, CancellationToken ct = default) => Call(a => a.GetDocumentAsync(docflowId, ct));
    public Task<RegulatoryResult<EdoPreparedTitle>> CreateSellerTitleAsync(EdoSellerTitleRequest request, CancellationToken ct = default) => Call(a => a.CreateSellerTitleAsync(request, ct));
    public Task<RegulatoryResult<EdoPreparedTitle>> CreateBuyerTitleAsync(EdoBuyerTitleRequest request, CancellationToken ct = default) => Call(a => a.CreateBuyerTitleAsync(request, ct));
    /// <summary>
    /// The signed bytes come from whichever adapter is active at this moment, not necessarily the
    /// one that prepared the title.
    /// </summary>
    public Task<RegulatoryResult<byte[]>> SignTitleAsync(EdoPreparedTitle title, CancellationToken ct = default) => Call(a => a.SignTitleAsync(title, ct));
    public Task<RegulatoryResult<EdoSendReceipt>> SendTitleAsync(EdoSendTitleRequest request, CancellationToken ct = default) => Call(a => a.SendTitleAsync(request, ct));
    public Task<RegulatoryResult<EdoStatus>> GetStatusAsync(string docflowId, CancellationToken ct = default) => Call(a => a.GetStatusAsync(docflowId, ct));
    public Task<RegulatoryResult<EdoSendReceipt>> FindOutgoingAsync(EdoOutgoingLookup lookup, CancellationToken ct = default) => Call(a => a.FindOutgoingAsync(lookup, ct));
    /// <summary>
    /// Reject, correct and cancel also go through Call, so with no active operator they return the
    /// NotConfigured error instead of throwing.
    /// </summary>
    public Task<RegulatoryResult<EdoStatus>> RejectAsync(string docflowId, string reason, CancellationToken ct = default) => Call(a => a.RejectAsync(docflowId, reason, ct));
    public Task<RegulatoryResult<EdoSendReceipt>> CorrectAsync(string docflowId, EdoSendTitleRequest correction, CancellationToken ct = default) => Call(a => a.CorrectAsync(docflowId, correction, ct));
    public Task<RegulatoryResult<EdoStatus>> CancelAsync(string docflowId, string reason, CancellationToken ct = default) => Call(a => a.CancelAsync(docflowId, reason, ct));
}
