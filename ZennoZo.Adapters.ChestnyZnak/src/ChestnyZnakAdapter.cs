/*
 * Connects a regulatory adapter contract to the Честный ЗНАК True API and covers connection
 * diagnostics, marking-code lookups, product cards, and document preparation, signing, submission
 * and status. Every public operation first checks the current options, so an unconfigured adapter
 * returns a NotConfigured error and makes no network call. All HTTP traffic, token handling and
 * audit writes go through one TrueApiClient, which shares the same options delegate and signer.
 * Submitting a document takes three steps in a fixed order: PrepareDocument picks a builder by
 * operation kind, SignDocumentAsync produces a detached CMS signature, and SubmitPreparedAsync
 * posts both. SubmitDocumentAsync runs those three steps in a row and stops at the first error.
 */
namespace ZennoZo.Adapters.ChestnyZnak;

using System.Net.Http;
using System.Text.Json;

using Microsoft.Extensions.DependencyInjection;

using ZennoZo.Adapters.ChestnyZnak.Documents;
using ZennoZo.Adapters.ChestnyZnak.TrueApi;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;

/// <summary>
///     Адаптер Честного ЗНАКа через True API: проверка кодов маркировки, карточки товаров,
///     подписание и отправка документов, статус операций. Сеть, сертификат и разбор ответов —
///     здесь; решение строить документ, показывать код и сканировать — у вызывающего.
/// </summary>
public sealed class ChestnyZnakAdapter : IChestnyZnakAdapter
{
    /// <summary>
    /// Name of the HttpClient the public constructor asks the factory for, so that registration and
    /// lookup use the same string.
    /// </summary>
    public const string HttpClientName = "ChestnyZnak";
    /// <summary>
    /// Key that selects the keyed ISignatureProvider for this adapter; it is also returned as the
    /// System name in errors and results.
    /// </summary>
    public const string SignerKey = "chestny-znak";

    /// <summary>Версия API документов True Api, для которой сверены вызовы.</summary>
    public const string ApiDocumentVersion = "738.0";

    /// <summary>Дата сверки состава вызовов с <see cref="ApiDocumentVersion" />.</summary>
    public static readonly DateOnly ApiVerifiedAt = new(2026, 10, 4);

    /// <summary>
    /// Display order for the signer's own checks in the connection test; any key not in this list
    /// is sorted after all listed keys.
    /// </summary>
    private static readonly string[] SignerCheckOrder =
    [
        "tray-signer", "certificate", "private-key", "certificate-valid", "algorithm", "cryptopro",
        "cryptopro-license", "token"
    ];

    /// <summary>
    /// Paths are relative, so the HttpClient's base address decides the final URL.
    /// </summary>
    private const string CisesInfoPath = "api/v3/true-api/cises/info";
    private const string ProductInfoPath = "api/v4/true-api/product/info";
    private const string ParticipantsPath = "api/v3/true-api/participants";
    private const string DocumentCreatePath = "api/v3/true-api/lk/documents/create";
    /// <summary>
    /// Composite format whose {0} is filled with the URL-escaped operation id in
    /// GetOperationStatusAsync.
    /// </summary>
    private const string DocumentInfoPath = "api/v4/true-api/doc/{0}/info";
    private const string DocumentListPath = "api/v4/true-api/doc/list";

    /// <summary>Сколько документов запрашивать в <c>doc/list</c> при поиске отправленного документа.</summary>
    internal const int LookupLimit = 100;

    /// <summary>Максимум кодов в одном запросе <c>cises/info</c>.</summary>
    internal const int BatchSize = 1000;

    /// <summary>
    /// Read again on every use, so a change to the options takes effect without rebuilding the
    /// adapter.
    /// </summary>
    private readonly Func<ChestnyZnakOptions> _options;
    private readonly ISignatureProvider _signer;
    private readonly IClock _clock;
    /// <summary>
    /// Document builders keyed by operation kind; a kind with no builder cannot be prepared, and
    /// FindSubmittedAsync uses a builder to find its default document type.
    /// </summary>
    private readonly IReadOnlyDictionary<RegulatoryOperationKind, IChestnyZnakDocumentBuilder> _builders;
    /// <summary>
    /// Shared client for every True API call in this class; the connection test, code checks and
    /// submission all reuse its token handling.
    /// </summary>
    private readonly TrueApiClient _api;

