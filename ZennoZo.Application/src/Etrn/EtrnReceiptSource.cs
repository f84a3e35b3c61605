/*
 * Builds the received-cargo description for a transport document from a finished receipt
 * acceptance. It loads the task, then that task's acceptance operation, and parses the payload of
 * the operation's first OneC step as the frozen facts. Per-product unit measures come from the
 * current ETrN settings. Each accepted line becomes a received line with places, weights, volume
 * and a condition taken from its code states, and every missing parameter is collected as a
 * problem text. Any problem means no cargo is returned; otherwise totals are summed and the
 * problem list is empty.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Состав принятого груза из приёмки — материал для товарно-сопроводительных.
/// Фактически принятое берётся из зафиксированных при завершении фактов
/// (<see cref="FrozenAcceptanceFacts"/>), весогабариты единиц — из настроек ЭТрН,
/// осадка — из состояний кодов, попавших в фиксацию. Параметры, которых система
/// не знает, возвращаются списком пробелов — документ не собирается.
/// </summary>
public sealed class EtrnReceiptSource : IEtrnReceiptSource
{
    private readonly IOperationRepository operations;
    private readonly ITaskRepository tasks;
    private readonly IEtrnSettingsStore settings;

    public EtrnReceiptSource(
        IOperationRepository operations,
        ITaskRepository tasks,
        IEtrnSettingsStore settings)
    {
        this.operations = operations;
        this.tasks = tasks;
        this.settings = settings;
    }

    public async Task<(EtrnReceivedCargo? Cargo, IReadOnlyList<string> Problems)> ReceivedAsync(
        Guid taskId, CancellationToken ct = default)
    {
        var task = await tasks.FindByIdAsync(taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            return (null, new[] { $"приёмка {taskId} не найдена" });
        }

        var operation = await operations.FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance, ct)
            .ConfigureAwait(false);
        // A missing operation, a missing OneC step or a null payload all end up here as null and
        // are reported as an unfinished acceptance.
        var frozenFacts = operation?.Steps
            .FirstOrDefault(s => s.System == ExternalSystem.OneC)?.Payload;
        if (frozenFacts is null)
        {
            return (null, new[] { $"приёмка {task.Number} ещё не завершена (нет зафиксированных фактов)" });
        }

        var facts = FrozenAcceptanceFacts.Parse(frozenFacts);
        var current = settings.Current;
        var gaps = new List<string>();
        var lines = new List<EtrnReceivedLine>();
        // Lines with nothing accepted are skipped, and ordering by LineNo keeps the output order
        // stable regardless of the order in the facts.
        foreach (var line in facts.Lines.Where(l => l.Accepted > 0).OrderBy(l => l.LineNo))
        {
            // With no matching task line, the name falls back to the line number and measures stay
            // null, so both measure gaps are reported for it.
            var taskLine = task.Lines.FirstOrDefault(l => l.LineNo == line.LineNo);
            var name = taskLine?.ProductName ?? $"строка {line.LineNo}";
            var measures = taskLine is null
                ? null
                : current.ProductMeasures.GetValueOrDefault(taskLine.ProductId);

            if (measures?.GrossKg is null)
            {
                gaps.Add($"масса брутто единицы «{name}» (Настройка → ЭТрН → весогабариты)");
            }

            if (measures?.UnitsPerPackage is null or <= 0)
            {
                gaps.Add($"единиц в грузовом месте «{name}»");
            }

            // Only the exact states DAMAGED and QUARANTINED count; codes in any other state leave
            // the line described as undamaged.
            var damaged = line.Codes.Count(c => c.State == "DAMAGED");
            var quarantine = line.Codes.Count(c => c.State == "QUARANTINED");
            var condition = damaged + quarantine is 0
                ? "Без повреждений"
                : $"Повреждено единиц: {damaged}; на карантине: {quarantine}";

            // Per-unit values scale by the accepted quantity, for example 1.5 kg gross per unit
            // and 10 accepted give 15 kg. A zero place count only appears with a gap already
            // recorded, so such a line is never returned.
            lines.Add(new EtrnReceivedLine(
                name,
                measures?.UnitsPerPackage is > 0 ? (int)Math.Ceiling(line.Accepted / measures.UnitsPerPackage.Value) : 0,
                measures?.GrossKg is null ? null : measures.GrossKg.Value * line.Accepted,
                measures?.NetKg is null ? null : measures.NetKg.Value * line.Accepted,
                measures?.VolumeM3 is null ? null : measures.VolumeM3.Value * line.Accepted,
                condition,
                taskLine?.Gtin is null ? Array.Empty<string>() : new[] { $"GTIN {taskLine.Gtin}" }));
        }

        // This happens when no line in the facts had a positive accepted quantity.
        if (lines.Count == 0)
        {
            gaps.Add($"по приёмке {task.Number} ничего не принято");
        }

        if (string.IsNullOrWhiteSpace(current.LoadingAddress))
        {
            gaps.Add("адрес склада (Настройка → ЭТрН → адрес погрузки/выгрузки)");
        }

        if (gaps.Count > 0)
        {
            // Distinct drops repeated texts, such as identical measure gaps from two lines that
            // share a product name.
            return (null, gaps.Distinct().ToList());
        }

        // «Без повреждений» ставится только когда так действительно было при приёмке;
        // иначе перечисляются строки с повреждениями и карантином.
        var cargoCondition = lines.All(l => l.Condition == "Без повреждений")
            ? "Груз принят без повреждений, упаковка не нарушена"
            : string.Join("; ", lines.Where(l => l.Condition != "Без повреждений")
                .Select(l => $"{l.Name}: {l.Condition}"));

        // Every line has a gross weight here, because a null one would have returned at the gap
        // check. Net and volume totals become null when any line lacks them, instead of a partial
        // sum.
        return (new EtrnReceivedCargo(
            facts.OccurredAt,
            // В фиксации приёмки отдельного времени исполнения нет: все даты — момент приёмки.
            facts.OccurredAt,
            facts.OccurredAt,
            current.LoadingAddress.Trim(),
            lines.Sum(l => l.Places),
            lines.Sum(l => l.GrossKg!.Value),
            lines.All(l => l.NetKg is not null) ? lines.Sum(l => l.NetKg!.Value) : null,
            lines.All(l => l.VolumeM3 is not null) ? lines.Sum(l => l.VolumeM3!.Value) : null,
            cargoCondition,
            lines,
            null), Array.Empty<string>());
    }
}
