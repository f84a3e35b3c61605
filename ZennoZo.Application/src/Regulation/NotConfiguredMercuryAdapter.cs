/*
 * Stands in for a Mercury connection when no provider is chosen, while still reporting the system
 * name. Every operation completes synchronously with a failed result carrying a NotConfigured
 * error built from the stored reason. The clock only stamps the connection test.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Механизмы Меркурия (ВСД) не настроены — провайдер выбирается в «Настройка → Меркурий».
/// Тип механизма известен всегда; отказ — структурная ошибка NotConfigured.
/// </summary>
public sealed class NotConfiguredMercuryAdapter : IMercuryAdapter
{
    private readonly IClock _clock;
    private readonly string _reason;

    /// <summary>
    /// A caller may replace the default settings prompt; every error then carries that text.
    /// </summary>
    public NotConfiguredMercuryAdapter(IClock clock,
        string reason = "Меркурий не подключён: выберите провайдера в «Настройка → Меркурий».")
    {
        _clock = clock;
        _reason = reason;
    }

    /// <summary>
    /// Rebuilt on each access from System and the stored reason.
    /// </summary>
    private RegulatoryError Error => RegulatoryError.NotConfigured(System, _reason);

    public string System => "mercury";
    public string Provider => "none";
    /// <summary>
    /// Together with the empty capability list, this lets callers detect the unconfigured state
    /// before calling anything.
    /// </summary>
    public bool IsConfigured => false;
    public IReadOnlyList<string> Capabilities => [];

    /// <summary>
    /// Returns a completed test result stamped with the clock's UTC time, with empty collections
    /// and the NotConfigured error.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default) =>
        Task.FromResult(new ConnectionTestResult(System, Provider, false, _clock.UtcNow, [], new Dictionary<string, string>(), Error, null));

    public Task<RegulatoryResult<MercuryApplicationTicket>> SubmitApplicationAsync(MercurySubmission submission, CancellationToken ct = default) => Fail<MercuryApplicationTicket>();
    public Task<RegulatoryResult<MercuryApplicationOutcome>> ReceiveApplicationResultAsync(string applicationId, CancellationToken ct = default) => Fail<MercuryApplicationOutcome>();
    public Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListIncomingVetDocumentsAsync(string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default) => Fail<IReadOnlyList<MercuryVetDocument>>();
    public Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListOutgoingVetDocumentsAsync(string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default) => Fail<IReadOnlyList<MercuryVetDocument>>();
    public Task<RegulatoryResult<MercuryVetDocument>> GetVetDocumentAsync(string uuid, string enterpriseGuid, CancellationToken ct = default) => Fail<MercuryVetDocument>();
    public Task<RegulatoryResult<MercuryStockEntry>> GetStockEntryAsync(string guid, string enterpriseGuid, CancellationToken ct = default) => Fail<MercuryStockEntry>();
    public Task<RegulatoryResult<IReadOnlyList<MercuryStockEntry>>> ListStockEntriesAsync(string enterpriseGuid, CancellationToken ct = default) => Fail<IReadOnlyList<MercuryStockEntry>>();

    /// <summary>
    /// Wraps the shared error in a completed task; no cancellation token is consulted because
    /// nothing awaits.
    /// </summary>
    private Task<RegulatoryResult<T>> Fail<T>() => Task.FromResult(RegulatoryResult<T>.Fail(Error));
}