    /// <summary>
    /// Builds the options delegate over options.Current, so each read sees the current value rather
    /// than a snapshot taken at construction.
    /// </summary>
    public ChestnyZnakAdapter(
        IChestnyZnakOptionsSource options,
        IHttpClientFactory httpClients,
        [FromKeyedServices(SignerKey)] ISignatureProvider signer,
        IAuditLog audit,
        IClock clock,
        IEnumerable<IChestnyZnakDocumentBuilder> builders) : this(
        () => options.Current,
        httpClients.CreateClient(HttpClientName), signer, audit, clock, builders)
    {
    }

    /// <summary>
    /// The optional delay is passed to TrueApiClient unchanged; when it is null, the client uses
    /// its own default.
    /// </summary>
    internal ChestnyZnakAdapter(
        Func<ChestnyZnakOptions> options,
        HttpClient http,
        ISignatureProvider signer,
        IAuditLog audit,
        IClock clock,
        IEnumerable<IChestnyZnakDocumentBuilder> builders,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _options = options;
        _signer = signer;
        _clock = clock;
        // ToDictionary throws if two builders report the same Kind, so duplicate registrations
        // fail during construction.
        _builders = builders.ToDictionary(b => b.Kind);

        // Общий таймаут HttpClient отключён: ожиданием управляет TrueApiClient.
        http.Timeout = Timeout.InfiniteTimeSpan;
        // The client receives the same options delegate, signer, audit and clock, so both objects
        // always see the same configuration.
        _api = new TrueApiClient(options, http, signer, audit, clock, delay);
    }

    public string System => SignerKey;
    public string Provider => "true-api";

    /// <summary>
    /// Evaluated on every read, from the same Problems list that NotReady turns into an error.
    /// </summary>
    public bool IsConfigured => _options().Problems().Count == 0;

    /// <summary>
    /// Returned only by a connection test that fully succeeds; a failed test returns an empty list
    /// unless it fails at the final participant and product-group checks.
    /// </summary>
    public IReadOnlyList<string> Capabilities =>
    [
        "check-codes", "code-status", "product-info", "submit-document", "operation-status"
    ];

    internal TrueApiClient Api => _api;

    /// <summary>
    /// Returns null when the options report no problems; otherwise returns one NotConfigured error
    /// that joins all problems with "; ", for example "Честный ЗНАК is not configured: a; b".
    /// </summary>
    private RegulatoryError? NotReady()
    {
        var problems = _options().Problems();
        return problems.Count == 0
            ? null
            : RegulatoryError.NotConfigured(
                System, "Честный ЗНАК is not configured: " + string.Join("; ", problems));
    }

    /// <summary>
    /// Runs the diagnostic chain in order: settings, certificate store, forced sign-in, participant
    /// card, product groups. Each step returns as soon as it fails, after closing the rest of the
    /// chain so later steps show as not run. Every result shares the same checks list and details
    /// dictionary, which fill up as the chain proceeds.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        // The options are read once here, so every step of this test uses the same snapshot even
        // if the source changes meanwhile.
        var options = _options();
        var checks = new List<DiagnosticCheck>();
        var details = new Dictionary<string, string>
        {
            ["environment"] = options.Environment.ToString(),
            ["signer"] = _signer.Kind,
            ["apiDocumentVersion"] = ApiDocumentVersion,
            ["apiVerifiedAt"] = ApiVerifiedAt.ToString("yyyy-MM-dd")
        };

        // Local factory that captures checks and details by reference, so a result always carries
        // everything recorded up to the point of return.
        ConnectionTestResult Result(bool connected, RegulatoryError? error = null,
                                    IReadOnlyList<string>? capabilities = null)
            => new(System, Provider, connected, _clock.UtcNow, capabilities ?? [], details, error, checks);

        // Ключевой шаг, после которого все последующие проверки считаются невыполненными,
        // а не зелёными: без удачного шага «Вход выполнен» зелёная галочка у «Товарные группы
        // доступны» читалась как позитивный результат, который программа ещё не получила.
        void CloseChainAt(string afterKey, string reason)
        {
            var order = new[]
            {
                ("auth-key", "Честный ЗНАК отвечает (/auth/key)"),
                ("signature", "Подпись получена"),
                ("sign-in", "Вход выполнен (/auth/simpleSignIn)"),
                ("participant", "Участник зарегистрирован"),
                ("product-groups", "Товарные группы доступны")
            };
            // "settings" closes the whole chain; any other key closes the steps after it. An
            // unknown key gives FindIndex −1, so start is 0 and all five steps are added. For
            // example, "sign-in" gives index 2, so start is 3 and only participant and
            // product-groups are added.
            var start = afterKey == "settings" ? 0 : Array.FindIndex(order, s => s.Item1 == afterKey) + 1;
            foreach (var (key, title) in order.Skip(start))
                checks.Add(new DiagnosticCheck(key, title, false, reason, true));
        }

