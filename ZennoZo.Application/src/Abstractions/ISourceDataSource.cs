/*
 * Immutable records carry warehouse tasks as read from an external source, with a header, a
 * warehouse reference, optional supplier document data and product lines keyed by source
 * identifiers.
 */
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Abstractions;

/// <summary>
/// The supplier and its document number and date default to null, so tasks without a supplier can
/// omit them.
/// </summary>
public sealed record SourceTask(
    // Внешний идентификатор во внешней учетной системе.
    string SourceId,
    string Number,
    DateTimeOffset? Date,
    WarehouseTaskType Type,
    string? SourceStatus,
    // Склад-носитель документа задания.
    SourceRef Warehouse,
    IReadOnlyList<SourceTaskLine> Lines,
    Counterparty? Supplier = null,
    string? SupplierDocumentNumber = null,
    DateOnly? SupplierDocumentDate = null);

// Легкие строки номенклатуры/склада для конкретных источников заданий.
public sealed record SourceRef(string SourceId, string Name);

/// <summary>
/// The marking and veterinary categories and the measures default to null when the source gives
/// none.
/// </summary>
public sealed record SourceTaskLine(
    SourceRef Product,
    string Gtin,
    decimal Quantity,
    string? Unit,
    string? MarkingCategory = null,
    string? VeterinaryCategory = null,
    ProductMeasures? Measures = null);
