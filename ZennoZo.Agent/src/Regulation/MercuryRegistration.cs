/*
 * Wires the Mercury integration into the dependency container. Options are bound from the
 * "Mercury" configuration section, and a settings store is seeded from that section, but the
 * protected secrets in the store come from SQLite only. Two adapters are registered under the keys
 * "fake" and "vetis", and a selecting adapter picks one of them by the provider in the current
 * settings on every call. MercuryOperation and MercuryService get options, settings and each other
 * through delegates, so current values are read when used and MercuryService is resolved only when
 * the sink delegate is invoked.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.Mercury.Fake;
using ZennoZo.Adapters.Mercury.VetIs;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Infrastructure.Sqlite;

namespace ZennoZo.Agent.Regulation;

/// <summary>Подключение Меркурия в Агенте.</summary>
/// <remarks>
/// Секция: <c>Mercury.Provider</c> — <c>none</c> / <c>fake</c> / <c>vetis</c>.
/// Провайдер и учётные данные — с вкладки «Настройка → Меркурий»;
/// api-ключ и пароль хранятся ТОЛЬКО в защищённом виде (<see cref="IMercurySecretProtector"/>).
/// </remarks>
public static class MercuryRegistration
{
    /// <summary>Провайдеры, заявляемые в каталоге настроек. Первым — демо для обучения.</summary>
    public static readonly (string Id, string Label, bool Available)[] Providers =
    {
        ("fake", "Демо-Меркурий (встроенный, для проверки и обучения)", true),
        ("vetis", "ВетИС.API — Меркурий.ХС (прямое подключение)", true),
    };

    /// <summary>
    /// Factory lambdas run on first resolution, not here, so the registration order below does not
    /// fix construction order; the same collection is returned for chaining.
    /// </summary>
    public static IServiceCollection AddMercury(
        this IServiceCollection services, IConfiguration configuration)
    {
        // The VetIs subsection of this same section feeds VetIsOptions, while the section as a
        // whole feeds both MercuryOptions and the initial settings.
        var section = configuration.GetSection("Mercury");
        services.Configure<MercuryOptions>(section);
        services.Configure<VetIsOptions>(section.GetSection("VetIs"));
        services.AddSingleton<IMercurySecretProtector, DpapiMercurySecretProtector>();

        // Настройки = SQLite поверх конфигурации; секреты — в защищённом виде.
        services.AddSingleton<IMercurySettingsStore>(sp =>
        {
            // Конфиг Меркурия — исходные значения; секреты из него не берём,
            // они читаются из SQLite (там они хранятся защищёнными).
            var initial = new MercurySettings();
            // Bind copies every matching configuration value, and the next two lines then drop the
            // protected secrets, so configuration can never supply the api key or password to the
            // store.
            section.Bind(initial);
            initial.ProtectedApiKey = null;
            initial.ProtectedPassword = null;
            // Normalizes the provider key, so "  VetIs " becomes "vetis", and a missing or blank
            // value becomes "none".
            initial.Provider = string.IsNullOrWhiteSpace(initial.Provider)
                ? "none" : initial.Provider.Trim().ToLowerInvariant();
            return new SqliteMercurySettingsStore(sp.GetRequiredService<SqliteDatabase>(), initial);
        });
        services.AddSingleton<IMercuryRepository, SqliteMercuryRepository>();

        // Встроенный адаптер для проверки и обучения.
        services.AddSingleton(sp => new FakeMercuryAdapter(
            () => sp.GetRequiredService<IMercurySettingsStore>().Current,
            sp.GetRequiredService<IClock>()));
        // The keyed registration returns the FakeMercuryAdapter singleton, so resolving by key or
        // by concrete type gives one shared instance.
        services.AddKeyedSingleton<IMercuryAdapter>("fake",
            (sp, _) => sp.GetRequiredService<FakeMercuryAdapter>());

        // ВетИС.API
        services.AddHttpClient("mercury-vetis");
        services.AddKeyedSingleton<IMercuryAdapter>("vetis", (sp, _) =>
        {
            // The store, protector and options monitor are captured once, but the adapter reads
            // them through delegates, so changes in settings or options apply to later calls.
            var settings = sp.GetRequiredService<IMercurySettingsStore>();
            var secrets = sp.GetRequiredService<IMercurySecretProtector>();
            var options = sp.GetRequiredService<IOptionsMonitor<VetIsOptions>>();
            return new VetIsMercuryAdapter(
                () => settings.Current,
                credentials: () =>
                {
                    // Credentials are rebuilt from the current settings on each invocation, and
                    // both secrets are unprotected just then.
                    var s = settings.Current;
                    var apiKey = secrets.Unprotect(s.ProtectedApiKey);
                    var password = secrets.Unprotect(s.ProtectedPassword);
                    // Yields null unless both the api key and the password unprotect to non-empty
                    // strings; a missing login alone does not block this, since it falls back to
                    // "".
                    return apiKey is { Length: > 0 } && password is { Length: > 0 }
                        ? new VetIsCredentials(apiKey, s.ApiLogin ?? "", password)
                        : null;
                },
                http: sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("mercury-vetis"),
                clock: sp.GetRequiredService<IClock>(),
                options: () => options.CurrentValue);
        });

        // Адаптер выбирается по текущим настройкам (можно переключить, не переустанавливая Агент).
        services.AddSingleton<IMercuryAdapter>(sp => new SelectingMercuryAdapter(
            sp, sp.GetRequiredService<IMercurySettingsStore>(), sp.GetRequiredService<IClock>()));

        // Регламентный обмен — внешняя операция Меркурия.
        services.AddSingleton(sp => new MercuryOperation(
            sp.GetRequiredService<IMercuryAdapter>(),
            sp.GetRequiredService<IMercurySettingsStore>(),
            () => sp.GetRequiredService<IOptionsMonitor<MercuryOptions>>().CurrentValue,
            sp.GetRequiredService<IClock>(),
            sink: () => sp.GetRequiredService<MercuryService>()));
        // Exposes the same MercuryOperation singleton as an external operation handler, not a
        // second instance.
        services.AddSingleton<IExternalOperationHandler>(sp => sp.GetRequiredService<MercuryOperation>());

        // Сервис (оркестратор ВСД) и его более общее лицо — внешняя операция.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<MercuryService>(sp,
            () => sp.GetRequiredService<IOptionsMonitor<MercuryOptions>>().CurrentValue));
        // MercuryService is likewise shared as the external operation source, and it is the
        // instance that MercuryOperation's sink delegate returns.
        services.AddSingleton<IExternalOperationSource>(sp => sp.GetRequiredService<MercuryService>());

        // Меркурий в регламенте сборки.
        services.AddSingleton<IMercuryActionLinker, MercuryActionLinker>();

        // Отгрузка ждёт Меркурия.
        services.AddSingleton<IShipmentDispatchGate, MercuryDispatchGate>();

        return services;
    }
}

/// <summary>
/// Защита секретов Меркурия: пароль ВетИС.API — в защищённом виде, никогда не в plain-text.
/// </summary>
public sealed class DpapiMercurySecretProtector(Microsoft.Extensions.Options.IOptions<AgentOptions> agent) : IMercurySecretProtector
{
    /// <summary>
    /// Protection depends on the agent's ServiceMode option, which is read on each call.
    /// </summary>
    public string? Protect(string secret)
        => Setup.SecretProtector.Protect(secret, agent.Value.ServiceMode);

    /// <summary>
    /// Reading goes through TryUnprotect, and the VetIs credentials delegate turns a null or empty
    /// result into null credentials.
    /// </summary>
    public string? Unprotect(string? stored)
        => Setup.SecretProtector.TryUnprotect(stored);
}

/// <summary>
/// Отдаёт текущего провайдера Меркурия по выбору из настроек (fake / vetis / нет).
/// Позволяет переключать провайдер, не переустанавливая Агент.
/// </summary>
internal sealed class SelectingMercuryAdapter(
    IServiceProvider services, IMercurySettingsStore settings, IClock clock) : IMercuryAdapter, IRegulatoryIntegration
{
    /// <summary>
    /// Evaluated on every access and never cached, so a provider change in settings takes effect on
    /// the next member call. Trace: "Fake" becomes "fake" and returns the keyed demo adapter; blank
    /// or "none" gives a new NotConfiguredMercuryAdapter; an unregistered key such as "abc" makes
    /// GetKeyedService return null, so a NotConfiguredMercuryAdapter naming that key is returned.
    /// </summary>
    private IMercuryAdapter Current
    {
        get
        {
            var key = settings.Current.Provider?.Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(key) || key == "none"
                ? new NotConfiguredMercuryAdapter(clock, "Меркурий не подключён: выберите провайдера в «Настройка → Меркурий».")
                : services.GetKeyedService<IMercuryAdapter>(key)
                  ?? new NotConfiguredMercuryAdapter(clock, $"Меркурий: провайдер «{key}» не установлен в этом Агенте.");
        }
    }

    /// <summary>
    /// Fixed to "mercury" whichever provider is selected, unlike Provider, which comes from the
    /// selected adapter.
    /// </summary>
    public string System => "mercury";
    /// <summary>
    /// Each member re-reads Current, so two reads in a row can reach different adapters if the
    /// provider changes between them.
    /// </summary>
    public string Provider => Current.Provider;
    public bool IsConfigured => Current.IsConfigured;
    public IReadOnlyList<string> Capabilities => Current.Capabilities;
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default) => Current.TestConnectionAsync(ct);

    /// <summary>
    /// Every operation is forwarded to the adapter chosen at the moment of the call, along with its
    /// arguments and cancellation token.
    /// </summary>
    public Task<RegulatoryResult<MercuryApplicationTicket>> SubmitApplicationAsync(MercurySubmission submission, CancellationToken ct = default)
        => Current.SubmitApplicationAsync(submission, ct);
    public Task<RegulatoryResult<MercuryApplicationOutcome>> ReceiveApplicationResultAsync(string applicationId, CancellationToken ct = default)
        => Current.ReceiveApplicationResultAsync(applicationId, ct);
    public Task<RegulatoryResult<IReadOnlyList<Domain.Mercury.MercuryVetDocument>>> ListIncomingVetDocumentsAsync(string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default)
        => Current.ListIncomingVetDocumentsAsync(enterpriseGuid, since, ct);
    public Task<RegulatoryResult<IReadOnlyList<Domain.Mercury.MercuryVetDocument>>> ListOutgoingVetDocumentsAsync(string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default)
        => Current.ListOutgoingVetDocumentsAsync(enterpriseGuid, since, ct);
    public Task<RegulatoryResult<Domain.Mercury.MercuryVetDocument>> GetVetDocumentAsync(string uuid, string enterpriseGuid, CancellationToken ct = default)
        => Current.GetVetDocumentAsync(uuid, enterpriseGuid, ct);
    public Task<RegulatoryResult<Domain.Mercury.MercuryStockEntry>> GetStockEntryAsync(string guid, string enterpriseGuid, CancellationToken ct = default)
        => Current.GetStockEntryAsync(guid, enterpriseGuid, ct);
    public Task<RegulatoryResult<IReadOnlyList<Domain.Mercury.MercuryStockEntry>>> ListStockEntriesAsync(string enterpriseGuid, CancellationToken ct = default)
        => Current.ListStockEntriesAsync(enterpriseGuid, ct);
}