        // If settings are incomplete, only the settings check fails and the five remaining steps
        // are closed; the signer is never touched.
        var notReady = NotReady();
        if (notReady is not null)
        {
            checks.Add(new DiagnosticCheck("settings", "Настройки заполнены", false,
                string.Join("; ", options.Problems()), false));
            CloseChainAt("settings", "настройки не заполнены");
            return Result(false, notReady);
        }

        // Base URL and INN go into the details only after settings pass, because ResolveBaseUri
        // depends on complete options.
        details["baseUrl"] = options.ResolveBaseUri().ToString();
        details["inn"] = options.Inn.Trim();

        // 1. Сертификат — только чтением хранилища, подпись не создаётся и не расходуется.
        SignatureTestReport signerReport;
        try
        {
            // includeTestSignature is false, so this probe reads the certificate store only. It must not
            // ask the user for a PIN or consume a signature.
            signerReport = await _signer.TestAsync(options.NormalizedThumbprint, includeTestSignature: false, ct);
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or
                                           global::System.Security.Cryptography.CryptographicException)
        {
            // Only a platform or cryptography failure from the certificate probe is caught here;
            // any other exception propagates out of the test.
            checks.Add(new DiagnosticCheck("certificate", "Сертификат найден", false, exception.Message));
            CloseChainAt("settings", "подпись недоступна");
            return Result(false, TrueApiClient.Error(RegulatoryErrorKind.NotConfigured,
                "CERTIFICATE_STORE", exception.Message));
        }

        // OrderBy is stable, so checks with the same index keep the signer's order. For example,
        // "cryptopro" sorts at 5 and an unlisted key sorts at 8, after "token" at 7.
        checks.AddRange(signerReport.Checks.OrderBy(c =>
        {
            var index = Array.IndexOf(SignerCheckOrder, c.Key);
            return index < 0 ? SignerCheckOrder.Length : index;
        }));
        // Certificate details are recorded even if a blocker follows, so the result shows which
        // certificate was examined.
        if (signerReport.Certificate is { } certificate)
        {
            details["certificateSubject"] = certificate.Subject;
            details["certificateIssuer"] = certificate.Issuer;
            details["certificateThumbprint"] = certificate.Thumbprint;
            details["certificateValidTo"] = certificate.NotAfter.ToString("O");
            details["certificateAlgorithm"] = certificate.KeyAlgorithm;
            if (certificate.Inn is not null) details["certificateInn"] = certificate.Inn;
            if (certificate.OwnerName is not null) details["certificateOwner"] = certificate.OwnerName;
        }

        // When the signer reports a blocking failure, sign-in is not attempted and the whole
        // network chain is closed.
        var signerBlocker = SignerBlocker(signerReport);
        if (signerBlocker is not null)
        {
            CloseChainAt("settings", "сначала исправьте подпись");
            return Result(false, signerBlocker);
        }

        // 2. Вход — принудительный; его шаги попадают в список проверок.
        var signInSteps = new List<DiagnosticCheck>();
        // forceNew makes the test prove that a fresh sign-in works, instead of reusing a cached
        // token that may be about to expire.
        var token = await _api.GetTokenAsync(forceNew: true, ct, signInSteps);
        checks.AddRange(signInSteps);
        if (!token.Succeeded)
        {
            // The chain is closed after the last sign-in step that was recorded; if sign-in
            // recorded no steps, the key falls back to "settings" and every step is closed.
            CloseChainAt(signInSteps.LastOrDefault()?.Key ?? "settings", "вход не выполнен");
            return Result(false, token.Error);
        }

        // Reached only after a successful forced sign-in, so this is the expiry of the freshly
        // issued token.
        details["tokenExpiresAt"] = token.Value.ExpiresAt.ToString("O");

