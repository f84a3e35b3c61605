/*
 * Admin HTTP endpoints to view and edit the marking-service settings and to diagnose the signing
 * that goes with them. GET and PUT on the settings both answer with the snapshot built by View,
 * and PUT is accepted only when settings are stored rather than read from file. The
 * certificate-list and signing-test endpoints pick a signer through Pick: either a router fixed to
 * an explicitly requested mode, or the keyed "chestny-znak" provider. A provider being unavailable
 * is turned into a 503 body instead of an error.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.ChestnyZnak;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Signing;

namespace ZennoZo.Agent.Regulation;

/// <summary>Настройка Честного ЗНАКа с панели + диагностика подписи.</summary>
public static class ChestnyZnakSetupApi
{
    /// <summary>
    /// Extends an existing admin route group, so every path below is relative to that group's
    /// prefix.
    /// </summary>
    public static void MapChestnyZnakSetupApi(this RouteGroupBuilder admin)
    {
        admin.MapGet("/settings/chestny-znak",
            (ChestnyZnakSettingsService settings,
             IOptionsMonitor<SigningOptions> signing,
             IOptions<AgentOptions> agent,
             [FromKeyedServices("chestny-znak")] ISignatureProvider signer)
            => Results.Ok(View(settings, signing.CurrentValue, agent.Value, signer)));

        admin.MapPut("/settings/chestny-znak",
            async (ChestnyZnakSettingsService.Update update,
                   ChestnyZnakSettingsService settings,
                   IOptionsMonitor<SigningOptions> signing,
                   IOptions<AgentOptions> agent,
                   [FromKeyedServices("chestny-znak")] ISignatureProvider signer,
                   CancellationToken ct) =>
            {
                // When settings come from the file, the PUT is refused with 409 before anything is
                // validated or saved.
                if (!settings.UsesStoredSettings)
                    return Results.Problem(
                        title: "Настройки Честного ЗНАКа берутся из файла (ChestnyZnak:SettingsSource = File).",
                        statusCode: StatusCodes.Status409Conflict);

                // SaveAsync reports validation failures as a list of messages; any entry gives a
                // 400 whose title joins them with spaces and whose "problems" extension carries
                // the list itself.
                var problems = await settings.SaveAsync(update, "admin@local", ct);
                if (problems.Count > 0)
                    return Results.Problem(title: string.Join(" ", problems),
                        statusCode: StatusCodes.Status400BadRequest,
                        extensions: new Dictionary<string, object?> { ["problems"] = problems });

                // A successful save answers with the same View shape as the GET, so the panel can
                // refresh from the reply.
                return Results.Ok(View(settings, signing.CurrentValue, agent.Value, signer));
            });

        // The optional "mode" query value selects the provider through Pick; an absent or
        // unparsable value falls back to the keyed signer.
        admin.MapGet("/signing/certificates",
            async (string? mode, IServiceProvider sp,
                   [FromKeyedServices("chestny-znak")] ISignatureProvider czSigner,
                   CancellationToken ct) =>
            {
                var signer = Pick(sp, mode, czSigner);
                try
                {
                    // Only SignatureProviderUnavailableException becomes a 503 with the provider
                    // kind, error code and message; any other exception propagates.
                    var certs = await signer.ListCertificatesAsync(ct);
                    return Results.Ok(new { provider = signer.Kind, certificates = certs.Select(CertificateDto.From) });
                }
                catch (SignatureProviderUnavailableException ex)
                {
                    return Results.Json(new { provider = signer.Kind, error = new { code = ex.Code, message = ex.Message } },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            });

        admin.MapPost("/signing/test",
            async (SigningTestRequest? r, IServiceProvider sp, ChestnyZnakSettingsService settings,
                   [FromKeyedServices("chestny-znak")] ISignatureProvider czSigner,
                   CancellationToken ct) =>
            {
                // The request body may be null, so each field is read null-safely.
                var signer = Pick(sp, r?.Mode, czSigner);
                // Без thumbprint — берём текущий; тестируется «как при следующем проведении», а не
                // как сохранено (иначе смена сертификата выглядела бы безопасной до сохранения).
                var thumbprint = string.IsNullOrWhiteSpace(r?.Thumbprint)
                    ? settings.Current.NormalizedThumbprint
                    : r!.Thumbprint;

                // The test signature is included unless the request explicitly sends false.
                var report = await signer.TestAsync(thumbprint, r?.IncludeTestSignature ?? true, ct);
                // A report without a certificate keeps certificate as null instead of mapping it.
                return Results.Ok(new
                {
                    provider = signer.Kind,
                    report.Thumbprint,
                    report.Ok,
                    report.Checks,
                    certificate = report.Certificate is null ? null : CertificateDto.From(report.Certificate),
                });
            });
    }

    /// <summary>Провайдер для диагностики: выбранный режим, если он задан; иначе — сигнатурный
    /// маркировки (именно он нужен оператору: mode=host на сервере не даст docker-сертификат).
    /// Неразбираемый режим — тот же сигнатурный: управляющая сторона не роняет запрос из-за опечатки.</summary>
    private static ISignatureProvider Pick(IServiceProvider sp, string? mode, ISignatureProvider czSigner)
    {
        // A parsed mode yields a router whose mode delegate always returns that fixed value,
        // bypassing the configured mode.
        if (SigningOptions.TryParseMode(mode, out var m))
        {
            return SigningRegistration.Router(sp, () => m);
        }
        return czSigner;
    }

    /// <summary>
    /// Builds the anonymous snapshot shared by GET and PUT, combining current and stored settings,
    /// validation problems and the resolved signing modes.
    /// </summary>
    private static object View(ChestnyZnakSettingsService settings, SigningOptions signing, AgentOptions agent,
        ISignatureProvider signer)
    {
        var cz = settings.Current;
        // The per-settings SignerMode wins when it parses; otherwise the global signing mode is
        // used, e.g. a SignerMode that fails to parse shows the global mode as "effective".
        var mode = SigningOptions.TryParseMode(cz.SignerMode, out var parsed) ? parsed : signing.Mode;
        // Empty thumbprint and blank signer mode are reported as null; "stored" is filled only for
        // stored settings; "running" applies the agent service mode to the effective mode through
        // SigningOptions.Resolve.
        return new
        {
            current = new
            {
                enabled = cz.Enabled,
                environment = cz.Environment.ToString(),
                inn = cz.Inn,
                thumbprint = cz.NormalizedThumbprint.Length == 0 ? null : cz.NormalizedThumbprint,
                signerMode = string.IsNullOrWhiteSpace(cz.SignerMode) ? null : cz.SignerMode,
                productGroups = cz.ProductGroupCodes,
                baseUrl = SafeBaseUrl(cz),
            },
            stored = settings.UsesStoredSettings ? settings.Stored : null,
            settingsSource = settings.UsesStoredSettings ? "stored" : "file",
            canEdit = settings.UsesStoredSettings,
            configurationValid = cz.Problems().Count == 0,
            configurationProblems = cz.Problems(),
            signing = new
            {
                serviceMode = agent.ServiceMode,
                globalMode = signing.Mode.ToString(),
                effective = mode.ToString(),
                running = SigningOptions.Resolve(mode, agent.ServiceMode).ToString(),
                routing = signer.Kind,
                strategy = signing.Strategy.ToString(),
            },
            protocol = "738.0",
            apiVerifiedAgainst = ChestnyZnakAdapter.ApiVerifiedAt.ToString("yyyy-MM-dd"),
        };
    }

    /// <summary>Базовый адрес: ошибка разбора даёт <c>null</c>, а не исключение.</summary>
    private static string? SafeBaseUrl(ChestnyZnakOptions o)
    {
        // Only InvalidOperationException from base-URI resolution is swallowed; other exceptions
        // still escape View.
        try { return o.ResolveBaseUri().ToString(); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Every field is nullable so a partial or empty JSON body binds; missing values fall back as
    /// handled in the test endpoint.
    /// </summary>
    public sealed record SigningTestRequest(string? Thumbprint, string? Mode, bool? IncludeTestSignature);

    public sealed record CertificateDto(string Thumbprint, string Subject, string Issuer,
        DateTimeOffset NotBefore, DateTimeOffset NotAfter, string KeyAlgorithm, bool HasPrivateKey,
        string? Inn, string? Ogrn, string? OwnerName, string? Container, bool ValidNow)
    {
        /// <summary>
        /// ValidNow is evaluated against the UTC clock when the DTO is mapped, so the same
        /// certificate can flip between requests.
        /// </summary>
        public static CertificateDto From(SigningCertificate c) =>
            new(c.Thumbprint, c.Subject, c.Issuer, c.NotBefore, c.NotAfter, c.KeyAlgorithm,
                c.HasPrivateKey, c.Inn, c.Ogrn, c.OwnerName, c.Container,
                c.IsValidAt(DateTimeOffset.UtcNow));
    }
}
