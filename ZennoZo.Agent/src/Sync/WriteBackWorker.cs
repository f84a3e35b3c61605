/*
 * Background loop that sends due 1С write-back operations through WriteBackService. On start it
 * first asks the service to recover interrupted steps, then repeats SendDueAsync rounds with a
 * pause between them. The pause length comes from the external-operations options, falls back to
 * the Честный ЗНАК submission setting, and is re-read every round.
 */
using Microsoft.Extensions.Options;
using ZennoZo.Agent.Regulation;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Sync;

namespace ZennoZo.Agent.Sync;

/// <summary>
/// Выгрузка приёмки и размещения в 1С: при старте — прерванные шаги, затем по кругу всё, чему
/// пришёл срок, с тем же интервалом, что у очереди внешних операций.
/// </summary>
public sealed class WriteBackWorker(WriteBackService writeBack,
    IOptionsMonitor<ExternalOperationsOptions> options,
    IOptionsMonitor<ChestnyZnakSubmissionSettings> chestnyZnak,
    ILogger<WriteBackWorker> log) : BackgroundService
{
    /// <summary>
    /// A null in the external-operations options means the Честный ЗНАК value is used; both come
    /// through IOptionsMonitor, so edits apply to the next pause.
    /// </summary>
    private int Interval => options.CurrentValue.WorkerIntervalSeconds ?? chestnyZnak.CurrentValue.WorkerIntervalSeconds;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A non-positive interval at start disables the worker for the host's lifetime; a later
        // change does not restart it.
        if (Interval <= 0) return;
        // A recovery failure is only logged, so the send loop still starts; exceptions raised once
        // stopping is requested are not caught and end the method.
        try
        {
            var interrupted = await writeBack.RecoverInterruptedAsync(stoppingToken);
            if (interrupted > 0)
                log.LogWarning("{Count} 1С write-back step(s) were interrupted; they will be sent again.", interrupted);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            log.LogError(ex, "Could not recover interrupted 1С write-back steps.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var sent = await writeBack.SendDueAsync(stoppingToken);
                if (sent > 0) log.LogInformation("1С write-back: {Count} operation(s) sent.", sent);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // A failed round is logged and the next round runs after the usual pause.
                log.LogError(ex, "1С write-back round failed; will try again.");
            }

            try
            {
                // Math.Max keeps at least a one-second pause when the interval is lowered to zero
                // or below while running.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Interval)), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the pause ends the loop without an error.
                break;
            }
        }
    }
}