        // 3. Карточка участника по ИНН.
        var inn = options.Inn.Trim();
        // The trimmed INN is URL-escaped into the query, and the call is marked idempotent.
        var participant = await _api.SendAsync(new TrueApiCall(
            "participants", HttpMethod.Get, ParticipantsPath + "?inns=" + Uri.EscapeDataString(inn),
            Authenticated: true, Idempotent: true, Summary: "connection test"), ct);
        if (!participant.Succeeded)
        {
            checks.Add(new DiagnosticCheck("participant", "Участник зарегистрирован", false,
                participant.Error.Message + " (" + participant.Error.Code + ")"));
            CloseChainAt("participant", "карточка участника не получена");
            return Result(false, participant.Error);
        }

        // Defaults apply if the body is unreadable or holds no card for this INN: no groups and a
        // null status, which later count as "not registered".
        IReadOnlyList<string> groups = [];
        string? status = null;
        try
        {
            // Errors from reading the card are caught below; a JSON failure is not reported as a
            // failed request but leaves status null.
            using var card = JsonDocument.Parse(participant.Value.Body);
            if (TrueApiMapping.Participant(card, inn) is { } node)
            {
                if (TrueApiClient.Text(node, "name") is { } name)
                    details["participantName"] = name;
                // statusInn takes precedence, and status is read only when statusInn is absent.
                status = TrueApiClient.Text(node, "statusInn") ?? TrueApiClient.Text(node, "status");
                if (status is not null) details["participantStatus"] = status;
                groups = TrueApiMapping.Strings(node, "productGroups");
                details["productGroups"] = string.Join(",", groups);
                var roles = TrueApiMapping.Strings(node, "role");
                if (roles.Count > 0) details["roles"] = string.Join(",", roles);
            }
        }
        catch (JsonException)
        {
            // An unreadable body is recorded only in the details; the participant check below then
            // reports the INN as not found.
            details["participant"] = "unreadable answer";
        }

        // Only the exact word REGISTERED, ignoring case, counts as registered; any other status
        // fails the participant check.
        var registered = string.Equals(status, "REGISTERED", StringComparison.OrdinalIgnoreCase);
        checks.Add(new DiagnosticCheck("participant", "Участник зарегистрирован", registered,
            status is null
                ? "ИНН " + inn + " не найден среди участников ГИС МТ"
                : (details.TryGetValue("participantName", out var participantName) ? participantName + " — " : "") + status));

        // 4. Выбранные товарные группы должны быть у участника подключены: иначе вход пройдёт,
        //    а документ в выбранной группе не примет.
        var selected = options.ProductGroupCodes.Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A selected group counts as available if the participant lists it, compared without
        // regard to case. For example, selecting "milk, Shoes" when the participant has "shoes"
        // leaves missing = ["milk"].
        var missing = selected.Where(g => !groups.Contains(g, StringComparer.OrdinalIgnoreCase)).ToList();
        // With no groups selected, the check passes and carries the same fifth-argument flag that
        // CloseChainAt uses, and its detail lists the participant's groups. Otherwise it passes
        // only when nothing is missing.
        checks.Add(selected.Count == 0
            ? new DiagnosticCheck("product-groups", "Товарные группы доступны", true,
                "группы не выбраны; у участника: " + (groups.Count == 0 ? "нет" : string.Join(", ", groups)), true)
            : new DiagnosticCheck("product-groups", "Товарные группы доступны", missing.Count == 0,
                missing.Count > 0
                    ? $"нет у участника: {string.Join(", ", missing)} (у участника: {(groups.Count == 0 ? "нет" : string.Join(", ", groups))})"
                    : string.Join(", ", selected)));

        // Registration is checked first: an unregistered participant always yields
        // PARTICIPANT_NOT_REGISTERED even if groups are also missing, and
        // PRODUCT_GROUPS_UNAVAILABLE is possible only when registered.
        var error = registered
            ? (missing.Count > 0
                ? TrueApiClient.Error(RegulatoryErrorKind.NotConfigured, "PRODUCT_GROUPS_UNAVAILABLE",
                    "Товарные группы не подключены у участника: " + string.Join(", ", missing) + ".")
                : null)
            : TrueApiClient.Error(RegulatoryErrorKind.NotConfigured, "PARTICIPANT_NOT_REGISTERED",
                $"Участник с ИНН {inn} не зарегистрирован в ГИС МТ (статус: {status ?? "не найден"}).");

