using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ZennoZo.Application.Abstractions;

namespace ZennoZo.Application.OneC;

/// <summary>
/// Проверка возможностей 1С с кэшем, раздающим одни ответы всем вызывающим. Запрос доходит до 1С
/// только когда кэш протух или обновление запрошено явно.
/// </summary>
public sealed class OneCIntegration
{
    /// <summary>Сколько храним успешный ответ.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);

    /// <summary>Сколько храним неудачу. Коротко, иначе после первой же недоступности 1С статус замораживается на пять минут.</summary>
    private static readonly TimeSpan FailureCacheFor = TimeSpan.FromSeconds(30);

    private IZennoZo1CAdapter _adapter;
    private IClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private OneCIntegrationStatus? _last;

    public OneCIntegration(IZennoZo1CAdapter adapter, IClock clock)
    {
        _adapter = adapter;
        _clock = clock;
    }

    /// <summary>Адаптер, у которого спрашиваем. Нужен тем, кто пишет: им нужна сама связь, а не только возможности.</summary>
    public IZennoZo1CAdapter Adapter => _adapter;

    /// <summary>
    /// Актуальный статус. <paramref name="refresh"/> = запросить у 1С мимо кэша.
    /// Недоступная 1С не исключение: без нее работают локальные функции, и это нормальный ответ.
    /// </summary>
    public async Task<OneCIntegrationStatus> CheckAsync(bool refresh = false, CancellationToken ct = default)
    {
        // Lock-free fast path; reads of _last race with writers, but a stale-but-fresh status is
        // still an acceptable answer.
        if (!refresh && Fresh(_last) is { } cached)
        {
            return cached;
        }

        // One check at a time, so concurrent callers with a stale cache produce a single request
        // to 1C.
        await _gate.WaitAsync(ct);
        try
        {
            // Пока ждали гейт, статус мог обновить другой вызов.
            if (!refresh && Fresh(_last) is { } waited)
            {
                return waited;
            }

            var started = Stopwatch.StartNew();
            OneCIntegrationStatus status;
            try
            {
                var capabilities = await _adapter.GetCapabilitiesAsync(ct);
                status = new OneCIntegrationStatus(_adapter.Id, true, capabilities, null, _clock.UtcNow, started.ElapsedMilliseconds);
            }
            catch (OneCUnavailableException ex)
            {
                status = new OneCIntegrationStatus(_adapter.Id, false, null, ex.Message, _clock.UtcNow, started.ElapsedMilliseconds);
            }

            // Failures are cached too, but Fresh gives them only the 30-second lifetime.
            _last = status;
            return status;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Сбросить кэш без проверки: адаптер заменили на другую конфигурацию. Иначе до пяти минут отдаются
    /// возможности прежней 1С.
    /// </summary>
    public void Invalidate()
    {
        // The next CheckAsync goes to 1C even without refresh, since Fresh returns null for a null
        // status.
        _last = null;
    }

    /// <summary>Последний уже полученный статус без похода в 1С. <c>null</c>, пока никто не проверял.</summary>
    public OneCIntegrationStatus? Last => _last;

    /// <summary>
    /// Возможности 1С из (кэшированного) статуса. <c>null</c>, когда 1С недоступна.
    /// </summary>
    public async Task<OneCCapabilities?> CapabilitiesAsync(CancellationToken ct = default)
    {
        return (await CheckAsync(ct: ct)).Capabilities;
    }

    private OneCIntegrationStatus? Fresh(OneCIntegrationStatus? status)
    {
        if (status is null)
        {
            return null;
        }

        // Example: a failure checked at 12:00:00 is reused until 12:00:30; a success until
        // 12:05:00. Exactly at the limit the status counts as stale.
        return _clock.UtcNow - status.CheckedAt < (status.Reachable ? CacheFor : FailureCacheFor) ? status : null;
    }
}
