/*
 * Builds the agent host in three stages that must run in order. AddAgent registers logging, the
 * HTTPS certificate, options, the SQLite store, licensing, signing, regulatory adapters, OneC and
 * warehouse services, and background workers. PrepareAsync then migrates the database and loads
 * the licence and saved settings before requests are served, and MapAgent mounts the admin routes
 * behind the exception handler. Almost every service is a singleton, and several interfaces are
 * forwards to one concrete instance so that settings and installation identity are shared. All
 * persistent files live under the data directory passed in.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;
using Serilog;
using ZennoZo.Adapters.ChestnyZnak;
using ZennoZo.Adapters.ChestnyZnak.Documents;
using ZennoZo.Adapters.OneC;
using ZennoZo.Agent.Endpoints;
using ZennoZo.Agent.Licensing;
using ZennoZo.Agent.Maintenance;
using ZennoZo.Agent.Regulation;
using ZennoZo.Agent.Setup;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Devices;
using ZennoZo.Application.Edo;
using ZennoZo.Application.Etrn;
using ZennoZo.Application.External;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Pairing;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Application.Regulation.Planning.RulePacks;
using ZennoZo.Application.Setup;
using ZennoZo.Application.Signing;
using ZennoZo.Application.Sync;
using ZennoZo.Application.Tasks;
using ZennoZo.Application.Warehouse;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Licensing;
using ZennoZo.Signing;

namespace ZennoZo.Agent;

/// <summary>Сборка агента: все части, их настройки, хранилище, лицензия, журналы и маршруты.</summary>
public static class AgentRegistration
{
    /// <summary>Как часто лицензия отмечает, что агент жив, и пересчитывается.</summary>
    private static readonly TimeSpan LicenceTick = TimeSpan.FromMinutes(15);

    /// <summary>
    /// serviceMode reaches only the Windows registry anchor store; dataDirectory locates the logs,
    /// the database and the certificate.
    /// </summary>
    public static void AddAgent(this WebApplicationBuilder builder, string dataDirectory, bool serviceMode)
    {
        var services = builder.Services;
        var configuration = builder.Configuration;

        // Служба Windows «ZennoZoAgent» (вне службы и на других ОС ничего не меняет).
        services.AddWindowsService(o => o.ServiceName = "ZennoZoAgent");
        // Logs go to the sinks defined in configuration plus the console and a daily file under
        // logs in the data directory. Thirty-one daily files are retained, and shared lets more
        // than one process append to the same file.
        builder.Host.UseSerilog((context, log) => log
            .ReadFrom.Configuration(context.Configuration)
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(dataDirectory, "logs", "agent-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, shared: true));
        // The certificate is loaded or created once while the host is built, and the same instance
        // serves every HTTPS endpoint Kestrel opens.
        var certificate = AgentCertificate(dataDirectory);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

        // Настройки.
        services.Configure<ChestnyZnakOptions>(configuration.GetSection(ChestnyZnakOptions.Section));
        // Both option types bind to the same ChestnyZnak section, each taking the keys it
        // declares.
        services.Configure<ChestnyZnakSubmissionSettings>(configuration.GetSection(ChestnyZnakOptions.Section));
        services.Configure<OneCOptions>(configuration.GetSection(OneCOptions.Section));
        services.Configure<BackupOptions>(configuration.GetSection(BackupOptions.Section));

        // Хранилище: одна база в каталоге данных, миграции — при старте.
        services.AddSingleton(new SqliteDatabase(Path.Combine(dataDirectory, BackupArchive.DatabaseFile)));
        services.AddSingleton<IAuditLog, SqliteAuditLog>();
        services.AddSingleton<IUnitOfWork, SqliteUnitOfWork>();
        services.AddSingleton<ILocationRepository, SqliteLocationRepository>();
        services.AddSingleton<IDeviceRepository, SqliteDeviceRepository>();
        services.AddSingleton<IProductRepository, SqliteProductRepository>();
        services.AddSingleton<ITaskRepository, SqliteTaskRepository>();
        services.AddSingleton<IStockRepository, SqliteStockRepository>();
        services.AddSingleton<IOperationRepository, SqliteOperationRepository>();
        services.AddSingleton<IShipmentRepository, SqliteShipmentRepository>();
        services.AddSingleton<IPutAwayRepository, SqlitePutAwayRepository>();
        services.AddSingleton<IRegulatoryProfileRepository, SqliteRegulatoryProfileRepository>();
        services.AddSingleton<IChestnyZnakProductCheckRepository, SqliteChestnyZnakProductCheckRepository>();
        services.AddSingleton<IChestnyZnakSettingsRepository, SqliteChestnyZnakSettingsRepository>();
        services.AddSingleton<IRegulatoryPlanRepository, SqliteRegulatoryPlanRepository>();
        services.AddSingleton<IOneCMasterDataRepository, SqliteOneCMasterDataRepository>();
        services.AddSingleton<IOneCOrderRepository, SqliteOneCOrderRepository>();
        services.AddSingleton<IAgentSetupRepository, SqliteAgentSetupRepository>();
        services.AddSingleton<ILicenseRepository, SqliteLicenseRepository>();
        services.AddSingleton<IRulePackRepository, SqliteRulePackRepository>();
        services.AddSingleton<ILicenseBacklogRepository, SqliteLicenseBacklogRepository>();
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton(TimeProvider.System);

        // Лицензия.
        services.AddSingleton(LicenseTrust.Embedded);
        services.AddSingleton<IMachineIdentitySource, MachineIdentitySource>();
        services.AddSingleton<AgentInstallation>();
        // ILicenseInstallation resolves to the AgentInstallation singleton itself, so both names
        // share one installation identity.
        services.AddSingleton<ILicenseInstallation>(sp => sp.GetRequiredService<AgentInstallation>());
        services.AddSingleton<ILicenseAudit, AuditLicenseAudit>();
        services.AddSingleton<ILicenseAnchorStore, DatabaseLicenseAnchorStore>();
        // On Windows two anchor stores are registered. A single resolve of ILicenseAnchorStore
        // returns the registry store, the last one registered, while an IEnumerable resolve
        // returns the database store followed by the registry store.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<ILicenseAnchorStore>(new RegistryLicenseAnchorStore(serviceMode));
        services.AddSingleton<LicenseService>();
        services.AddSingleton<IEntitlements, EntitlementService>();
        // Built through a factory that passes the LicenseService singleton to the private
        // LicenceDriver.
        services.AddHostedService(sp => new LicenceDriver(sp.GetRequiredService<LicenseService>()));

        // Подпись, внешние операции и регуляторные системы.
        services.AddSigning(configuration);
        // The router receives a delegate rather than a fixed mode, so the mode is read each time
        // Router invokes it: the ChestnyZnak SignerMode setting if TryParseMode accepts it, else
        // the current SigningOptions.Mode. ChestnyZnakSettingsService is registered below, which
        // works because resolution happens only when the keyed signer is first requested.
        services.AddKeyedSingleton<ISignatureProvider>(ChestnyZnakAdapter.SignerKey, (sp, _) =>
        {
            var cz = sp.GetRequiredService<ChestnyZnakSettingsService>();
            var signing = sp.GetRequiredService<IOptionsMonitor<SigningOptions>>();
            return SigningRegistration.Router(sp, () =>
                SigningOptions.TryParseMode(cz.Current.SignerMode, out var m) ? m : signing.CurrentValue.Mode);
        });
        services.AddSingleton<ChestnyZnakSettingsService>();
        // Forwards to the settings service singleton, so values read through this interface are
        // the ones that service loaded.
        services.AddSingleton<IChestnyZnakOptionsSource>(sp => sp.GetRequiredService<ChestnyZnakSettingsService>());
        services.AddHttpClient(ChestnyZnakAdapter.HttpClientName);
        services.AddSingleton<IChestnyZnakDocumentBuilder, LpAcceptGoodsDocumentBuilder>();
        services.AddSingleton<IChestnyZnakAdapter, ChestnyZnakAdapter>();
        services.AddExternalOperationsAndEdo(configuration);
        // IRegulatoryIntegration is the same instance as IEdoOperatorAdapter, reached by a cast,
        // so the resolved adapter must implement both interfaces or resolution throws
        // InvalidCastException.
        services.AddSingleton(sp => (IRegulatoryIntegration)sp.GetRequiredService<IEdoOperatorAdapter>());
        services.AddEtrn(configuration);
        services.AddMercury(configuration);

        // 1С и склад.
        services.AddSingleton<SetupService>();
        // The warehouse scope is the SetupService singleton, whose state is loaded in
        // PrepareAsync.
        services.AddSingleton<IWarehouseScope>(sp => sp.GetRequiredService<SetupService>());
        services.AddSingleton<SetupSummaryService>();
        // Named client for the OneC calls; its base address and other settings are not configured
        // here.
        services.AddHttpClient("OneC");
        services.AddSingleton<IZennoZo1CAdapter, ConfiguredOneCAdapter>();
        services.AddSingleton<OneCIntegration>();
        services.AddSingleton<IWarehouseTaskSource, OneCAdapterTaskSource>();
        services.AddSingleton<IOneCWriteBack, OneCAdapterWriteBack>();
        services.AddSingleton<TaskImportService>();
        services.AddSingleton<OneCOrderService>();
        services.AddSingleton<OneCMasterDataService>();
        services.AddSingleton<LocationService>();
        services.AddSingleton<DeviceService>();
        services.AddSingleton<PairingService>();
        services.AddSingleton<OutboundService>();
        services.AddSingleton<StockService>();
        services.AddSingleton<WriteBackService>();
        services.AddHostedService<ZennoZo.Agent.Sync.WriteBackWorker>();
        services.AddSingleton<ZennoZo.Domain.PutAway.ILocationSuggestionPolicy, ZennoZo.Domain.PutAway.DefaultLocationSuggestionPolicy>();
        services.AddSingleton<TaskFeedService>();
        services.AddSingleton<ReceivingService>();
        services.AddSingleton<PutAwayService>();
        services.AddSingleton<RegulatoryProfileService>();
        services.AddSingleton<ChestnyZnakProfileSync>();
        services.AddSingleton<RegulatoryRulePackService>();
        // Раздел RegulatoryPlanner читается к каждому плану; без OrganizationInn — ИНН организации из мастера.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<RegulatoryPlanningService>(sp, (Func<RegulatoryPlannerOptions>)(() =>
        {
            var options = configuration.GetSection(RegulatoryPlannerOptions.Section).Get<RegulatoryPlannerOptions>() ?? new();
            if (string.IsNullOrWhiteSpace(options.OrganizationInn)) options.OrganizationInn = sp.GetRequiredService<SetupService>().Organization.Inn;
            return options;
        })));
        services.AddSingleton<ChestnyZnakAcceptanceService>();

        // Обслуживание.
        services.AddSingleton(new AgentRuntime());
        services.AddSingleton<BackupService>();
        // The hosted service is the same BackupService singleton, so code resolving BackupService
        // talks to the running instance.
        services.AddHostedService(sp => sp.GetRequiredService<BackupService>());
        services.AddSingleton<DiagnosticsBundle>();

        services.AddProblemDetails();
        // Exceptions reach DomainExceptionHandler through UseExceptionHandler in MapAgent, and
        // AddProblemDetails supplies the problem-details response writer.
        services.AddExceptionHandler<DomainExceptionHandler>();
    }

    /// <summary>Перед приёмом запросов: схема базы, лицензия, сохранённые настройки.</summary>
    public static async Task PrepareAsync(this WebApplication app)
    {
        // Migration runs first because the licence, setup and ChestnyZnak loads below read the
        // database.
        await app.Services.GetRequiredService<SqliteDatabase>().MigrateAsync();
        _ = app.Services.GetRequiredService<AgentInstallation>().InstallationId; // agent-id.json — с первого старта
        // The licence is initialised before the settings loads. Each step is awaited, so a failure
        // stops startup before any route serves requests.
        await app.Services.GetRequiredService<LicenseService>().InitializeAsync();
        await app.Services.GetRequiredService<SetupService>().LoadAsync();
        await app.Services.GetRequiredService<ChestnyZnakSettingsService>().LoadAsync();
    }

    /// <summary>Маршруты администратора — под <c>/api/v1/admin</c>.</summary>
    public static void MapAgent(this WebApplication app)
    {
        // Added before the route groups so that exceptions from all mapped endpoints pass through
        // it.
        app.UseExceptionHandler();
        var admin = app.MapGroup("/api/v1/admin");
        // MapSkladApi takes both the application and the admin group, unlike the other mappers,
        // which extend only the group.
        app.MapSkladApi(admin);
        admin.MapSetupApi();
        admin.MapLicenseApi();
        admin.MapOneCIntegrationApi();
        admin.MapOneCDataApi();
        admin.MapRegulationApi();
        admin.MapRegulatoryAdminApi();
        admin.MapEdoAdminApi();
        admin.MapEtrnAdminApi();
        admin.MapMercuryAdminApi();
        // Returns a freshly built zip whose file name is derived from the current UTC time.
        admin.MapGet("/diagnostics/bundle", async (DiagnosticsBundle bundle, IClock clock, CancellationToken ct) =>
            Results.File(await bundle.BuildAsync(ct), "application/zip", bundle.FileName(clock.UtcNow)));
    }

    /// <summary>
    /// TLS-сертификат агента: создаётся один раз и хранится в каталоге данных — к нему
    /// привязаны телефоны, новый отвязал бы их все.
    /// </summary>
    private static X509Certificate2 AgentCertificate(string dataDirectory)
    {
        // The file name comes from BackupArchive, the same class that supplies the database file
        // name.
        var path = Path.Combine(dataDirectory, BackupArchive.CertificateFile);
        // The certificate is generated only when the file is missing; an existing file is reused
        // as is, whatever its expiry.
        if (!File.Exists(path))
        {
            // A 2048-bit RSA key signed with SHA-256 and PKCS#1 padding. The key object is
            // disposed after export, since the PFX carries the key.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN=ZennoZo Agent {Environment.MachineName}", key,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Subject alternative names cover localhost, the machine name and the IPv4 loopback
            // address.
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddDnsName(Environment.MachineName);
            names.AddIpAddress(System.Net.IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // An enhanced key usage extension with a single OID, marked non-critical.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                [new Oid("1.3.6.1.5.5.7.3.1")], false));
            // Validity starts one day back, so a clock running slightly behind still accepts the
            // certificate, and runs ten years from creation.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            // Exported as PFX with no password, which is why loading passes null.
            File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        }
        // Every start reloads from the file, so a newly created certificate goes through the same
        // load as an existing one.
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }

    /// <summary>Лицензия: отметка по таймеру и запись об остановке (проверка при старте — в <see cref="PrepareAsync"/>).</summary>
    private sealed class LicenceDriver(LicenseService licences) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // PeriodicTimer's first tick comes one LicenceTick after start, so the first TickAsync
            // runs fifteen minutes in; the startup check is done by PrepareAsync.
            using var timer = new PeriodicTimer(LicenceTick);
            try
            {
                // Stopping cancels stoppingToken, and the resulting OperationCanceledException is
                // caught below so the loop ends quietly.
                while (await timer.WaitForNextTickAsync(stoppingToken))
                    await licences.TickAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public override async Task StopAsync(CancellationToken ct)
        {
            // base.StopAsync cancels and awaits ExecuteAsync, so ShutdownAsync runs only after the
            // last tick has finished.
            await base.StopAsync(ct);
            await licences.ShutdownAsync(ct);
        }
    }
}
