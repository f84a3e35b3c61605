using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Tasks;
using ZennoZo.Licensing;

namespace ZennoZo.Application.Tasks;

/// <summary>
/// Materializes warehouse-task documents from a backend into the server model.
/// Product measures from the 1C master data are mirrored through
/// <see cref="IOneCMasterDataRepository"/>, together with the task supplier counterparty.
/// </summary>
public sealed class TaskImportService
{
    private readonly IWarehouseTaskSource _source;
    private readonly ITaskRepository _tasks;
    private readonly IProductRepository _products;
    private readonly ILocationRepository _locations;
    private readonly RegulatoryProfileService _regulation;
    private readonly IClock _clock;
    private readonly ChestnyZnakProfileSync? _chestnyZnak;
    private readonly IOneCMasterDataRepository? _masterData;
    private readonly IEntitlements? _entitlements;

    /// <summary>
    /// Status of a task that is still open for picking.
    /// </summary>
    public const string OpenStatus = "OPEN";

    public TaskImportService(
        IWarehouseTaskSource source,
        ITaskRepository tasks,
        IProductRepository products,
        ILocationRepository locations,
        RegulatoryProfileService regulation,
        IClock clock,
        ChestnyZnakProfileSync? chestnyZnak = null,
        IOneCMasterDataRepository? masterData = null,
        IEntitlements? entitlements = null)
    {
        _source = source;
        _tasks = tasks;
        _products = products;
        _locations = locations;
        _regulation = regulation;
        _clock = clock;
        _chestnyZnak = chestnyZnak;
        _masterData = masterData;
        _entitlements = entitlements;
    }

    /// <summary>
    /// Imports the open tasks of the source: a new document becomes a ready task, a changed one
    /// replaces the lines of a task not yet started, a started one is counted as locked. A task of
    /// a warehouse beyond the licensed count is not imported (Blocked). A document that fails is
    /// reported in Errors and the rest are still imported; an unreachable source throws
    /// <see cref="TaskSourceUnavailableException"/>.
    /// </summary>
    public async Task<ImportResult> ImportAsync(CancellationToken ct = default)
    {
        _entitlements?.EnsureNewWork(LicenseGate.ImportTasks);
        var documents = await _source.GetOpenTasksAsync(ct);
        var warehouses = await WarehouseKeysAsync(ct);
        int created = 0, updated = 0, unchanged = 0, locked = 0, blocked = 0;
        var errors = new List<string>();
        foreach (var doc in documents)
        {
            try
            {
                var key = doc.Warehouse.SourceId ?? "name:" + doc.Warehouse.Name;
                if (_entitlements is not null && !_entitlements.CanUseWarehouse(key, warehouses))
                {
                    blocked++;
                    continue;
                }

                var warehouse = await EnsureWarehouseAsync(doc.Warehouse, ct);
                if (!warehouses.Contains(key, StringComparer.OrdinalIgnoreCase)) warehouses.Add(key);
                var lines = await BuildLinesAsync(doc, ct);
                var task = await _tasks.FindBySourceIdAsync(doc.SourceId, ct);
                if (task is null)
                {
                    task = WarehouseTask.Create(Guid.NewGuid(), doc.SourceId, doc.Number, doc.Type, doc.Date,
                        warehouse.Id, warehouse.Name, lines, _clock.UtcNow);
                    task.MarkReady();
                    await _tasks.SaveAsync(task, ct);
                    created++;
                }
                else if (SameLines(task, lines))
                {
                    unchanged++;
                }
                else if (task.Status is WarehouseTaskStatus.New or WarehouseTaskStatus.Ready)
                {
                    task.ReplaceLines(lines);
                    await _tasks.SaveAsync(task, ct);
                    updated++;
                }
                else
                {
                    locked++;
                }

                await RecordSupplierAsync(task.Id, doc, ct);
            }
            catch (Exception ex) when (ex is DomainException or OneCNotSupportedException)
            {
                errors.Add($"{doc.Number}: {ex.Message}");
            }
        }

        return new ImportResult(created, updated, unchanged, locked, errors, blocked);
    }

    /// <summary>
    /// Only root warehouses are listed. One without a 1C id is keyed as "id:" plus its own id, so
    /// every entry in the list is non-null.
    /// </summary>
    private async Task<List<string>> WarehouseKeysAsync(CancellationToken ct)
        => (await _locations.ListAsync(ct))
            .Where(l => l.Kind == LocationKind.Warehouse && l.ParentId is null)
            .Select(l => l.OneCId ?? $"id:{l.Id}")
            .ToList();

    private async Task<Location> EnsureWarehouseAsync(SourceRef warehouse, CancellationToken ct)
    {
        // A warehouse without a source id is keyed by its name, so renaming it in the backend
        // yields a new warehouse instead of a rename.
        var key = warehouse.SourceId ?? "name:" + warehouse.Name;
        var existing = await _locations.FindByOneCIdAsync(key, ct);
        if (existing is null)
        {
            existing = Location.Root(Guid.NewGuid(), LocationKind.Warehouse, CodeFrom(warehouse.Name), warehouse.Name, key);
            await _locations.UpsertAsync(existing, ct);
        }
        else if (existing.Name != warehouse.Name)
        {
            existing.Rename(warehouse.Name);
            await _locations.UpsertAsync(existing, ct);
        }

        return existing;
    }

