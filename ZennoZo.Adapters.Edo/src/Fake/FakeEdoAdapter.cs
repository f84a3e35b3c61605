/*
 * Simulates an electronic document interchange operator entirely in memory, so the rest of the
 * program can send, receive, answer, correct and cancel universal transfer documents without a
 * network. Every operator call first goes through Check, which logs the call into Calls and
 * returns an error when this provider is not selected in settings or Down is set; only after that
 * does the call touch state. All docflows live in one list guarded by _gate, together with the
 * queue of scripted send failures and the sequence counter used in identifiers. Test code sets up
 * scenarios with SeedIncoming, SetStatus, FailNextSends, LoseNextSendAnswer and
 * CounterpartyRejects, then inspects the outcome through Sent, OutgoingDocflows and Calls.
 */
using System.Text;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Edo;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Edo;

namespace ZennoZo.Adapters.Edo.Fake;

/// <summary>Встроенный демо-оператор ЭДО: без сети, документообороты хранятся в памяти.
/// Операторскую подпись поверх черновика ставит <see cref="SignTitleAsync"/>. Жизненный цикл
/// моделируется через <see cref="RejectAsync"/>/<see cref="CorrectAsync"/>/<see cref="CancelAsync"/>.</summary>
public sealed class FakeEdoAdapter
    (IUpdFormat format, Func<EdoSettings> settings, IClock clock) : IEdoOperatorAdapter, IRegulatoryIntegration
{
    /// <summary>
    /// IsConfigured compares this case-insensitively with the configured provider, so "Fake" or
    /// "FAKE" in settings also selects this adapter.
    /// </summary>
    public const string ProviderName = "fake";

    /// <summary>Префикс подписи продавца во входящих документах демо-оператора.</summary>
    public const string SellerSignaturePrefix = "FAKE-SELLER-SIGNATURE:";

    /// <summary>
    /// SignTitleAsync returns the ASCII bytes of this prefix followed by the SHA-256 of the
    /// prepared title's content, so the same draft always yields the same operator signature.
    /// </summary>
    public const string OperatorSignaturePrefix = "FAKE-OPERATOR-SIGNATURE:";

    /// <summary>
    /// Single lock for _docflows, _sendFailures, _seq and additions to Calls. Every method in this
    /// class that reads or changes them takes it, and none awaits while holding it, since every
    /// result is an already completed task.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Docflow> _docflows = [];
    /// <summary>
    /// Holds scripted errors that SendTitleAsync consumes one per call, in the order FailNextSends
    /// queued them.
    /// </summary>
    private readonly Queue<RegulatoryError> _sendFailures = [];
    /// <summary>
    /// Shared counter for incoming, outgoing and correction identifiers. It only ever increments,
    /// so the numeric part keeps growing across all three kinds.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Log of operator calls in order, with the docflow id appended when one is given, for example
    /// "send fake-out-0001-…". Check records each call even when that call then fails.
    /// </summary>
    public List<string> Calls { get; } = [];
    /// <summary>
    /// When true, every operator call that passes the configuration check returns an Unavailable
    /// error with code EDO_UNAVAILABLE and changes no state.
    /// </summary>
    public bool Down { get; set; }
    /// <summary>
    /// One-shot flag. The next SendTitleAsync that gets past validation still stores its docflow or
    /// answer, then reports a timeout with MayHaveBeenApplied set and clears this flag.
    /// </summary>
    public bool LoseNextSendAnswer { get; set; }

    /// <summary>Демо-оператор вернёт НЕГАТИВНЫЙ ответ на наши документы: <see cref="GetStatusAsync"/>
    /// на опросе, начиная с <see cref="PollsUntilCounterpartyAnswers"/>-го, отдаёт запрос разногласий.</summary>
    public bool CounterpartyRejects { get; set; }

    /// <summary>На каком опросе демо-оператор «доставит» ответ контрагента (по умолчанию — сразу).</summary>
    public int PollsUntilCounterpartyAnswers { get; set; } = 1;

    public string System => "edo";

    /// <summary>Вид провайдера (<see cref="ProviderName"/>).</summary>
    public string Provider => ProviderName;

    /// <summary>
    /// Reads settings on each access, so switching the provider at run time takes effect on the
    /// next call.
    /// </summary>
    public bool IsConfigured => settings().Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fixed list, reported by both TestConnectionAsync and GetCapabilitiesAsync.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; } =
    [
        "organization", "counterparty-search", "incoming-documents", "buyer-title", "seller-title",
        "status", "reject", "cancel", "correct", "operator-signature",
    ];

    /// <summary>Следующие отправки вернут эти ошибки по очереди.</summary>
    public void FailNextSends(params RegulatoryError[] errors)
    {
        // Appends the errors behind any that are still queued. Two separate calls with one error
        // each therefore fail the next two sends, in call order.
        lock (_gate)
            foreach (var error in errors)
                _sendFailures.Enqueue(error);
    }

    /// <summary>Оператор прислал неизвестный документ (имитация входящего счёта-фактуры+УПД).</summary>
    public string SeedIncoming(UpdDocument document, DateTimeOffset? at = null)
    {
        // Reads settings before taking the lock. The buyer participant id falls back to "2FK-"
        // plus the buyer INN when none is configured, the same form of id that
        // FindCounterpartyAsync invents.
        var cfg = settings();
        var createdAt = at ?? clock.UtcNow;
        // Builds a real seller title through the injected format, so the stored XML parses like an
        // operator's file. The seller id defaults to "2FK-" plus the seller INN when the document
        // has no EdoId.
        var file = format.BuildSellerTitle(document, new UpdTitleContext(
            new UpdPerson("Поставщиков", "Пётр", "Петрович", "Директор"), "FakeEdo 1.0", createdAt,
            Guid.NewGuid(), document.Seller.EdoId ?? "2FK-" + document.Seller.Inn,
            cfg.ParticipantId ?? "2FK-" + document.Buyer.Inn, document.Seller.Name));
        lock (_gate)
        {
            // Keeps the first 24 characters. With sequence 1 that is "fake-in-0001-" (13
            // characters) plus 11 hex digits of a new GUID; past 9999 the counter takes a fifth
            // digit and one GUID digit drops off.
            var id = $"fake-in-{++_seq:0000}-{Guid.NewGuid():N}"[..24];
            // A seeded document starts in Sent status with a seller signature made of the prefix
            // and the SHA-256 of the XML. It has no Answer until SendTitleAsync stores one.
            _docflows.Add(new Docflow
            {
                Id = id, Incoming = true, DocumentId = Guid.NewGuid().ToString(),
                FileName = file.FileId + ".xml", Content = file.Xml,
                Signature = Encoding.ASCII.GetBytes(SellerSignaturePrefix + ExternalHash.Sha256(file.Xml)),
                Number = document.Number, CounterpartyInn = document.Seller.Inn,
                CounterpartyName = document.Seller.Name, CreatedAt = createdAt, Status = EdoDocflowStatus.Sent,
            });
            return id;
        }
    }

    /// <summary>Хранимый (содержимое, подпись) файла исходящего документооборота, включая ответ
    /// покупателя на входящий, если он уже отправлен; null — нет такого/не отправлен.</summary>
    public (byte[] Content, byte[] Signature)? Sent(string docflowId)
    {
        lock (_gate)
        {
            var docflow = _docflows.FirstOrDefault(x => x.Id == docflowId);
            // For an incoming docflow the stored pair is our buyer answer, which is null until it
            // is sent. For an outgoing one it is the original file and signature, which are
            // init-only.
            return docflow is null ? null : docflow.Incoming
                ? docflow.Answer is null ? null : (docflow.Answer, docflow.AnswerSignature!)
                : (docflow.Content, docflow.Signature);
        }
    }

    /// <summary>Идентификаторы наших (не входящих) документооборотов — реестр отправленного.</summary>
    public IReadOnlyList<string> OutgoingDocflows()
    {
        // Includes correction docflows, since they are outgoing too, in the order they were added.
        lock (_gate) return _docflows.Where(d => !d.Incoming).Select(d => d.Id).ToList();
    }

    /// <summary>Смоделировать жизненный цикл: принять/отклонить/отменить (знает только оператор).
    /// Закрытые статусы <see cref="EdoDocflowStatus.Rejected"/> и
    /// <see cref="EdoDocflowStatus.Cancelled"/> — терминальные.</summary>
    public void SetStatus(string docflowId, EdoDocflowStatus status, string? message = null)
    {
        lock (_gate)
        {
            // Single throws when the id is unknown, whereas the operator methods return
            // EDO_NOT_FOUND instead. Passing no message clears any earlier message.
            var docflow = _docflows.Single(x => x.Id == docflowId);
            (docflow.Status, docflow.Message) = (status, message);
        }
    }

    private RegulatoryError? Check(string call, string? docflow = null)
    {
        // Logs the call before the checks, so Calls also shows attempts made while unconfigured or
        // down.
        lock (_gate) Calls.Add(docflow == null ? call : call + " " + docflow);
        // Checks configuration before Down, so an unselected provider reports NotConfigured even
        // when Down is also set.
        if (!IsConfigured)
            return RegulatoryError.NotConfigured("edo", "ЭДО: демо-оператор не выбран.");
        return Down
            ? new RegulatoryError(RegulatoryErrorKind.Unavailable, "EDO_UNAVAILABLE",
                "Демо-оператор ЭДО недоступен.") { System = System }
            : null;
    }

    /// <summary>
    /// Builds the refusal errors for unknown, closed or already answered docflows. Their kind is
    /// Refused, unlike the Unavailable errors from Check and from the lost send answer.
    /// </summary>
    private static RegulatoryError Refused(string code, string message) =>
        new(RegulatoryErrorKind.Refused, code, message) { System = "edo" };

    // --- IRegulatoryIntegration ---
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        // A failed check still produces a result, with success false and the error attached,
        // rather than a faulted task.
        var error = Check("test");
        return Task.FromResult(new ConnectionTestResult(System, Provider, error is null, clock.UtcNow,
            Capabilities, new Dictionary<string, string> { ["operator"] = "встроенный демо-оператор (без сети)" },
            error));
    }

    // --- IEdoOperatorAdapter ---
    public Task<RegulatoryResult<EdoOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default)
    {
        var error = Check("capabilities");
        // The error and the capabilities both convert implicitly to the result type. The format
        // version comes from the injected UPD format.
        return Task.FromResult<RegulatoryResult<EdoOperatorCapabilities>>(error is not null ? error : new EdoOperatorCapabilities(
            Provider, Capabilities, format.FormatVersion, "Демо-оператор внутри Агента: ничего не уходит в сеть."));
    }

    public Task<RegulatoryResult<EdoOrganization>> GetOrganizationAsync(CancellationToken ct = default)
    {
        var error = Check("organization");
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoOrganization>>(error);
        // Missing settings fall back to demo values. With no Inn configured, the participant id is
        // just "2FK-", because concatenating a null string adds nothing.
        var cfg = settings();
        return Task.FromResult<RegulatoryResult<EdoOrganization>>(new EdoOrganization(
            cfg.OrganizationName ?? "Демо-организация", cfg.Inn ?? "0000000000", cfg.Kpp,
            cfg.ParticipantId ?? "2FK-" + cfg.Inn, "Зарегистрирован (демо)"));
    }

    public Task<RegulatoryResult<EdoCounterparty?>> FindCounterpartyAsync(string inn, string? kpp = null,
        CancellationToken ct = default)
    {
        var error = Check("counterparty");
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoCounterparty?>>(error);
        // Only the shape is validated: 10 or 12 ASCII digits. For example, "7701234567" yields an
        // invented counterparty with id "2FK-7701234567", while "77012" gives a successful result
        // holding null rather than an error.
        var valid = inn.Length is 10 or 12 && inn.All(char.IsAsciiDigit);
        return Task.FromResult<RegulatoryResult<EdoCounterparty?>>(valid
            ? new EdoCounterparty("Контрагент " + inn, inn, kpp, "2FK-" + inn, true, "Демо")
            : null);
    }

    public Task<RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>> GetIncomingDocumentsAsync(
        DateTimeOffset since, CancellationToken ct = default)
    {
        var error = Check("incoming");
        if (error is not null) return Task.FromResult<RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>>(error);
        // The since bound is inclusive. Answered, rejected and cancelled incoming docflows are
        // still listed, each with its current status.
        lock (_gate)
            return Task.FromResult<RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>>(
                _docflows.Where(d => d.Incoming && d.CreatedAt >= since)
                .Select(d => new EdoDocumentSummary(d.Id, d.DocumentId, "Utd",
                    "СЧФДОП", "УПД № " + d.Number, d.CounterpartyInn,
                    d.CounterpartyName, d.CreatedAt, d.Status, d.Status.ToString())).ToList());
    }

    public Task<RegulatoryResult<EdoDocumentContent>> GetDocumentAsync(string docflowId,
        CancellationToken ct = default)
    {
        var error = Check("document", docflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoDocumentContent>>(error);
        lock (_gate)
        {
            // Serves any docflow, incoming or outgoing. For an incoming one this is the seller's
            // original file, not our answer.
            var docflow = _docflows.FirstOrDefault(x => x.Id == docflowId);
            RegulatoryResult<EdoDocumentContent> content = docflow is null
                ? Refused("EDO_NOT_FOUND", "Документооборот " + docflowId + " не найден.")
                : new EdoDocumentContent(docflow.Id, docflow.DocumentId, docflow.FileName, docflow.Content, docflow.Signature, docflow.Status,
                    docflow.Status.ToString());
            return Task.FromResult(content);
        }
    }

    public Task<RegulatoryResult<EdoPreparedTitle>> CreateSellerTitleAsync(EdoSellerTitleRequest request,
        CancellationToken ct = default)
    {
        var error = Check("create-seller-title");
        // Stores nothing. The request's file name fills the first two positions, and the XML is
        // echoed back as the content that SignTitleAsync later hashes.
        return Task.FromResult<RegulatoryResult<EdoPreparedTitle>>(error is not null ? error : new EdoPreparedTitle(
            request.FileName, request.FileName, request.Xml));
    }

    public Task<RegulatoryResult<EdoPreparedTitle>> CreateBuyerTitleAsync(EdoBuyerTitleRequest request,
        CancellationToken ct = default)
    {
        var error = Check("create-buyer-title", request.DocflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoPreparedTitle>>(error);
        lock (_gate)
        {
            // Only incoming docflows qualify. An already answered one passes this check and is
            // refused later by SendTitleAsync with EDO_ALREADY_ANSWERED.
            var input = _docflows.FirstOrDefault(x => x.Id == request.DocflowId && x.Incoming);
            switch (input)
            {
                case null:
                    return Task.FromResult<RegulatoryResult<EdoPreparedTitle>>(Refused("EDO_NOT_FOUND",
                        "Документооборот " + request.DocflowId + " не найден."));
                case { Status: EdoDocflowStatus.Rejected or EdoDocflowStatus.Cancelled }:
                    return Task.FromResult<RegulatoryResult<EdoPreparedTitle>>(Refused("EDO_DOCFLOW_CLOSED",
                        $"Документооборот {input.Status}: ответ невозможен."));
            }
        }
        // Built after the lock is released, since it only uses the request. The prepared title's
        // first value becomes "answer-" plus the docflow id.
        return Task.FromResult<RegulatoryResult<EdoPreparedTitle>>(new EdoPreparedTitle(
            "answer-" + request.DocflowId, request.FileName, request.Xml));
    }

    // Встроенный операторский сервис: ставит «подпись оператора» по хешу черновика.
    public Task<RegulatoryResult<byte[]>> SignTitleAsync(EdoPreparedTitle title, CancellationToken ct = default)
    {
        // Signs whatever content the title carries, without checking that this adapter prepared
        // it.
        var error = Check("operator-sign");
        return Task.FromResult<RegulatoryResult<byte[]>>(error is not null ? error
            : Encoding.ASCII.GetBytes(OperatorSignaturePrefix + ExternalHash.Sha256(title.Content)));
    }

    public Task<RegulatoryResult<EdoSendReceipt>> SendTitleAsync(EdoSendTitleRequest request,
        CancellationToken ct = default)
    {
        var error = Check("send", request.DocflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(error);
        lock (_gate)
        {
            // A queued failure is returned before any docflow is looked up or stored. The failed
            // send then leaves no trace except in Calls, and LoseNextSendAnswer stays set for a
            // later send.
            if (_sendFailures.TryDequeue(out var failure))
                return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(failure);
            EdoSendReceipt receipt;
            // A docflow id means an answer to an incoming docflow; a null id means a new outgoing
            // document.
            switch (request.DocflowId)
            {
                case { } id:
                {
                    var input = _docflows.FirstOrDefault(x => x.Id == id && x.Incoming);
                    switch (input)
                    {
                        case null:
                            return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(
                                Refused("EDO_NOT_FOUND", "Документооборот " + id + " не найден."));
                        // Order matters here: an answered docflow reports EDO_ALREADY_ANSWERED
                        // whatever its status. Only unanswered docflows reach the closed-status
                        // check.
                        case { Answer: not null }:
                            return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(Refused(
                                "EDO_ALREADY_ANSWERED", "Титул покупателя уже отправлен в этот документооборот."));
                        case { Status: EdoDocflowStatus.Rejected or EdoDocflowStatus.Cancelled }:
                            return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(
                                Refused("EDO_DOCFLOW_CLOSED", $"Документооборот {input.Status}."));
                    }
                    // Storing the answer completes the incoming docflow at once, and
                    // GetStatusAsync then reports the counterparty side as answered.
                    input.Answer = request.Content;
                    input.AnswerSignature = request.Signature;
                    input.Status = EdoDocflowStatus.Completed;
                    receipt = new EdoSendReceipt(input.Id, input.DocumentId, input.Status);
                    break;
                }
                default:
                {
                    // The identifier is cut to 25 characters: "fake-out-0001-" takes 14, leaving
                    // 11 GUID digits. The document number is read back from the sent XML so that
                    // FindOutgoingAsync can match on it.
                    var docflow = new Docflow
                    {
                        Id = $"fake-out-{++_seq:0000}-{Guid.NewGuid():N}"[..25],
                        Incoming = false, DocumentId = Guid.NewGuid().ToString(),
                        FileName = request.FileName, Content = request.Content, Signature = request.Signature,
                        Number = NumberOf(request.Content), CounterpartyInn = request.RecipientInn,
                        CreatedAt = clock.UtcNow, Status = EdoDocflowStatus.Sent,
                    };
                    _docflows.Add(docflow);
                    receipt = new EdoSendReceipt(docflow.Id, docflow.DocumentId, docflow.Status);
                    break;
                }
            }
            // Checked after the state change. A retry after this timeout therefore finds the
            // outgoing docflow already stored, and a retried answer gets EDO_ALREADY_ANSWERED.
            if (LoseNextSendAnswer)
            {
                LoseNextSendAnswer = false;
                return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(new RegulatoryError(
                    RegulatoryErrorKind.Unavailable, "EDO_TIMEOUT",
                    "Демо-оператор не ответил (документ, возможно, принят).")
                    { System = System, MayHaveBeenApplied = true });
            }
            return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(receipt);
        }
    }

    private string NumberOf(byte[] xml)
    {
        // An unparsable file gives an empty number rather than a failure, so the send still
        // succeeds.
        var parsed = format.ParseSellerTitle(xml);
        return parsed is { Succeeded: true } ? parsed.Value.Document.Number : "";
    }

    public Task<RegulatoryResult<EdoStatus>> GetStatusAsync(string docflowId, CancellationToken ct = default)
    {
        var error = Check("status", docflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoStatus>>(error);
        lock (_gate)
        {
            var docflow = _docflows.FirstOrDefault(x => x.Id == docflowId);
            if (docflow is null)
                return Task.FromResult<RegulatoryResult<EdoStatus>>(
                    Refused("EDO_NOT_FOUND", "Документооборот " + docflowId + " не найден."));
            // Демо: на исходящий опрос «оператор» доставляет ответ контрагента (негативный, если задан).
            if (!docflow.Incoming && docflow.Status == EdoDocflowStatus.Sent && ++docflow.Polls >= PollsUntilCounterpartyAnswers)
            {
                // The poll counter only advances for outgoing docflows still in Sent, and the &&
                // order stops it once the status changes. With PollsUntilCounterpartyAnswers = 3,
                // polls one and two return Sent and the third decides. CounterpartyRejects is read
                // at that poll, not at send time.
                if (CounterpartyRejects)
                {
                    docflow.Status = EdoDocflowStatus.Rejected;
                    // A rejection always carries this fixed disagreement text as its status
                    // message.
                    docflow.Message = "Количество не соответствует фактически полученному";
                }
                else docflow.Status = EdoDocflowStatus.Completed;
            }
            // The last argument tells whether the counterparty side has answered. For incoming
            // docflows that means our answer was stored or we disagreed. For outgoing ones it
            // means the simulated counterparty reached Completed or Rejected.
            return Task.FromResult<RegulatoryResult<EdoStatus>>(new EdoStatus(docflow.Id, docflow.Status, docflow.Status.ToString(),
                docflow.Message, docflow.Incoming ? docflow.Answer is not null || docflow.Status == EdoDocflowStatus.Rejected
                    : docflow.Status is EdoDocflowStatus.Completed or EdoDocflowStatus.Rejected));
        }
    }

    public Task<RegulatoryResult<EdoSendReceipt>> FindOutgoingAsync(EdoOutgoingLookup lookup,
        CancellationToken ct = default)
    {
        var error = Check("find-outgoing");
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(error);
        lock (_gate)
        {
            // LastOrDefault picks the most recently added match, so a later correction carrying
            // the same number and recipient wins over the original. A null RecipientInn matches
            // any recipient.
            var found = _docflows.LastOrDefault(x => !x.Incoming && x.Number == lookup.DocumentNumber
                && x.CreatedAt >= lookup.Since
                && (lookup.RecipientInn == null || x.CounterpartyInn == lookup.RecipientInn));
            // No match gives a successful null result, not a refusal, which lets callers tell "not
            // sent" apart from an operator error.
            return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(
                found == null ? null : new EdoSendReceipt(found.Id, found.DocumentId, found.Status));
        }
    }

    public Task<RegulatoryResult<EdoStatus>> RejectAsync(string docflowId, string reason,
        CancellationToken ct = default)
    {
        var error = Check("reject", docflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoStatus>>(error);
        lock (_gate)
        {
            // Only the Incoming flag and a missing Answer are checked; the current status is not.
            var docflow = _docflows.FirstOrDefault(x => x.Id == docflowId && x.Incoming);
            if (docflow is null || docflow.Answer is not null)
                return Task.FromResult<RegulatoryResult<EdoStatus>>(Refused("EDO_CANNOT_REJECT",
                    "Отклонить можно только входящий документ без ответа."));
            // Отклонение входящего = запрос разногласий: документооборот расходится.
            docflow.Status = EdoDocflowStatus.Rejected;
            // The reason becomes the status message. The returned status marks the counterparty
            // side as answered, matching what GetStatusAsync reports for a rejected incoming
            // docflow.
            docflow.Message = reason;
            return Task.FromResult<RegulatoryResult<EdoStatus>>(new EdoStatus(docflow.Id, docflow.Status,
                docflow.Status.ToString(), reason, true));
        }
    }

    public Task<RegulatoryResult<EdoSendReceipt>> CorrectAsync(string docflowId, EdoSendTitleRequest correction,
        CancellationToken ct = default)
    {
        var error = Check("correct", docflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(error);
        lock (_gate)
        {
            // Исправление — новый документооборот с исправленным файлом, а не правка прежнего.
            if (_docflows.All(x => x.Id != docflowId || x.Incoming))
                return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(Refused("EDO_NOT_FOUND",
                    "Исправлять можно только наш исходящий УПД."));
            // The original docflow stays unchanged and is only linked through CorrectionOf. The
            // new one starts in Sent and is polled like any other outgoing docflow.
            var docflow = new Docflow
            {
                Id = $"fake-fix-{++_seq:0000}-{Guid.NewGuid():N}"[..25],
                Incoming = false, DocumentId = Guid.NewGuid().ToString(),
                FileName = correction.FileName, Content = correction.Content, Signature = correction.Signature,
                Number = NumberOf(correction.Content), CounterpartyInn = correction.RecipientInn,
                CreatedAt = clock.UtcNow, Status = EdoDocflowStatus.Sent, CorrectionOf = docflowId,
            };
            _docflows.Add(docflow);
            return Task.FromResult<RegulatoryResult<EdoSendReceipt>>(new EdoSendReceipt(docflow.Id, docflow.DocumentId, docflow.Status));
        }
    }

    public Task<RegulatoryResult<EdoStatus>> CancelAsync(string docflowId, string reason,
        CancellationToken ct = default)
    {
        var error = Check("cancel", docflowId);
        if (error is not null) return Task.FromResult<RegulatoryResult<EdoStatus>>(error);
        lock (_gate)
        {
            // Works on incoming and outgoing docflows in any status, and overwrites the status
            // even after Completed.
            var docflow = _docflows.FirstOrDefault(x => x.Id == docflowId);
            if (docflow is null)
                return Task.FromResult<RegulatoryResult<EdoStatus>>(
                    Refused("EDO_NOT_FOUND", "Документооборот " + docflowId + " не найден."));
            docflow.Status = EdoDocflowStatus.Cancelled;
            docflow.Message = reason;
            return Task.FromResult<RegulatoryResult<EdoStatus>>(new EdoStatus(docflow.Id, docflow.Status,
                docflow.Status.ToString(), reason, true));
        }
    }

    /// <summary>
    /// Mutable record of one docflow. Only SendTitleAsync sets Answer and AnswerSignature, and only
    /// on incoming docflows, while Polls only advances for outgoing ones.
    /// </summary>
    private sealed class Docflow
    {
        public required string Id { get; init; }
        public required bool Incoming { get; init; }
        public required string DocumentId { get; init; }
        public required string FileName { get; init; }
        public required byte[] Content { get; init; }
        public required byte[] Signature { get; init; }
        /// <summary>
        /// Empty when the sent XML could not be parsed as a seller title.
        /// </summary>
        public required string Number { get; init; }
        public string? CounterpartyInn { get; init; }
        public string? CounterpartyName { get; init; }
        public required DateTimeOffset CreatedAt { get; init; }
        public EdoDocflowStatus Status { get; set; }
        public string? Message { get; set; }
        public byte[]? Answer { get; set; }
        public byte[]? AnswerSignature { get; set; }
        /// <summary>
        /// Number of GetStatusAsync calls that found this outgoing docflow still in Sent.
        /// </summary>
        public int Polls { get; set; }
        /// <summary>
        /// Id of the outgoing docflow this one corrects; only CorrectAsync sets it.
        /// </summary>
        public string? CorrectionOf { get; init; }
    }
}
