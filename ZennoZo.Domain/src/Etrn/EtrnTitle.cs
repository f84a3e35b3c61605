/*
 * Holds one title's XML, write-once signature and delivery progress, and changes status only
 * through EtrnStateMachine checks. The constructor derives the role from the kind and hashes the
 * XML. Restore rebuilds a title from EtrnTitleState and verifies that hash; ToState writes
 * everything back. Each internal transition method calls Move first, so an illegal step throws
 * before any field changes. It then sets NextAttemptAt, which NeedsSend, NeedsLookup and NeedsPoll
 * compare to now to decide what is due, and which WaitsForPerson treats as unscheduled when null.
 */
using System.Security.Cryptography;
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Титул ЭТрН — одна машинная запись передачи: XML, подпись, исходник и следы передачи.
/// XML неизменяем после подписи (меняется только ход передачи — обработка на стороне получателя);
/// подпись пишется один раз и не стирается.
/// </summary>
public sealed class EtrnTitle
{
    /// <summary>
    /// Write-once: Sign refuses when it is already set, AttachFile fills it only while it is null,
    /// and Restore copies the stored value as is.
    /// </summary>
    byte[]? _signature;

    /// <summary>
    /// RoleOf throws for an unknown kind. A counterparty title starts at Succeeded, which has no
    /// outgoing moves, so any later Move on such a title throws.
    /// </summary>
    internal EtrnTitle(EtrnTitleKind kind, EtrnTitleOrigin origin, string? fileName, byte[]? xml, DateTimeOffset at)
    {
        Kind = kind; Role = EtrnStateMachine.RoleOf(kind); Origin = origin;
        FileName = fileName; Xml = xml;
        // У пришедшего существующего без файла — хэш дозаписется, когда файл придёт.
        XmlSha256 = xml is null ? null : Convert.ToHexString(SHA256.HashData(xml));
        CreatedAt = at;
        // Свой титул начинается собранным; пришедший от контрагента — уже принят.
        Status = origin == EtrnTitleOrigin.Ours ? EtrnTitleStatus.Prepared : EtrnTitleStatus.Succeeded;
    }

