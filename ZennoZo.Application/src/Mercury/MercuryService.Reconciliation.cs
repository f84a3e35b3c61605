using System.Text.Json;
using ZennoZo.Application.External;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// ФГИС «Меркурий» сервиса. Вход — задание на приёмку; исход — сверка вета
/// с журналом приёмки и обработка (переток) партии.
/// </summary>
public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    // ------------------------------------------------------------ READ

    /// <summary>
    /// Контекст приёмки задания для «Меркурия»: строки из снимка приёмки,
    /// продавец задания и объём по входящим ВСД.
    /// </summary>
    /// <remarks>
    /// Позиции берём из снимка приёмки задания, который 1С прислал при
    /// создании задания. Берутся только строки из набора mercuryLines.
    /// </remarks>
    public async Task<MercuryReceiptContext?> BuildReceiptContextAsync(
        IReadOnlySet<int> mercuryLines,
        WarehouseTask task,
        Guid? exclude,
        IReadOnlyList<MercuryIncomingDocument> incoming,
        IReadOnlyDictionary<Guid, MercuryProductLink> links,
        CancellationToken ct)
    {
        var op = await _operations.FindByTaskAsync(task.Id, OperationKind.ReceiptAcceptance, ct);
        var frozenJson = op?.Steps.FirstOrDefault(s => s.System == ExternalSystem.OneC)?.Payload;
        // Without the 1С step payload of the receipt operation there is no acceptance snapshot, so
        // no context is built.
        if (frozenJson is null) return null;

        var frozen = FrozenAcceptanceFacts.Parse(frozenJson);

        // Продавец — из поставщика задания в 1С; имя, номер и недостающий
        // ИНН — из первого документа ЭДО этого задания.
        string? sellerInn = null;
        if (_masterData is not null)
        {
            var supplier = await _masterData.FindTaskSupplierAsync(task.Id, ct);
            sellerInn = supplier?.Counterparty.Inn;
        }

        string? sellerName = null;
        string? number = null;
        if (_edo is not null)
        {
            var edoDocument =
                (await _edo.ListAsync(task.Id, 20, ct)).FirstOrDefault();
            if (edoDocument is not null)
            {
                // The supplier's ИНН from 1С takes precedence; the document's ИНН only fills a
                // gap. Name and number always come from the document.
                sellerInn ??= edoDocument.Document.Seller.Inn;
                sellerName = edoDocument.Document.Seller.Name;
                number = edoDocument.Document.Number;
            }
        }

        // Строки — как в снимке приёмки (тем же номером), объём — из ВСД.
        var lines = new List<MercuryReceiptLine>();
        // Lines keep the snapshot's line number, so results map back to acceptance lines.
        foreach (var line in frozen.Lines.Where(l => mercuryLines.Contains(l.LineNo)))
        {
            var taskLine = task.Lines.FirstOrDefault(l => l.ProductId == line.ProductId);
            // Snapshot lines whose product is no longer on the task are skipped.
            if (taskLine is null) continue;

            // Certificates are matched to a line by product name, case-insensitively, so every
            // incoming document with that name but the excluded one adds to this line. An accepted volume, when set,
            // replaces the document's own volume.
            var certifiedVolume = incoming
                .Where(d => d.Id != exclude && string.Equals(d.Document.ProductName, taskLine.ProductName, StringComparison.OrdinalIgnoreCase))
                .Sum(d => d.AcceptedVolume ?? d.Document.Volume);
            links.TryGetValue(taskLine.ProductId, out var link);
            var perUnit = link?.VolumePerUnit;
            lines.Add(new MercuryReceiptLine(
                line.LineNo, taskLine.ProductId, taskLine.ProductName, taskLine.Gtin, taskLine.Unit,
                line.Accepted,
                perUnit is > 0m ? certifiedVolume / perUnit.Value : certifiedVolume,
                link?.ProductItemGuid, link?.SubProductGuid, perUnit));
        }

        return new MercuryReceiptContext(
            task.Id,
            task.Number,
            sellerInn,
            sellerName,
            _settings.Current.EnterpriseGuids,
            lines,
            number);
    }

    /// <summary>
    /// Сверка складских записей «Меркурия» с нашими партиями: остатки по всем
    /// площадкам, ожидаемые записи по привязкам партий и сопоставление. Пишет
    /// прогон в историю и запись в аудит.
    /// </summary>
    public async Task<MercuryReconciliationRun> ReconcileAsync(string? actor, CancellationToken ct = default)
    {
        var settings = _settings.Current;
        var runGuid = Guid.NewGuid();

        // Runs that cannot start are still recorded through FinishAsync with the reason, but only
        // completed runs write an audit entry.
        if (!Configured)
            return await FinishAsync(new MercuryReconciliationRun(
                runGuid, _clock.UtcNow, actor, Array.Empty<MercuryReconciliationItem>(),
                "Меркурий не подключён."), ct);
        if (!Licensed)
            return await FinishAsync(new MercuryReconciliationRun(
                runGuid, _clock.UtcNow, actor, Array.Empty<MercuryReconciliationItem>(),
                "Модуль «Меркурий» не входит в лицензию — сверка ждёт лицензии."), ct);

        var stock = new List<MercuryStockEntry>();
        foreach (var enterprise in settings.EnterpriseGuids)
        {
            var fetched = await _adapter.ListStockEntriesAsync(enterprise, ct);
            // One failing site aborts the whole run with an empty result rather than comparing a
            // partial stock list.
            if (!fetched.Succeeded)
                return await FinishAsync(new MercuryReconciliationRun(
                    runGuid, _clock.UtcNow, actor, Array.Empty<MercuryReconciliationItem>(),
                    $"Меркурий не ответил: {fetched.Error!.Message}"), ct);
            stock.AddRange(fetched.Value!);
        }

        var links = await _repository.ListLinksAsync(ct);
        var allocations = await _repository.ListAllocationsAsync(null, null, ct);
        var ours = new List<MercuryExpectedEntry>();
        foreach (var link in links)
        {
            var entry = await _repository.CurrentStockEntryAsync(link.StockEntryGuid, ct);
            // Linked entries that are gone, or that sit at a site outside the configured ones, are
            // left out, so sites not being fetched produce no expected entries.
            if (entry is null || !settings.EnterpriseGuids.Contains(entry.EnterpriseGuid, StringComparer.OrdinalIgnoreCase))
                continue;
            var hasAllocations = allocations.Any(a => a.MercuryStockEntryGuid.Equals(entry.StockEntryGuid, StringComparison.OrdinalIgnoreCase));
            ours.Add(new MercuryExpectedEntry(
                entry.StockEntryGuid,
                entry.StockEntryUuid,
                entry.Status == MercuryStockEntryStatus.Active ? entry.Quantity : 0,
                entry.Unit,
                link.LotId,
                hasAllocations));
        }

        // The full set of linked entry guids is passed separately from the filtered expected list,
        // so the comparison can still tell linked entries from entries with no link at all.
        var items = MercuryReconciler.Compare(ours, stock,
            links.Select(l => l.StockEntryGuid).ToHashSet(StringComparer.OrdinalIgnoreCase));

        var run = await FinishAsync(new MercuryReconciliationRun(
            runGuid, _clock.UtcNow, actor, items), ct);
        await AuditAsync("mercury.reconciliation",
            new
            {
                actor,
                items = items.Count,
                byState = items.GroupBy(i => i.State.ToString())
                    .ToDictionary(g => g.Key, g => g.Count())
            });
        return run;
    }

    /// <summary>Every run, started or not, is kept in the reconciliation history.</summary>
    private async Task<MercuryReconciliationRun> FinishAsync(MercuryReconciliationRun run, CancellationToken ct)
    {
        await _repository.InsertReconciliationAsync(run, ct);
        return run;
    }
}