    /// <summary>
    /// Builds the line specs from the document lines; each line's mode comes from the
    /// regulation profile effective at the document date (or now, when the document has none).
    /// </summary>
    private async Task<IReadOnlyList<TaskLineSpec>> BuildLinesAsync(SourceTask doc, CancellationToken ct)
    {
        var operation = RegulatedOperations.From(doc.Type);
        // A document without a date is resolved against the regulation in force now, so its modes
        // may differ between imports.
        var at = doc.Date ?? _clock.UtcNow;
        var lines = new List<TaskLineSpec>(doc.Lines.Count);
        for (var i = 0; i < doc.Lines.Count; i++)
        {
            var src = doc.Lines[i];
            var product = await MirrorProductAsync(src, ct);
            // The product is mirrored before the regulation is resolved, so resolution sees the
            // product's categories and recorded 1C profile from this line.
            var regulation = await _regulation.ResolveAsync(product, operation, at, ct);
            lines.Add(new TaskLineSpec(
                i + 1, product.Id, product.Name, product.Gtin, product.Unit, src.Quantity,
                regulation.ReconciliationMode));
        }

        return lines;
    }

    /// <summary>
    /// Mirrors a 1C task line into the product master data: the product row, its measures
    /// (when carried) and its applicable-profile chain. Absent measures never erase previously
    /// recorded ones (see <see cref="IOneCMasterDataRepository.SetProductMeasuresAsync"/>).
    /// </summary>
    public async Task<ZennoZo.Domain.Catalog.Product> MirrorProductAsync(
        SourceTaskLine src, CancellationToken ct = default)
    {
        var product = await EnsureProductAsync(src, ct);
        if (_masterData is not null && src.Measures is not null)
        {
            // Measures are written only when the line carries them; a line without measures leaves
            // the stored ones as they are.
            await _masterData.SetProductMeasuresAsync(product.Id, src.Measures, "1c", ct);
        }
        // The 1C profile is recorded even when no master-data repository is configured.
        await _regulation.RecordOneCAsync(product, ct);
        if (_chestnyZnak is not null)
        {
            await _chestnyZnak.EnsureFreshAsync(product, ct);
        }

        return product;
    }

    /// <summary>Mirrors the task's supplier counterparty and links it to the task.</summary>
    private async Task RecordSupplierAsync(Guid taskId, SourceTask doc, CancellationToken ct)
    {
        // Nothing is recorded unless both the master-data repository and a supplier are present.
        if (_masterData is null || doc.Supplier is not { } supplier)
        {
            return;
        }

        // The counterparty is upserted before the link so that the task supplier refers to an
        // existing row.
        await _masterData.UpsertCounterpartyAsync(supplier, ct);
        await _masterData.SetTaskSupplierAsync(
            taskId, new TaskSupplier(supplier, doc.SupplierDocumentNumber, doc.SupplierDocumentDate), ct);
    }

    /// <summary>
    /// A product is matched by its external 1C id first, then by normalized GTIN. A matched
    /// product without an id is linked to the line's 1C id via <see cref="Product.LinkOneCId"/>.
    /// </summary>
    private async Task<Product> EnsureProductAsync(SourceTaskLine src, CancellationToken ct)
    {
        Product? product = null;
        if (src.Product.SourceId is { } oneCId)
        {
            product = await _products.FindByOneCIdAsync(oneCId, ct);
        }

        // GTIN lookup is a fallback used only when the 1C id is missing or finds nothing, and only
        // for a GTIN that normalizes.
        if (product is null && Gtin.TryNormalize(src.Gtin, out var gtin))
        {
            product = await _products.FindByGtinAsync(gtin, ct);
        }

        if (product is null)
        {
            // The default unit applies at creation only; an edit without a unit or
            // category keeps the stored values.
            product = new Product(
                Guid.NewGuid(), src.Product.SourceId, src.Product.Name, src.Gtin, src.Unit ?? "шт",
                src.MarkingCategory, src.VeterinaryCategory);
        }
        else
        {
            // An existing 1C id is never replaced; a link is added only to a product that has
            // none.
            if (product.OneCId is null && src.Product.SourceId is { } sourceId)
            {
                product.LinkOneCId(sourceId);
            }

            // Name and GTIN are always overwritten from the line, while unit and categories keep
            // their stored values when the line omits them.
            product.Update(
                src.Product.Name, src.Gtin, src.Unit ?? product.Unit,
                src.MarkingCategory ?? product.MarkingCategory,
                src.VeterinaryCategory ?? product.VeterinaryCategory);
        }

        await _products.UpsertAsync(product, ct);
        return product;
    }

    /// <summary>
    /// Lines are compared pairwise by position, so the same lines in a different order count as a
    /// change. The unit is not compared, so a change of unit alone is not detected here.
    /// </summary>
    private static bool SameLines(
        WarehouseTask task,
        IReadOnlyList<TaskLineSpec> lines)
        => task.Lines.Count == lines.Count &&
            task.Lines.Zip(lines).All(p =>
                p.First.ProductId == p.Second.ProductId &&
                p.First.ExpectedQuantity == p.Second.ExpectedQuantity &&
                p.First.Mode == p.Second.Mode &&
                p.First.ProductName == p.Second.ProductName &&
                p.First.Gtin == p.Second.Gtin);

    /// <summary>
    /// Builds a location code from the warehouse name: letters and digits only, at most 16,
    /// upper-cased. "Main store #2" gives "MAINSTORE2"; a name with no letters or digits falls back
    /// to "WH".
    /// </summary>
    private static string CodeFrom(string name)
    {
        var cleaned = new string(name.Where(char.IsLetterOrDigit).Take(16).ToArray()).ToUpperInvariant();
        return cleaned.Length > 0 ? cleaned : "WH";
    }
}