    /// <summary>Восстановление из хранилища; XML сверяется по сохранённому отпечатку.</summary>
    public static EtrnTitle Restore(EtrnTitleState s)
    {
        // The initializer overwrites the constructor's starting status without any state-machine
        // check. The constructor has meanwhile recomputed XmlSha256 from the stored XML, so the
        // comparison below checks stored bytes against the stored hash.
        var title = new EtrnTitle(s.Kind, s.Origin, s.FileName, s.Xml, s.CreatedAt)
        {
            Status = s.Status, ProviderTitleId = s.ProviderTitleId, CertificateThumbprint = s.CertificateThumbprint,
            SignedAt = s.SignedAt, SubmittedAt = s.SubmittedAt, SettledAt = s.SettledAt,
            Attempts = s.Attempts, NextAttemptAt = s.NextAttemptAt, LastError = s.LastError,
            ProviderStatus = s.ProviderStatus,
        };
        title._signature = s.Signature;
        // The check runs only when both the stored hash and the XML exist, and it ignores letter
        // case. A stored null hash is accepted and replaced by the recomputed one.
        if (s.XmlSha256 is not null && title.XmlSha256 is not null && !s.XmlSha256.Equals(title.XmlSha256, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("etrn.title_tampered", $"Stored title {s.Kind} does not match its SHA-256.");
        return title;
    }

    public EtrnTitleKind Kind { get; }
    public EtrnRole Role { get; }
    public EtrnTitleOrigin Origin { get; }
    public string? FileName { get; private set; }
    public byte[]? Xml { get; private set; }
    public string? XmlSha256 { get; private set; }
    public byte[]? Signature => _signature;
    /// <summary>
    /// Recomputed on every read, from the current signature bytes.
    /// </summary>
    public string? SignatureSha256 => _signature is null ? null : Convert.ToHexString(SHA256.HashData(_signature));
    public string? CertificateThumbprint { get; private set; }

    public EtrnTitleStatus Status { get; private set; }
    public string? ProviderTitleId { get; private set; }
    public string? ProviderStatus { get; private set; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? SignedAt { get; private set; }
    public DateTimeOffset? SubmittedAt { get; private set; }
    public DateTimeOffset? SettledAt { get; private set; }
    public int Attempts { get; private set; }
    public DateTimeOffset? NextAttemptAt { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// Rejected counts as final here even though Queue can still move a rejected title back to
    /// Queued.
    /// </summary>
    public bool IsFinal => Status is EtrnTitleStatus.Succeeded or EtrnTitleStatus.Rejected;

    /// <summary>Своему титулу пора на отсылку.</summary>
    public bool NeedsSend(DateTimeOffset now)
        => Origin == EtrnTitleOrigin.Ours && Status is EtrnTitleStatus.Queued or EtrnTitleStatus.WaitingForSignature or EtrnTitleStatus.Signed or EtrnTitleStatus.FailedRetryable
           && (NextAttemptAt is null || NextAttemptAt <= now);

    /// <summary>По своему титулу с неясным исходом отправки пора на сверку.</summary>
    public bool NeedsLookup(DateTimeOffset now)
        => Origin == EtrnTitleOrigin.Ours && Status == EtrnTitleStatus.Uncertain
           && NextAttemptAt is { } at && at <= now;

    /// <summary>Отложенный или неопознанный свой титул ждёт оператора — авто-сверка его не трогает.</summary>
    public bool WaitsForPerson => Status is EtrnTitleStatus.Rejected or EtrnTitleStatus.AuthRequired
                                  || (Status == EtrnTitleStatus.Uncertain && NextAttemptAt is null);

    /// <summary>По отправленному титулу пора опрашивать провайдера.</summary>
    public bool NeedsPoll(DateTimeOffset now)
        => Status is EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing
           && (NextAttemptAt is null || NextAttemptAt <= now);

    // --- движение (только машина состояний) ---

    internal void Move(EtrnTitleStatus to)
    {
        // The check comes before the assignment, so a refused move leaves Status untouched.
        EtrnStateMachine.EnsureMove(Kind, Status, to);
        Status = to;
    }

    /// <summary>
    /// Clearing the schedule makes NeedsSend true at once; only Prepared, Rejected or AuthRequired
    /// may enter Queued.
    /// </summary>
    internal void Queue() { Move(EtrnTitleStatus.Queued); NextAttemptAt = null; LastError = null; }

    internal void WaitForSignature(string? error, DateTimeOffset retryAt)
    { Move(EtrnTitleStatus.WaitingForSignature); LastError = error; NextAttemptAt = retryAt; }

    internal void Sign(byte[] signature, string thumbprint, DateTimeOffset at)
    {
        // Both guards run before Move, so a duplicate or empty signature leaves the status
        // unchanged. Clearing NextAttemptAt makes the signed title due for sending immediately.
        if (_signature is not null) throw new DomainException("etrn.title_already_signed", $"Title {Kind} is already signed; its signature never changes.");
        if (signature.Length == 0) throw new DomainException("etrn.signature_empty", "Empty signature.");
        Move(EtrnTitleStatus.Signed);
        _signature = signature; CertificateThumbprint = thumbprint;
        SignedAt = at; LastError = null; NextAttemptAt = null;
    }

    /// <summary>
    /// A null provider id keeps the id from an earlier submit. Setting NextAttemptAt to pollAt
    /// holds NeedsPoll back until that time, and Attempts grows only when countAttempt is true, its
    /// default.
    /// </summary>
    internal void Submit(string? providerTitleId, DateTimeOffset at, DateTimeOffset pollAt, bool countAttempt = true)
    {
        Move(EtrnTitleStatus.Submitted);
        ProviderTitleId = providerTitleId ?? ProviderTitleId;
        SubmittedAt = at;
        if (countAttempt) Attempts++;
        LastError = null;
        NextAttemptAt = pollAt;
    }

    /// <summary>
    /// Processing may repeat, so each poll can refresh ProviderStatus, even to null, and push the
    /// next poll further out.
    /// </summary>
    internal void Processing(string? providerStatus, DateTimeOffset pollAt)
    {
        Move(EtrnTitleStatus.Processing);
        ProviderStatus = providerStatus;
        NextAttemptAt = pollAt;
    }

    /// <summary>
    /// Unlike Processing, a null provider status keeps the last one known, and clearing the
    /// schedule removes the title from every due check.
    /// </summary>
    internal void Succeed(string? providerStatus, DateTimeOffset at)
    {
        Move(EtrnTitleStatus.Succeeded);
        ProviderStatus = providerStatus ?? ProviderStatus;
        SettledAt = at; NextAttemptAt = null; LastError = null;
    }

    /// <summary>
    /// Without a schedule, the rejected title is reported by WaitsForPerson until someone queues it
    /// again.
    /// </summary>
    internal void Reject(string? error, string? providerStatus, DateTimeOffset at)
    {
        Move(EtrnTitleStatus.Rejected);
        ProviderStatus = providerStatus ?? ProviderStatus;
        SettledAt = at; LastError = error; NextAttemptAt = null;
    }

    /// <summary>
    /// The title becomes due for NeedsSend once retryAt has passed; a self-move from
    /// FailedRetryable is legal, so repeated failures just reschedule.
    /// </summary>
    internal void FailRetryable(string? error, DateTimeOffset retryAt, bool countAttempt)
    {
        Move(EtrnTitleStatus.FailedRetryable);
        if (countAttempt) Attempts++;
        LastError = error; NextAttemptAt = retryAt;
    }

    /// <summary>
    /// AuthRequired is outside the NeedsSend statuses and has no schedule, so nothing resends it
    /// automatically; WaitsForPerson reports it instead.
    /// </summary>
    internal void RequireAuth(string? error, bool countAttempt)
    {
        Move(EtrnTitleStatus.AuthRequired);
        if (countAttempt) Attempts++;
        LastError = error; NextAttemptAt = null;
    }

    /// <summary>Сохранить новое расписание опроса — без движения состояния и без провайдера.</summary>
    internal void PollAgainAt(DateTimeOffset at) => NextAttemptAt = at;

    /// <summary>
    /// A lookupAt makes NeedsLookup fire when due, while null leaves the title to WaitsForPerson.
    /// </summary>
    internal void BecomeUncertain(string? error, DateTimeOffset? lookupAt, bool countAttempt)
    {
        Move(EtrnTitleStatus.Uncertain);
        if (countAttempt) Attempts++;
        LastError = error; NextAttemptAt = lookupAt;
    }

    /// <summary>Доложить файл титула, если для существующего чужого титула пришёл только его результат.</summary>
    internal bool AttachFile(string? fileName, byte[]? xml, byte[]? signature)
    {
        // It reads as origin not Counterparty, OR both parts already present, OR no XML supplied.
        // XML already held is kept even if a different file arrives, and an empty signature is
        // ignored.
        if (Origin != EtrnTitleOrigin.Counterparty || Xml is not null && _signature is not null || xml is null) return false;
        FileName ??= fileName;
        Xml ??= xml;
        XmlSha256 ??= Convert.ToHexString(SHA256.HashData(xml));
        if (_signature is null && signature is { Length: > 0 }) _signature = signature;
        return true;
    }

    /// <summary>
    /// XmlSha256 is written alongside the XML so that Restore can detect stored bytes that no
    /// longer match.
    /// </summary>
    public EtrnTitleState ToState() => new(
        Kind, Origin, FileName, Xml, XmlSha256, _signature, CertificateThumbprint,
        Status, ProviderTitleId, ProviderStatus, CreatedAt, SignedAt, SubmittedAt, SettledAt, Attempts, NextAttemptAt, LastError);
}
