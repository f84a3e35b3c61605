using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;

namespace ZennoZo.Application.Tasks;

/// <summary>Active task feed with a freshness window, so scanning does not re-import on every screen.</summary>
public sealed class TaskFeedService
{
    public static readonly TimeSpan MinImportInterval = TimeSpan.FromSeconds(15);

    private readonly TaskImportService _importer;
    private readonly ITaskRepository _tasks;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset? _lastAttemptAt;
    private DateTimeOffset? _lastSuccessAt;
    private string? _lastError;
    private bool _sourceAvailable = true;

    public TaskFeedService(TaskImportService importer, ITaskRepository tasks, IClock clock)
    {
        _importer = importer;
        _tasks = tasks;
        _clock = clock;
    }

    /// <summary>
    /// Imports first (unless the last attempt is recent and no import is forced, or while another
    /// import runs), then reports the freshness the UI must reconcile against. A failed import never
    /// masks the cache: the cached list is still served, flagged as stale.
    /// </summary>
    public async Task<TaskFeed> GetActiveAsync(bool forceImport = false, CancellationToken ct = default)
    {
        await RefreshAsync(forceImport, ct);
        var tasks = await _tasks.ListActiveAsync(true, ct);
        return new TaskFeed(tasks, _sourceAvailable, _lastSuccessAt, _lastError);
    }

    private async Task RefreshAsync(bool force, CancellationToken ct)
    {
        // The window counts from the last attempt, not the last success, so a failing source is
        // retried at most every fifteen seconds unless forced.
        if (!force && _lastAttemptAt is { } last && _clock.UtcNow - last < MinImportInterval) return;
        // A zero timeout makes a concurrent caller skip the import and serve the cache instead of
        // waiting.
        if (!await _gate.WaitAsync(0, ct)) return; // another import is already running
        try
        {
            // Stamped before the import so a slow or failing import still holds back the next
            // attempt.
            _lastAttemptAt = _clock.UtcNow;
            var stats = await _importer.ImportAsync(ct);
            _lastSuccessAt = _clock.UtcNow;
            _sourceAvailable = true;
            // A completed import with per-item errors still counts as a success and keeps the
            // source available; only the error text is kept.
            _lastError = stats.Errors.Count > 0 ? string.Join("; ", stats.Errors) : null;
        }
        catch (TaskSourceUnavailableException ex)
        {
            _sourceAvailable = false;
            _lastError = ex.Message;
        }
        finally
        {
            _gate.Release();
        }
    }
}
