/*
 * Builds the application services over a real SQLite file in a fresh temporary directory, with the
 * clock, the task source and the write-back replaced by in-memory classes that the tests drive
 * directly. Every service is a singleton, so each Get call returns the same instances and they all
 * share one database. StartAsync migrates the schema; the bare constructor leaves the database
 * untouched for tests that lay down an older schema themselves. The helpers build on each other:
 * ImportAsync adds a task to the source and pulls it through the feed, ReceiveAsync builds on
 * that, and PutAwayAsync and BinAsync need the warehouse location that an import creates.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Pairing;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Sync;
using ZennoZo.Application.Tasks;
using ZennoZo.Application.Warehouse;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Tasks;
using ZennoZo.Infrastructure.Sqlite;

namespace ZennoZo.Tests.Sqlite;

/// <summary>
/// The application services joined over SQLite the way the agent registers them, on a database
/// in a temporary directory; 1С is a task list and a write-back outbox held here.
/// </summary>
sealed class SqliteRig : IAsyncDisposable
{
    public const string Device = "кладовщик";
    public const string MarkedGtin = "04006381333931", CountedGtin = "4601234567893";
    public const string MarkedCode = "0104006381333931" + "21AAA0001" + "\u001D" + "93ab12";

    /// <summary>
    /// The directory name is unique for each rig, so parallel tests never share a database file.
    /// DisposeAsync deletes the whole directory.
    /// </summary>
    public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "zz-sqlite-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The services read time from this clock, so tests move it forward to make retries due or
    /// codes expire.
    /// </summary>
    public readonly RigClock Clock = new();
    public readonly RigTaskSource OneCTasks = new();
    public readonly RigWriteBack OneC = new();
    public readonly SqliteDatabase Db;
    private readonly ServiceProvider _services;

    public SqliteRig()
    {
        // The constructor neither creates the directory nor migrates the schema. StartAsync does
        // the migration, and the raw-schema test creates the directory itself.
        Db = new SqliteDatabase(Path.Combine(DataDirectory, "zennozo.db"));
        var s = new ServiceCollection();
        s.AddSingleton(Db);
        s.AddSingleton<IClock>(Clock);
        s.AddSingleton<IWarehouseTaskSource>(OneCTasks);
        s.AddSingleton<IOneCWriteBack>(OneC);
        s.AddSingleton<ILocationSuggestionPolicy, DefaultLocationSuggestionPolicy>();
        s.AddSingleton<IAuditLog, SqliteAuditLog>();
        s.AddSingleton<IUnitOfWork, SqliteUnitOfWork>();
        s.AddSingleton<ILocationRepository, SqliteLocationRepository>();
        s.AddSingleton<IDeviceRepository, SqliteDeviceRepository>();
        s.AddSingleton<IProductRepository, SqliteProductRepository>();
        s.AddSingleton<ITaskRepository, SqliteTaskRepository>();
        s.AddSingleton<IStockRepository, SqliteStockRepository>();
        s.AddSingleton<IOperationRepository, SqliteOperationRepository>();
        s.AddSingleton<IShipmentRepository, SqliteShipmentRepository>();
        s.AddSingleton<IPutAwayRepository, SqlitePutAwayRepository>();
        s.AddSingleton<IRegulatoryProfileRepository, SqliteRegulatoryProfileRepository>();
        // These services are registered by their concrete type, so tests resolve them as
        // Get<ReceivingService>() and so on.
        foreach (var service in new[] { typeof(RegulatoryProfileService), typeof(TaskImportService), typeof(TaskFeedService),
                     typeof(StockService), typeof(WriteBackService), typeof(ReceivingService), typeof(PutAwayService),
                     typeof(LocationService), typeof(OutboundService), typeof(PairingService) })
            s.AddSingleton(service);
        _services = s.BuildServiceProvider();
    }

    /// <summary>
    /// Migrates the schema before returning, so the helpers can be used right away.
    /// </summary>
    public static async Task<SqliteRig> StartAsync()
    {
        var rig = new SqliteRig();
        await rig.Db.MigrateAsync();
        return rig;
    }

    /// <summary>
    /// Resolves from the shared singleton provider. GetRequiredService throws if T is not
    /// registered, which is why the settings repositories in StorageTests are built by hand.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// A 1С receipt of one marked unit and ten counted ones, imported and counted as 12: finished,
    /// its excess accepted, confirmed; returns the task id.
    /// </summary>
    public async Task<Guid> ReceiveAsync()
    {
        var task = await ImportAsync("1c-receipt-1",
            new SourceTaskLine(new SourceRef("p-cheese", "Сыр"), MarkedGtin, 1, "шт", MarkingCategory: "milk"),
            new SourceTaskLine(new SourceRef("p-milk", "Молоко"), CountedGtin, 10, "шт"));
        var receiving = Get<ReceivingService>();
        var device = Guid.NewGuid();
        await receiving.StartAsync(task.Id, device);
        await receiving.ScanAsync(task.Id, Guid.NewGuid(), MarkedCode, device, null, null);
        await receiving.CountAsync(task.Id, Guid.NewGuid(), 2, 12, device, null);
        var finished = await receiving.FinishAsync(task.Id, Device);
        var excess = Assert.Single(finished.Task.Discrepancies);
        // The excess must be accepted before ConfirmAfterReviewAsync can confirm the task.
        await receiving.ResolveDiscrepancyAsync(task.Id, excess.Id, DiscrepancyResolution.Accepted, "старший", null);
        await receiving.ConfirmAfterReviewAsync(task.Id, "старший");
        return task.Id;
    }

    /// <summary>A 1С receipt of the main warehouse, imported through the task feed.</summary>
    public async Task<WarehouseTask> ImportAsync(string sourceId, params SourceTaskLine[] lines)
    {
        // The document number comes from the list's size before the add, so the first import is
        // ПТ-0 and the next is ПТ-1.
        OneCTasks.Open.Add(new SourceTask(sourceId, "ПТ-" + OneCTasks.Open.Count, Clock.UtcNow, WarehouseTaskType.Receiving, "open",
            new SourceRef("wh-1", "Основной склад"), lines));
        // forceImport makes the feed pull from the source now. Single throws unless exactly one
        // task has this source id, so a source id must not be reused within one rig.
        return (await Get<TaskFeedService>().GetActiveAsync(forceImport: true)).Tasks.Single(t => t.SourceId == sourceId);
    }

    /// <summary>Places every line of the receipt's put-away into a new bin A-1.</summary>
    public async Task<Location> PutAwayAsync(Guid taskId)
    {
        var bin = await BinAsync("A-1");
        var putAways = Get<PutAwayService>();
        // Each line goes wholly into the bin. The marked line carries the single marked code, and
        // counted lines carry no codes.
        foreach (var line in (await putAways.GetAsync(taskId)).Lines)
            await putAways.ConfirmAsync(taskId, Guid.NewGuid(), line.LineNo, bin.Code, line.Quantity, Guid.NewGuid(), Device,
                line.Spec.MarkedCodes is null ? null : [MarkedCode]);
        return bin;
    }

    /// <summary>A storage bin inside the imported warehouse.</summary>
    public async Task<Location> BinAsync(string code)
    {
        // Single requires exactly one warehouse location, and that location exists only after a
        // task has been imported.
        var warehouse = (await Get<ILocationRepository>().ListAsync()).Single(l => l.Kind == LocationKind.Warehouse);
        return await Get<LocationService>().CreateAsync(warehouse.Id, LocationKind.Bin, code, "Ячейка " + code, LocationPurpose.Storage);
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        // Pooled connections keep the database file open. Clearing them after the provider is
        // disposed lets the directory be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(DataDirectory, recursive: true);
    }
}

sealed class RigClock : IClock
{
    /// <summary>
    /// A public field, not a property, so tests can write Clock.Now += … directly.
    /// </summary>
    public DateTimeOffset Now = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
    public DateTimeOffset UtcNow => Now;
}

/// <summary>1С's open tasks as the test sets them.</summary>
sealed class RigTaskSource : IWarehouseTaskSource
{
    public readonly List<SourceTask> Open = [];
    /// <summary>
    /// Returns a copy, so a list already handed out does not change when tasks are added later.
    /// </summary>
    public Task<IReadOnlyList<SourceTask>> GetOpenTasksAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SourceTask>>(Open.ToList());
}

/// <summary>1С receiving write-back packages: records them, or answers the next send with <see cref="Next"/>.</summary>
sealed class RigWriteBack : IOneCWriteBack
{
    public readonly List<(string TaskSourceId, string Payload)> Received = [];
    public WriteBackOutcome? Next;

    public Task<WriteBackResult> SendAsync(string taskSourceId, string payload, CancellationToken ct = default)
    {
        // Next answers one send only and is then cleared. The failed package is never added to
        // Received, so Received holds only accepted packages.
        if (Next is { } outcome)
        {
            Next = null;
            return Task.FromResult(new WriteBackResult(outcome, Message: "1С не приняла"));
        }
        Received.Add((taskSourceId, payload));
        return Task.FromResult(new WriteBackResult(WriteBackOutcome.Recorded, "ПТ-1", true));
    }
}
