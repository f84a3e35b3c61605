using System.IO.Pipes;
using System.Security.Principal;
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Справочник службы о треях подписи: чей трей на каком канале, кто владелец сертификата
/// (узнаётся сам по спискам треев и запоминается), и маршрут запроса к трею владельца.
/// Сервер канала проверяется: его учётная запись должна совпасть с SID в имени канала —
/// чужой процесс, занявший имя, ответа не получит.
/// </summary>
public sealed class SignerDirectory
{
    private readonly Func<SigningOptions> _options;
    private readonly ISignerSessions? _sessions;
    private readonly ISignerPipeIdentity _identity;
    private readonly Func<string, IReadOnlyList<string>> _listPipes;
    private readonly Func<CertificateOwner, Task> _onOwnerLearned;
    private readonly Func<DateTimeOffset> _now;

    /// <param name="sessions">Сеансы пользователей; <c>null</c> — сеансы Windows (вне Windows не известны).</param>
    /// <param name="identity">Учётная запись сервера канала; <c>null</c> — по процессу сервера в Windows.</param>
    /// <param name="listPipes">Каналы с базовым именем; <c>null</c> — каналы Windows (\\.\pipe\).</param>
    /// <param name="onOwnerLearned">Вызывается, когда владелец сертификата узнан автоматически.</param>
    public SignerDirectory(Func<SigningOptions> options, ICertificateOwnerStore owners, ISignerSessions? sessions,
        ISignerPipeIdentity? identity, Func<string, IReadOnlyList<string>>? listPipes,
        Func<CertificateOwner, Task> onOwnerLearned, Func<DateTimeOffset> now)
    {
        _options = options;
        Owners = owners;
        _sessions = sessions ?? (OperatingSystem.IsWindows() ? new WindowsSignerSessions() : null);
        _identity = identity ?? new WindowsSignerPipeIdentity();
        _listPipes = listPipes ?? WindowsPipes;
        _onOwnerLearned = onOwnerLearned;
        _now = now;
    }

    /// <summary>Журнал «сертификат → пользователь Windows».</summary>
    public ICertificateOwnerStore Owners { get; }

    public SigningOptions Options => _options();

    /// <summary>Имя пользователя Windows по SID; не переводится — сам SID.</summary>
    public static string UserNameOf(string sid)
    {
        if (!OperatingSystem.IsWindows()) return sid;
        try
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        catch (SystemException)
        {
            return sid;
        }
    }

    /// <summary>
    /// Спрашивает все треи с каналом подписи; ответ каждого — в своей записи, и отказ тоже.
    /// Из проверенных ответов на «list» владельцы сертификатов с ключом узнаются автоматически.
    /// </summary>
    public async Task<IReadOnlyList<SignerTrayAnswer>> AskAllAsync(SignerRequest request, CancellationToken ct)
    {
        var options = _options();
        var trays = _listPipes(options.PipeName)
            .Select(pipe => (Pipe: pipe, Sid: SignerPipeNames.SidOf(options.PipeName, pipe)))
            .Where(t => t.Sid is not null)
            .Select(t => AskAsync(t.Pipe, t.Sid!, request, options, ct));
        var answers = await Task.WhenAll(trays);
        if (request.Op == "list") await LearnAsync(answers, ct);

        return answers;
    }

    /// <summary>
    /// Куда идти за подписью сертификатом <paramref name="thumbprint"/>: трей владельца из журнала;
    /// владельца нет — тот единственный трей, у которого этот сертификат с ключом (он и запоминается).
    /// </summary>
    public async Task<SignerRoute> RouteAsync(string thumbprint, CancellationToken ct)
    {
        var options = _options();
        var normalized = CryptoPro.SigningCertificates.Normalize(thumbprint);
        var owner = await Owners.FindAsync(normalized, ct);
        if (owner is not null)
        {
            if (_sessions?.IsSignedIn(owner.UserSid) == false)
                return SignerRoute.Not(SignatureResult.Waiting("SIGNER_UNAVAILABLE",
                    $"Владелец сертификата {owner.UserName} не вошёл в Windows — подпись дождётся его входа."));
            return SignerRoute.To(SignerPipeNames.For(options.PipeName, owner.UserSid), owner.UserSid, owner);
        }

        var answers = await AskAllAsync(new SignerRequest(SignerPipeServer.ProtocolVersion, "list"), ct);
        var holders = answers
            .Where(a => a.Verified && a.Response?.Certificates is { } list
                        && list.Any(c => c.HasPrivateKey && CryptoPro.SigningCertificates.Normalize(c.Thumbprint) == normalized))
            .ToList();
        if (holders.Count > 1)
            return SignerRoute.Not(SignatureResult.Fail("CERTIFICATE_OWNER_AMBIGUOUS",
                $"Сертификат {normalized} есть у нескольких пользователей ({string.Join(", ", holders.Select(h => h.UserName))}) — укажите владельца в настройках подписи."));
        if (holders.Count == 1)
        {
            owner = await Owners.FindAsync(normalized, ct);
            return owner is null
                ? SignerRoute.Not(SignatureResult.Waiting("SIGNER_UNAVAILABLE", "Владелец сертификата не записан."))
                : SignerRoute.To(holders[0].PipeName, holders[0].Sid, owner);
        }

        if (answers.Count == 0 || _sessions?.AnyActive() == false)
            return SignerRoute.Not(SignatureResult.Waiting("SIGNER_UNAVAILABLE",
                "Нет запущенного трея подписи: подпись для службы появится, когда владелец сертификата войдёт в Windows."));
        return SignerRoute.Not(SignatureResult.Fail("CERTIFICATE_NOT_FOUND",
            $"Сертификат {normalized} с закрытым ключом не найден ни в одном трее подписи."));
    }

