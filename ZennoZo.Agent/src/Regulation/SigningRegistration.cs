/*
 * Registers signing services. SigningOptions are bound from the "Signing" section, and then any
 * keys it leaves unset are filled from older "ChestnyZnak" keys. A local provider and a tray
 * provider are registered under keys, behind an unkeyed router that chooses between them by the
 * current Mode. SignerDirectory audits each newly learned certificate owner through
 * AuditOwnerAsync.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Audit;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Signing.Pipe;

namespace ZennoZo.Agent.Regulation;

public static class SigningRegistration
{
    public const string LocalKey = "local";
    public const string TrayKey = "tray";

    public static IServiceCollection AddSigning(this IServiceCollection services, IConfiguration configuration)
    {
        // PostConfigure runs after Bind, so legacy values only fill gaps that the new section
        // leaves.
        services.AddOptions<SigningOptions>()
            .Bind(configuration.GetSection("Signing"))
            .PostConfigure(o => ApplyLegacyAndServiceMode(o, configuration));

        services.AddKeyedSingleton<ISignatureProvider>(LocalKey, (sp, _) =>
        {
            var monitor = sp.GetRequiredService<IOptionsMonitor<SigningOptions>>();
            var clock = sp.GetRequiredService<IClock>();
            // Delegates are passed instead of values, so the provider sees reloaded options and
            // the current time on each use.
            return new CryptoProLocalSignatureProvider(() => monitor.CurrentValue, () => clock.UtcNow);
        });

        services.AddSingleton<ICertificateOwnerStore, SqliteCertificateOwnerStore>();
        services.AddSingleton<SignerDirectory>(sp =>
        {
            var monitor = sp.GetRequiredService<IOptionsMonitor<SigningOptions>>();
            var audit = sp.GetRequiredService<IAuditLog>();
            var clock = sp.GetRequiredService<IClock>();
            // Owners learned here are audited with the automatic actor name.
            return new SignerDirectory(() => monitor.CurrentValue, sp.GetRequiredService<ICertificateOwnerStore>(),
                null,
                null,
                null,
                owner => AuditOwnerAsync(audit, clock, "signing.owner.learned", owner, "СкладСкан (автоматически)"),
                () => clock.UtcNow);
        });

        services.AddKeyedSingleton<ISignatureProvider>(TrayKey, (sp, _) =>
            new PipeSignatureProvider(sp.GetRequiredService<SignerDirectory>(), null));

        // Plain ISignatureProvider consumers get this router. It gets a Mode delegate, so a
        // reloaded Mode is still readable after construction.
        services.AddSingleton<ISignatureProvider>(sp =>
        {
            var monitor = sp.GetRequiredService<IOptionsMonitor<SigningOptions>>();
            return Router(sp, () => monitor.CurrentValue.Mode);
        });

        return services;
    }

    /// <summary>
    /// The owner fields are serialized to JSON as the event details.
    /// </summary>
    public static async Task AuditOwnerAsync(IAuditLog audit, IClock clock, string action, CertificateOwner owner, string actor)
    {
        try
        {
            await audit.WriteAsync(new AuditEvent(clock.UtcNow, actor, action, null, System.Text.Json.JsonSerializer.Serialize(new
            {
                thumbprint = owner.Thumbprint,
                sid = owner.UserSid,
                user = owner.UserName,
                source = owner.Source
            })), CancellationToken.None);
        }
        catch (Exception)
        {
            // аудит не должен ломать подписание
        }
    }

    /// <summary>
    /// ServiceMode is read from IOptions once, when the router is built, unlike Mode.
    /// </summary>
    public static SignatureProviderRouter Router(IServiceProvider sp, Func<SigningMode> mode) =>
        new(mode,
            sp.GetRequiredService<IOptions<AgentOptions>>().Value.ServiceMode,
            sp.GetRequiredKeyedService<ISignatureProvider>(LocalKey),
            sp.GetRequiredKeyedService<ISignatureProvider>(TrayKey));

    public static void ApplyLegacyAndServiceMode(SigningOptions options, IConfiguration configuration)
    {
        // A null check means any present Signing:Strategy value, even an empty one, blocks the
        // legacy key.
        if (configuration["Signing:Strategy"] is null)
        {
            var legacy = configuration["ChestnyZnak:Signer"];
            // An unparsable legacy value is ignored and leaves the bound Strategy as it was.
            if (legacy is { Length: > 0 } && Enum.TryParse<SigningStrategy>(legacy, ignoreCase: true, out var strategy)) options.Strategy = strategy;
        }
        if (!configuration.GetSection("Signing:Stores").Exists())
        {
            var store = configuration["ChestnyZnak:CertificateStore"];
            // Both stores are always listed, and only their order changes. For example,
            // "localmachine" gives LocalMachine first, while "CurrentUser" or any other text gives
            // CurrentUser first.
            if (store is { Length: > 0 })
                options.Stores = store.Equals("LocalMachine", StringComparison.OrdinalIgnoreCase)
                    ? ["LocalMachine", "CurrentUser"] : ["CurrentUser", "LocalMachine"];
        }
        if (configuration["Signing:Pin"] is null)
        {
            var pin = configuration["ChestnyZnak:CertificatePin"];
            if (pin is { Length: > 0 }) options.Pin = pin;
        }
        // The legacy flag applies only if it parses as a bool.
        if (configuration["Signing:AllowPinPrompt"] is null && bool.TryParse(configuration["ChestnyZnak:AllowPinPrompt"], out var allowPinPrompt)) options.AllowPinPrompt = allowPinPrompt;
        if (configuration["Signing:CsptestPath"] is null)
        {
            var csptest = configuration["ChestnyZnak:CsptestPath"];
            if (csptest is { Length: > 0 }) options.CsptestPath = csptest;
        }
        // This check runs last, so service mode forces AllowPinPrompt off even when either section
        // enabled it.
        if (bool.TryParse(configuration["Agent:ServiceMode"], out var serviceMode) && serviceMode) options.AllowPinPrompt = false;
    }
}
