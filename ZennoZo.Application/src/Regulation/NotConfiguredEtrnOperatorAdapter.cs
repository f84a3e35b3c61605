/*
 * Implements the ЭТрН operator adapter contract for the case where no ИС ЭПД operator has been
 * chosen. It reports itself as unconfigured with an empty capability list, and every operation
 * completes at once with a failed result built from one shared error. That error combines the
 * fixed system code "etrn" with the reason given at construction, so connection tests and document
 * calls show callers the same code and message. No state changes after construction, and no
 * operation reads its arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Null-object stand-in for the ИС ЭПД ЭТрН integration. Every method fails with a stable
/// «not configured» error instead of throwing.
/// </summary>
public sealed class NotConfiguredEtrnOperatorAdapter : IEtrnOperatorAdapter
{
    private readonly IClock _clock;
    /// <summary>
    /// Message carried by every error this adapter returns; the default points the user to the ЭТрН
    /// settings screen.
    /// </summary>
    private readonly string _reason;

    /// <summary>
    /// The clock is used only to timestamp the connection test result; the reason can be overridden
    /// to explain a more specific setup problem.
    /// </summary>
    public NotConfiguredEtrnOperatorAdapter(IClock clock, string reason = "ЭТрН is not configured: select an ИС ЭПД operator in «Настройка → ЭТрН».")
    {
        _clock = clock;
        _reason = reason;
    }

    /// <summary>
    /// Calls RegulatoryError.NotConfigured on every read, pairing the "etrn" system code with the
    /// stored reason.
    /// </summary>
    private RegulatoryError Error => RegulatoryError.NotConfigured(System, _reason);

    public string System => "etrn";
    public string Provider => "none";
    public bool IsConfigured => false;
    public IReadOnlyList<string> Capabilities => [];

    /// <summary>
    /// Makes no network call and reports the connection as not working, with an empty capability
    /// list, an empty details map and the shared error.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default) => Task.FromResult(new ConnectionTestResult(System, Provider, false, _clock.UtcNow, [], new Dictionary<string, string>(), Error, null));

    /// <summary>
    /// Each operation ignores its inputs, including the cancellation token, and returns an already
    /// completed failed task.
    /// </summary>
    public Task<RegulatoryResult<EtrnOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default) => Fail<EtrnOperatorCapabilities>();
    public Task<RegulatoryResult<EtrnOrganization>> GetOrganizationAsync(CancellationToken ct = default) => Fail<EtrnOrganization>();
    public Task<RegulatoryResult<EtrnCounterparty>> FindCounterpartyAsync(string inn, string? kpp = null, CancellationToken ct = default) => Fail<EtrnCounterparty>();
    public Task<RegulatoryResult<EtrnRemoteDocumentRef>> CreateTransportDocumentAsync(EtrnCreateRequest request, CancellationToken ct = default) => Fail<EtrnRemoteDocumentRef>();
    public Task<RegulatoryResult<EtrnRemoteDocument>> GetDocumentAsync(string providerDocumentId, CancellationToken ct = default) => Fail<EtrnRemoteDocument>();
    public Task<RegulatoryResult<EtrnRemoteStatus>> GetStatusAsync(string providerDocumentId, CancellationToken ct = default) => Fail<EtrnRemoteStatus>();
    public Task<RegulatoryResult<EtrnTitleReceipt>> SubmitTitleAsync(EtrnSignedTitle title, CancellationToken ct = default) => Fail<EtrnTitleReceipt>();
    public Task<RegulatoryResult<EtrnTitleReceipt>> SignAndSubmitTitleAsync(EtrnUnsignedTitle title, CancellationToken ct = default) => Fail<EtrnTitleReceipt>();
    public Task<RegulatoryResult<IReadOnlyList<EtrnRemoteDocument>>> GetIncomingAsync(DateTimeOffset since, CancellationToken ct = default) => Fail<IReadOnlyList<EtrnRemoteDocument>>();
    public Task<RegulatoryResult<EtrnRemoteStatus>> CancelAsync(string providerDocumentId, string reason, CancellationToken ct = default) => Fail<EtrnRemoteStatus>();
    public Task<RegulatoryResult<EtrnEventBatch>> SubscribeEventsAsync(string? cursor, CancellationToken ct = default) => Fail<EtrnEventBatch>();
    public Task<RegulatoryResult<EtrnLookupResult>> LookupSubmissionAsync(EtrnSubmissionLookup lookup, CancellationToken ct = default) => Fail<EtrnLookupResult>();
    public Task<RegulatoryResult<EtrnTitleFileContent>> GetTitleFileAsync(string providerDocumentId, EtrnTitleKind kind, CancellationToken ct = default) => Fail<EtrnTitleFileContent>();

    /// <summary>
    /// Wraps the error in RegulatoryResult&lt;T&gt;.Fail, so callers branch on the result instead
    /// of catching exceptions.
    /// </summary>
    private Task<RegulatoryResult<T>> Fail<T>() => Task.FromResult(RegulatoryResult<T>.Fail(Error));
}