    /// <summary>Запрос в трей по маршруту.</summary>
    public Task<SignerTrayAnswer> SendAsync(SignerRoute route, SignerRequest request, CancellationToken ct) =>
        AskAsync(route.PipeName!, route.Sid!, request, _options(), ct);

    private async Task<SignerTrayAnswer> AskAsync(string pipeName, string sid, SignerRequest request,
        SigningOptions options, CancellationToken ct)
    {
        var userName = UserNameOf(sid);
        SignerTrayAnswer Refused(bool verified, SignatureResult problem) => new(pipeName, sid, userName, verified, null, problem);

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(options.PipeConnectTimeoutMilliseconds, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return Refused(false, SignatureResult.Waiting("SIGNER_UNAVAILABLE", $"Трей подписи {userName} не отвечает: {ex.Message}"));
        }

        var serverSid = _identity.ServerSid(pipe, pipeName, out var problem);
        if (!string.Equals(serverSid, sid, StringComparison.OrdinalIgnoreCase))
            return Refused(false, SignatureResult.Fail("SIGNER_FOREIGN",
                problem ?? $"Канал {pipeName} держит не тот пользователь ({serverSid}) — запрос не отправлен."));

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(options.PipeRequestTimeoutSeconds));
        try
        {
            await SignerPipeWire.WriteAsync(pipe, request, timeout.Token);
            var response = await SignerPipeWire.ReadAsync<SignerResponse>(pipe, timeout.Token);
            return new SignerTrayAnswer(pipeName, sid, userName, true, response, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Refused(true, SignatureResult.Waiting("SIGNER_TIMEOUT",
                $"Трей подписи {userName} не ответил за {options.PipeRequestTimeoutSeconds} с (PIN не введён?)."));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            return Refused(true, SignatureResult.Waiting("SIGNER_UNAVAILABLE", $"Трей подписи {userName} оборвал ответ: {ex.Message}"));
        }
    }

    /// <summary>
    /// Сертификат с ключом, который есть ровно у одного пользователя и чей владелец ещё не записан,
    /// записывается за этим пользователем; общий для нескольких — ждёт, пока владельца укажут.
    /// </summary>
    private async Task LearnAsync(IEnumerable<SignerTrayAnswer> answers, CancellationToken ct)
    {
        var holders = answers
            .Where(a => a.Verified)
            .SelectMany(a => (a.Response?.Certificates ?? [])
                .Where(c => c.HasPrivateKey)
                .Select(c => (Thumbprint: CryptoPro.SigningCertificates.Normalize(c.Thumbprint), Answer: a)))
            .Where(h => h.Thumbprint.Length > 0)
            .GroupBy(h => h.Thumbprint)
            .Where(g => g.Select(h => h.Answer.Sid).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1);
        foreach (var held in holders)
        {
            if (await Owners.FindAsync(held.Key, ct) is not null) continue;
            var answer = held.First().Answer;
            var owner = new CertificateOwner(held.Key, answer.Sid, answer.UserName ?? answer.Sid,
                CertificateOwnerSource.Learned, _now());
            await Owners.SaveAsync(owner, ct);
            await _onOwnerLearned(owner);
        }
    }

    /// <summary>Каналы Windows с базовым именем; вне Windows каналов треев нет.</summary>
    private static IReadOnlyList<string> WindowsPipes(string baseName)
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            return Directory.GetFiles(@"\\.\pipe\")
                .Select(p => p[@"\\.\pipe\".Length..])
                .Where(p => p.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