        // Capabilities are returned even when the error is set, because the connection and sign-in
        // themselves succeeded by this point.
        return Result(error is null, error, Capabilities);
    }

    /// <summary>
    /// Names for the step keys that the connection test writes into its diagnostic checks.
    /// </summary>
    public static class TestSteps
    {
        public const string Settings = "settings";
        public const string AuthKey = "auth-key";
        public const string Signature = "signature";
        public const string SignIn = "sign-in";
        public const string Participant = "participant";
        public const string ProductGroups = "product-groups";
    }

    /// <summary>
    /// Maps the signer's failed checks to one error, in a fixed order of priority, and returns the
    /// first match.
    /// </summary>
    private static RegulatoryError? SignerBlocker(SignatureTestReport report)
    {
        // Checks that were skipped do not count as failures, even when their Ok flag is false.
        var failed = report.Checks.Where(c => !c.Ok && !c.Skipped).Select(c => c.Key).ToHashSet();
        // First cannot throw here, because Detail is only called for keys that are already in the
        // failed set.
        string Detail(string key) => report.Checks.First(c => c.Key == key).Detail ?? "";

        // A waiting tray signer is checked first, so it hides any other failure reported in the
        // same report.
        if (failed.Contains("tray-signer"))
            return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "WAITING_FOR_SIGNATURE", Detail("tray-signer"));
        if (failed.Contains("certificate"))
            return TrueApiClient.Error(RegulatoryErrorKind.NotConfigured, "CERTIFICATE_NOT_FOUND", Detail("certificate"));
        if (failed.Contains("cryptopro"))
            return TrueApiClient.Error(RegulatoryErrorKind.NotConfigured, "CSP_NOT_INSTALLED", Detail("cryptopro"));
        if (failed.Contains("certificate-valid"))
            return TrueApiClient.Error(RegulatoryErrorKind.Unauthorized, "CERTIFICATE_EXPIRED", Detail("certificate-valid"));
        if (failed.Contains("algorithm"))
            return TrueApiClient.Error(RegulatoryErrorKind.NotConfigured, "ALGORITHM_UNSUPPORTED", Detail("algorithm"));
        // A missing key or token is treated as Unavailable, like waiting for a signature, because
        // the user can insert the token and retry. The [TOKEN_NOT_PRESENT] prefix marks it in the
        // message.
        if (failed.Contains("private-key") || failed.Contains("token"))
            return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "WAITING_FOR_SIGNATURE",
                "[TOKEN_NOT_PRESENT] " + (failed.Contains("private-key") ? Detail("private-key") : Detail("token")));
        // A failure under any other key, such as cryptopro-license, does not block sign-in.
        return null;
    }

    /// <summary>
    /// Wraps the single code as a one-element batch; a successful batch always holds exactly one
    /// entry per input, so index 0 is this code's result.
    /// </summary>
    public async Task<RegulatoryResult<MarkingCodeCheck>> CheckCodeAsync(string code,
        CodeExpectation? expectation = null, CancellationToken ct = default)
    {
        var many = await CheckCodesAsync([code], expectation, ct);
        return many.Succeeded ? many.Value[0] : many.Error;
    }

    /// <summary>
    /// Fetches the code records, then applies the optional expectation to each one; the output
    /// keeps the input order.
    /// </summary>
    public async Task<RegulatoryResult<IReadOnlyList<MarkingCodeCheck>>> CheckCodesAsync(
        IReadOnlyCollection<string> codes, CodeExpectation? expectation = null, CancellationToken ct = default)
    {
        // An error from any batch is returned as is, and no checks are built.
        var infos = await GetInfosAsync(codes, ct);
        if (!infos.Succeeded) return infos.Error;
        return RegulatoryResult<IReadOnlyList<MarkingCodeCheck>>.Ok(infos.Value
            .Select(i => new MarkingCodeCheck(i, TrueApiMapping.Evaluate(i, expectation))).ToList());
    }

    public async Task<RegulatoryResult<MarkingCodeInfo>> GetCodeStatusAsync(string code,
        CancellationToken ct = default)
    {
        var infos = await GetInfosAsync([code], ct);
        return infos.Succeeded ? infos.Value[0] : infos.Error;
    }

    /// <summary>
    ///     Сведения о кодах — <c>POST /api/v3/true-api/cises/info</c> пачками по
    ///     <see cref="BatchSize" />. Ответ 404 не считается ошибкой запроса.
    /// </summary>
    private async Task<RegulatoryResult<IReadOnlyList<MarkingCodeInfo>>> GetInfosAsync(
        IReadOnlyCollection<string> codes, CancellationToken ct)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // A null or whitespace code anywhere rejects the whole request before any network call, as
        // does an empty collection.
        if (codes.Count == 0 || codes.Any(string.IsNullOrWhiteSpace))
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, "INVALID_CODE", "A code is empty.");

        // Ответ сверяется по нормализованному коду, а в результат возвращается исходный.
        var requested = codes.Select(c => (Input: c, Key: TrueApiMapping.NormalizeCode(c))).ToList();
        // Keyed by normalized code with ordinal comparison, so codes whose normalized forms match
        // share one answer.
        var found = new Dictionary<string, MarkingCodeInfo>(StringComparer.Ordinal);

        // Duplicates are removed before chunking. For example, 2,500 distinct codes become three
        // requests of 1,000, 1,000 and 500 codes.
        foreach (var batch in requested.Select(r => r.Key).Distinct().Chunk(BatchSize))
        {
            // A 404 answer is accepted as a normal reply rather than a failure, and its body goes
            // to the same mapping as any other reply.
            var response = await _api.SendAsync(new TrueApiCall(
                "cises.info", HttpMethod.Post, CisesInfoPath,
                JsonSerializer.Serialize(batch),
                Authenticated: true, Idempotent: true,
                AlsoAccept: new HashSet<int> { 404 },
                Summary: $"{batch.Length} code(s)"), ct);
            // A failed batch returns its error, and the answers already received from earlier
            // batches are discarded.
            if (!response.Succeeded) return response.Error;

            try
            {
                foreach (var (code, info) in TrueApiMapping.CisesInfo(response.Value.Body))
                    found[code] = info;
            }
            catch (JsonException)
            {
                return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE",
                    "cises/info returned an unexpected answer.");
            }
        }

        // One entry per input in the original order, including duplicates. Each input gets its own
        // code back as RequestedCode, and a code the service did not answer becomes Unknown
        // instead of an error.
        return RegulatoryResult<IReadOnlyList<MarkingCodeInfo>>.Ok(requested
            .Select(r => found.TryGetValue(r.Key, out var info)
                ? info with { RequestedCode = r.Input, Code = info.Code ?? r.Key }
                : new MarkingCodeInfo(r.Input, r.Key, MarkingCodeStatus.Unknown, ProviderMessage: "No answer for this code"))
            .ToList());
    }

    /// <summary>Карточка товара — <c>POST /api/v4/true-api/product/info</c>.</summary>
    public async Task<RegulatoryResult<RegulatedProduct>> GetProductAsync(string gtin, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;

        // A null result means the input could not be normalized; the request is refused locally.
        var gtin14 = TrueApiMapping.NormalizeGtin(gtin);
        if (gtin14 is null)
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, "INVALID_GTIN", "'" + gtin + "' is not a GTIN.");

        // The body is a JSON object whose gtins array holds only the normalized value.
        var response = await _api.SendAsync(new TrueApiCall(
            "product.info", HttpMethod.Post, ProductInfoPath,
            JsonSerializer.Serialize(new { gtins = new[] { gtin14 } }),
            Authenticated: true, Idempotent: true,
            Summary: gtin14), ct);
        if (!response.Succeeded) return response.Error;

        try
        {
            // The mapping's own result is returned unchanged, so whether an unknown product is an
            // error is decided there.
            return TrueApiMapping.Product(gtin14, response.Value.Body);
        }
        catch (JsonException)
        {
            return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE",
                "product/info returned an unexpected answer.");
        }
    }

    /// <summary>Строит, подписывает и отправляет документ.</summary>
    public async Task<RegulatoryResult<RegulatoryOperationReceipt>> SubmitDocumentAsync(
        RegulatoryDocumentRequest request, CancellationToken ct = default)
    {
        // Each step returns on its first error, so nothing is signed without a prepared document
        // and nothing is sent without a signature.
        var prepared = PrepareDocument(request);
        if (!prepared.Succeeded) return prepared.Error;
        var signed = await SignDocumentAsync(prepared.Value, ct);
        if (!signed.Succeeded) return signed.Error;
        // The caller's idempotency key only appears in the request summary here.
        return await SubmitPreparedAsync(prepared.Value, signed.Value, request.IdempotencyKey, ct);
    }

    /// <summary>Строит документ без подписи и отправки — для показа состава перед подтверждением.</summary>
    public RegulatoryResult<PreparedRegulatoryDocument> PrepareDocument(RegulatoryDocumentRequest request)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // The builder is looked up before the product group is checked, so an unsupported kind is
        // reported even when pg is missing.
        if (!_builders.TryGetValue(request.Kind, out var builder))
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, "OPERATION_NOT_SUPPORTED",
                $"Submitting {request.Kind} to Честный ЗНАК is not implemented yet.");
        if (string.IsNullOrWhiteSpace(request.ProductGroup))
            return TrueApiClient.Error(RegulatoryErrorKind.Refused,
                "PRODUCT_GROUP_REQUIRED", "The product group (pg) is required.");
        try
        {
            // Builders report bad input through ChestnyZnakDocumentException. It becomes a
            // Refused error with the builder's own code.
            var document = builder.Build(request, _options());
            // The product group is trimmed and a blank related id stays as is after trimming; a
            // null related id stays null.
            return new PreparedRegulatoryDocument(
                request.Kind, request.ProductGroup.Trim(), document.Type, document.Format, document.Body,
                request.RelatedDocumentId?.Trim());
        }
        catch (ChestnyZnakDocumentException exception)
        {
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, exception.Code, exception.Message);
        }
    }

    /// <summary>Подписывает документ по действию пользователя и записывает результат в аудит.</summary>
    public async Task<RegulatoryResult<byte[]>> SignDocumentAsync(
        PreparedRegulatoryDocument document, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;

        SignatureResult signed;
        // The signing purpose is in effect only for the CMS call, and the options are read again
        // for the thumbprint.
        using (SigningPurpose.Use($"Честный ЗНАК: {document.DocumentType} ({document.ProductGroup})"))
            signed = await _signer.SignCmsAsync(_options().NormalizedThumbprint, document.Body, detached: true, ct);

        // Both the failure and the success are written to the audit before returning.
        // WaitingForSignature is recorded apart from a hard failure.
        var error = SignatureErrors.ToRegulatoryError(signed, System);
        // Any error from the signer's result is returned only after the audit write finishes.
        if (error is not null)
        {
            await _api.AuditAsync(new
            {
                Action = "documents.sign", Signer = _signer.Kind, document.DocumentType,
                Result = signed.Outcome == SignatureOutcome.WaitingForSignature ? "waiting-for-signature" : "signing-failed",
                signed.Code
            }, ct);
            return error;
        }

        await _api.AuditAsync(new
        {
            Action = "documents.sign", Signer = _signer.Kind, document.DocumentType, Result = "ok"
        }, ct);
        // Reached only when the mapped error is null.
        return signed.Signature!;
    }

    /// <summary>Отправка уже подписанного документа в <c>documents/create</c>.</summary>
    public async Task<RegulatoryResult<RegulatoryOperationReceipt>> SubmitPreparedAsync(
        PreparedRegulatoryDocument document, byte[] signature, Guid idempotencyKey, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // An empty signature is refused locally, before a token is requested.
        if (signature.Length == 0)
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, "SIGNATURE_REQUIRED",
                "The document has no signature.");

        // The token is taken from the cache if possible; a sign-in failure returns its error
        // before the body is built or sent.
        var token = await _api.GetTokenAsync(forceNew: false, ct);
        if (!token.Succeeded) return token.Error;

        // Both the document and the signature are sent as Base64, under the field names
        // documents/create reads.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["document_format"] = document.DocumentFormat,
            ["product_document"] = Convert.ToBase64String(document.Body),
            ["type"] = document.DocumentType,
            ["signature"] = Convert.ToBase64String(signature)
        });

        // The product group goes into the pg query string; the call is marked non-idempotent
        // because a repeat could create a second document.
        var create = await _api.SendAsync(new TrueApiCall(
                "documents.create",
                HttpMethod.Post, DocumentCreatePath + "?pg=" + Uri.EscapeDataString(document.ProductGroup), body,
                Authenticated: true, Idempotent: false,
                Summary: document.DocumentType + " key=" + idempotencyKey
                    + " bytes=" + document.Body.Length), ct);
        if (!create.Succeeded)
        {
            // Сбой передачи, кроме ограничения частоты запросов, не означает, что документ не принят:
            // он мог уже попасть в систему, и повторная подача создаст дубликат. Такая ошибка
            // помечается как возможно применённая.
            var error = create.Error;
            // A Refused or Unauthorized error and a rate limit pass through unchanged; only the
            // other Unavailable errors get the warning and the MayHaveBeenApplied flag.
            if (error.Kind == RegulatoryErrorKind.Unavailable && error.Code != "RATE_LIMITED")
            {
                error = error with
                {
                    Message = error.Message + " The document may or may not have been accepted: check the operation status before resubmitting.",
                    MayHaveBeenApplied = true
                };
            }
            return error;
        }

        // Идентификатор документа может прийти в кавычках; пустой ответ не исключает, что
        // документ принят.
        var id = create.Value.Body.Trim().Trim('"');
        // An empty body after a successful status still does not prove that nothing was created.
        // The error is therefore Unavailable and marked as possibly applied, like a transport
        // failure.
        if (id.Length == 0)
            return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE",
                "documents/create returned no document id.") with
            { MayHaveBeenApplied = true };

        // The receipt time is the local clock at the moment the reply arrives, not a time reported
        // by the service.
        return new RegulatoryOperationReceipt(id, document.Kind, _clock.UtcNow);
    }

    /// <summary>Ищет уже принятый документ по типу и документу-основанию.</summary>
    public async Task<RegulatoryResult<RegulatoryOperationStatus?>> FindSubmittedAsync(
        RegulatoryDocumentLookup lookup, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;

        // An explicit document type wins; otherwise the builder for the kind supplies it, and a
        // kind with no builder leaves the type null.
        var type = lookup.DocumentType
                   ?? (_builders.TryGetValue(lookup.Kind, out var builder) ? builder.DocumentType : null);
        // All three values are needed, because doc/list is filtered by type and group and the
        // match is made on the related id.
        if (type is null || string.IsNullOrWhiteSpace(lookup.RelatedDocumentId)
            || string.IsNullOrWhiteSpace(lookup.ProductGroup))
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, "LOOKUP_NOT_POSSIBLE",
                "A lookup needs the document type, the product group and the related document id.");

        var inn = _options().Inn.Trim();
        // The query lists documents of this type sent by our INN since lookup.Since, newest first,
        // at most LookupLimit of them, with the date in the builder's own format.
        var query = "pg=" + Uri.EscapeDataString(lookup.ProductGroup.Trim())
                    + "&senderInn=" + Uri.EscapeDataString(inn)
                    + "&documentType=" + Uri.EscapeDataString(type)
                    + "&dateFrom=" + Uri.EscapeDataString(LpAcceptGoodsDocumentBuilder.Date(lookup.Since))
                    + "&order=DESC&limit=" + LookupLimit;
        var response = await _api.SendAsync(new TrueApiCall(
            "doc.list", HttpMethod.Get, DocumentListPath + "?" + query, Authenticated: true,
            Idempotent: true, Summary: "lookup " + type + " related=" + lookup.RelatedDocumentId), ct);
        if (!response.Succeeded) return response.Error;

        try
        {
            // A null status means no listed document matched, which is a success with no value,
            // not an error.
            return RegulatoryResult<RegulatoryOperationStatus?>.Ok(
                TrueApiMapping.FindRelatedDocument(response.Value.Body, type, lookup.RelatedDocumentId.Trim()));
        }
        catch (JsonException)
        {
            return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE",
                "doc/list returned an unexpected answer.");
        }
    }

    /// <summary>Статус операции по документу — <c>GET /api/v4/true-api/doc/{id}/info</c>.</summary>
    public async Task<RegulatoryResult<RegulatoryOperationStatus>> GetOperationStatusAsync(
        string operationId, string? productGroup = null, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        if (string.IsNullOrWhiteSpace(operationId))
            return TrueApiClient.Error(RegulatoryErrorKind.Refused, "INVALID_OPERATION_ID",
                "The operation id is empty.");

        // The id is trimmed and URL-escaped before it goes into the path, so slashes or spaces
        // cannot change the route.
        var path = string.Format(DocumentInfoPath, Uri.EscapeDataString(operationId.Trim()));
        // The pg parameter is added only when a product group is given.
        if (!string.IsNullOrWhiteSpace(productGroup))
            path += "?pg=" + Uri.EscapeDataString(productGroup.Trim());

        var response = await _api.SendAsync(new TrueApiCall(
            "doc.info", HttpMethod.Get, path, Authenticated: true, Idempotent: true,
            Summary: operationId), ct);
        if (!response.Succeeded) return response.Error;

        try
        {
            // A body with no document is reported as Unavailable INVALID_RESPONSE, not as a missing
            // operation.
            return TrueApiMapping.DocumentInfo(operationId, response.Value.Body) is { } status
                ? status
                : TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE", "doc/info returned no document.");
        }
        catch (JsonException)
        {
            return TrueApiClient.Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE",
                "doc/info returned an unexpected answer.");
        }
    }
}
