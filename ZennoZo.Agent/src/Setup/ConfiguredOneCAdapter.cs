using System.Net.Http.Headers;
using System.Text;
using ZennoZo.Adapters.OneC;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Agent.Setup;

/// <summary>
/// Адаптер 1С, чей адрес задаётся в НАСТРОЙКЕ, а не в коде сборки. Клиент собирается
/// лениво и по отпечатку настройки: сменилась настройка — пересоздан клиент, иначе в нём
/// остался бы прежний базовый адрес и пакет ушёл бы не туда, куда настроено.
/// </summary>
/// <remarks>
/// Пока настройка пуста, адаптер ЕСТЬ: вызов кидает
/// <see cref="OneCUnavailableException"/> с понятной причиной. Регистрировать адаптер
/// только «когда настроено» значило бы не зарегистрировать его никогда — для «ещё не
/// настроено» нет отдельного состояния, есть пустая настройка.
/// </remarks>
public sealed class ConfiguredOneCAdapter(SetupService setup, IHttpClientFactory http)
    : IZennoZo1CAdapter
{
    public const string NotConfigured =
        "1С не настроена: укажите адрес публикации в «Мастер настройки → 1С».";

    private readonly object _lock = new();
    private Built? _built;

    /// <summary>
    /// This never throws for a missing or invalid setting. Without a client, Id is the mode name.
    /// </summary>
    public string Id => Current().Id;

    /// <summary>
    /// Проверенный адрес публикации: абсолютный адрес http или https.
    /// </summary>
    public static bool TryBaseUri(string baseUrl, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(baseUrl)) return false;
        // Корень публикации должен заканчиваться на «/», иначе HttpClient берёт last
        // segment за «файл» и отрезает его: «http://host/app/odata/standard.odata».
        var trimmed = baseUrl.Trim();
        if (!trimmed.EndsWith('/')) trimmed += '/';
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            return false;
        uri = parsed;
        return true;
    }

    private Built Current()
    {
        var fingerprint = setup.OneCFingerprint();
        // The fingerprint is re-read on every call, so a changed setting rebuilds the client on
        // the next call. The fast path reads the cached build without taking the lock.
        var ready = Volatile.Read(ref _built);
        if (ready?.Fingerprint == fingerprint) return ready;

        lock (_lock)
        {
            // Check again under the lock: another thread may already have built for this same
            // fingerprint.
            if (_built?.Fingerprint == fingerprint) return _built;

            var config = setup.OneC;
            // An empty mode falls back to Generic1C. The mode is kept as Id even when no client is
            // built.
            var mode = string.IsNullOrWhiteSpace(config.Adapter) ? "Generic1C" : config.Adapter.Trim();
            Built built;
            if (!TryBaseUri(config.BaseUrl, out var uri))
                built = new Built(fingerprint, null, NotConfigured, mode);
            else
            {
                try
                {
                    var client = http.CreateClient("OneC");
                    client.BaseAddress = uri;
                    client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 30);
                    if (!string.IsNullOrEmpty(config.Username))
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.Username}:{config.Password}")));
                    var adapter = OneCAdapters.Create(mode, client);
                    built = new Built(fingerprint, adapter, null, adapter.Id);
                }
                catch (InvalidOperationException e)
                {
                    // Настройкой указан несуществующий режим — не исключение при старте, а
                    // непрочитанная 1С с понятной причиной, как «не настроена».
                    built = new Built(fingerprint, null, e.Message, mode);
                }
            }
            // Publish only a fully built record, so lock-free readers never see a half-made one.
            Volatile.Write(ref _built, built);
            return built;
        }
    }

    /// <summary>Клиент настроенной 1С или причина, почему его нет.</summary>
    private IZennoZo1CAdapter Adapter =>
        Current().Adapter ?? throw new OneCUnavailableException(Current().Problem ?? NotConfigured);

    public Task<OneCCapabilities> GetCapabilitiesAsync(CancellationToken ct = default) => Adapter.GetCapabilitiesAsync(ct);
    public Task<IReadOnlyList<OneCWarehouse>> GetWarehousesAsync(CancellationToken ct = default) => Adapter.GetWarehousesAsync(ct);
    public Task<IReadOnlyList<OneCProduct>> GetProductsAsync(CancellationToken ct = default) => Adapter.GetProductsAsync(ct);
    /// <summary>
    /// Tasks report an unconfigured 1C with TaskSourceUnavailableException, not
    /// OneCUnavailableException.
    /// </summary>
    public Task<IReadOnlyList<SourceTask>> GetTasksAsync(CancellationToken ct = default) =>
        (Current().Adapter ?? throw new TaskSourceUnavailableException(Current().Problem ?? NotConfigured))
        .GetTasksAsync(ct);
    public Task<IReadOnlyList<Counterparty>> GetCounterpartiesAsync(CancellationToken ct = default) => Adapter.GetCounterpartiesAsync(ct);
    public Task<IReadOnlyList<OneCOrder>> GetOrdersAsync(CancellationToken ct = default) => Adapter.GetOrdersAsync(ct);

    public Task<OneCSubmissionResult> SubmitAcceptanceAsync(OneCSubmission submission, CancellationToken ct = default) =>
        Submit(a => a.SubmitAcceptanceAsync(submission, ct));
    public Task<OneCSubmissionResult> SubmitPlacementAsync(OneCSubmission submission, CancellationToken ct = default) =>
        Submit(a => a.SubmitPlacementAsync(submission, ct));
    public Task<OneCSubmissionResult> SubmitPickingAsync(OneCSubmission submission, CancellationToken ct = default) =>
        Submit(a => a.SubmitPickingAsync(submission, ct));
    public Task<OneCSubmissionResult> SubmitShipmentAsync(OneCSubmission submission, CancellationToken ct = default) =>
        Submit(a => a.SubmitShipmentAsync(submission, ct));

    /// <summary>
    /// Unlike the read methods, a submission to an unconfigured 1C does not throw. It returns a
    /// Unavailable result that carries the reason.
    /// </summary>
    private Task<OneCSubmissionResult> Submit(
        Func<IZennoZo1CAdapter, Task<OneCSubmissionResult>> send)
    {
        var failure = Current().Adapter is null
            ? new OneCSubmissionResult(WriteBackOutcome.Unavailable, Message: Current().Problem ?? NotConfigured)
            : null;
        return failure is not null
            ? Task.FromResult(failure)
            : send(Adapter);
    }

    private sealed record Built(string Fingerprint, IZennoZo1CAdapter? Adapter, string? Problem, string Id);
}
