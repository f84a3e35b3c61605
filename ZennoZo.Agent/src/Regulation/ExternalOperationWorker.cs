using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Agent.Regulation;

/// <summary>
/// Runs the external-operation queue in rounds: each
/// <see cref="ZennoZo.Application.External.IExternalOperationSource"/> first prepares its
/// due work, then the <see cref="ExternalOperationCoordinator"/> sends what is due.
///
/// On start, documents that were being sent when the Agent stopped are recovered first,
/// so that they are looked up before any resend.
/// </summary>
public sealed class ExternalOperationWorker : BackgroundService
{
    private readonly ExternalOperationCoordinator _coordinator;
    private readonly IEnumerable<IExternalOperationSource> _sources;
    private readonly IOptionsMonitor<ExternalOperationsOptions> _options;
    private readonly IOptionsMonitor<ChestnyZnakSubmissionSettings> _chestnyZnak;
    private readonly ILogger<ExternalOperationWorker> _log;

    public ExternalOperationWorker(ExternalOperationCoordinator coordinator,
        IEnumerable<IExternalOperationSource> sources,
        IOptionsMonitor<ExternalOperationsOptions> options,
        IOptionsMonitor<ChestnyZnakSubmissionSettings> chestnyZnak,
        ILogger<ExternalOperationWorker> log)
    {
        _coordinator = coordinator;
        _sources = sources;
        _options = options;
        _chestnyZnak = chestnyZnak;
        _log = log;
    }

    // Falls back to the Honest Sign worker interval when the queue has none of its own.
    // It is re-read each round.
    private int Interval => _options.CurrentValue.WorkerIntervalSeconds ?? _chestnyZnak.CurrentValue.WorkerIntervalSeconds;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Interval is read only once before the loop. A zero or negative value at start leaves the
        // worker idle until restart.
        if (Interval <= 0)
            return;

        try
        {
            // This runs once, before the first round, so interrupted documents are marked for
            // lookup before ProcessDueAsync can resend them.
            var interrupted = await _coordinator.RecoverInterruptedAsync(ct: stoppingToken);
            if (interrupted > 0)
                _log.LogWarning("{Count} external document(s) were being sent when the Agent stopped; " +
                    "they will be looked up before any resend.", interrupted);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _log.LogError(ex, "Could not check for interrupted external documents.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Two things, in this order: first each source prepares its due work,
                // then the queue sends it.
                foreach (var source in _sources)
                    await source.PrepareDueAsync(stoppingToken);

                var sent = await _coordinator.ProcessDueAsync(ct: stoppingToken);

                // Only a round that actually called out gets reported.
                if (sent > 0)
                    _log.LogInformation("External operations: {Count} call(s) made.", sent);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogError(ex, "External-operation round failed; will try again.");
            }

            try
            {
                // Math.Max keeps the wait at least one second, since Interval is re-read here and
                // may have been changed to zero or below after the start check.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Interval)), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop quietly, without logging an error.
                break;
            }
        }
    }
}
