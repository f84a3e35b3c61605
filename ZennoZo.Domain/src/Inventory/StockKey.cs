using System.Globalization;

namespace ZennoZo.Domain.Inventory;

/// <summary>
/// Предметная идентичность складской строки. Архитектурный инвариант: идентичность - состав полей,
/// а не синтетический GUID. Если две сущности имеют одинаковый <see cref="StockKey"/> - это одна и та же
/// сущность.
///
/// Поля «мягкие» (лот, срок, агрегат, код маркировки) необязательны и по умолчанию не заданы.
/// </summary>
public readonly record struct StockKey(
    Guid ProductId,
    Guid LocationId,
    StockState State,
    string? Lot = null,
    DateOnly? ExpiryDate = null,
    string? AggregateId = null,
    string? MarkedCode = null)
{
    /// <summary>
    /// Канонический строковый ключ для хранилищ, индексов и маршрутизации. Формат фиксирован:
    /// <c>{productId:N}|{locationId:N}|{state}|{lot}|{expiry:yyyy-MM-dd}|{aggregateId}|{markedCode}</c>.
    /// Отсутствующие мягкие поля сериализуются пустой строкой.
    /// </summary>
    public string Canonical =>
        string.Join(
            '|',
            ProductId.ToString("N"),
            LocationId.ToString("N"),
            State,
            Lot ?? "",
            ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            AggregateId ?? "",
            MarkedCode ?? "");

    /// <summary>
    /// Тот же ключ с другим местом хранения и состоянием.
    /// </summary>
    public StockKey At(Guid locationId, StockState state)
        => this with { LocationId = locationId, State = state };
}
