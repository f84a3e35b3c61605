/*
 * Converts the JSON shapes read from the OneC service into application and domain records: tasks,
 * orders, counterparties, references and product measures. Each converter trims text, turns blank
 * strings into null through Blank, and parses dates through Moment and Day. A record whose
 * required identifier is missing becomes null, and callers such as OneCTaskSource filter it out.
 * Nested parts degrade independently: a rejected customer, carrier or driver becomes null while
 * the enclosing order or task is kept. The DTO classes below are deserialization targets whose
 * property names match the camelCase wire fields.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Adapters.OneC;

/// <summary>
/// Перевод ответов пакета СкладСкан в модель Агента. Форма задания, контрагента и заказа — camelCase
/// записей <see cref="SourceTask"/>, <see cref="Counterparty"/> и <see cref="OneCOrder"/> с <c>id</c> вместо
/// идентификатора источника, как у складов и товаров. Запись без идентификатора отбрасывается.
/// </summary>
internal static class OneCWire
{
    /// <summary>
    /// Returns null both for an absent measures object and for one that ProductMeasures reports as
    /// IsEmpty, so callers see a single "no measures" value.
    /// </summary>
    public static ProductMeasures? ToMeasures(MeasuresDto? dto)
    {
        if (dto is null) return null;
        var measures = new ProductMeasures(dto.UnitWeightKg, dto.UnitVolumeM3, dto.UnitsPerPackage);
        return measures.IsEmpty ? null : measures;
    }

    /// <summary>Контрагент без идентификатора или наименования не принимается (<c>null</c>).</summary>
    public static Counterparty? ToCounterparty(CounterpartyDto dto) =>
        string.IsNullOrWhiteSpace(dto.Id) || string.IsNullOrWhiteSpace(dto.Name)
            ? null
            : new Counterparty(dto.Id.Trim(), dto.Name.Trim(), Blank(dto.Inn), Blank(dto.Kpp), Blank(dto.CountryCode),
                Blank(dto.Address), Blank(dto.EdoParticipantId), Blank(dto.EtrnParticipantId));

    /// <summary>
    /// Only a blank id rejects an order. Number and status fall back to empty strings and every
    /// other field to null. Order lines are kept even when their product reference is missing, in
    /// which case the line's product is null.
    /// </summary>
    public static OneCOrder? ToOrder(OrderDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Id)) return null;
        // The driver is built only when its name is non-blank, and the carrier only when present
        // and accepted by ToCounterparty. Otherwise each is null inside an otherwise kept
        // transport block.
        var transport = dto.Transport;
        // Line numbers come from lineNo when it is given, otherwise from the 1-based position, so
        // a second line without lineNo becomes 2 even if the first line carried 7. On order lines
        // a blank GTIN becomes null, while a missing unit becomes an empty string.
        return new OneCOrder(
            dto.Id.Trim(),
            dto.Number?.Trim() ?? "",
            Moment(dto.Date),
            dto.Status?.Trim() ?? "",
            ToRef(dto.Warehouse),
            dto.Customer is null ? null : ToCounterparty(dto.Customer),
            Blank(dto.DeliveryAddress),
            Day(dto.ShipmentDate),
            transport is null ? null : new ShipmentTransport(
                Blank(transport.LoadingAddress), Blank(transport.UnloadingAddress), Blank(transport.Vehicle), Blank(transport.Trailer),
                string.IsNullOrWhiteSpace(transport.Driver?.Name) ? null
                    : new Driver(transport.Driver.Name.Trim(), Blank(transport.Driver.LicenseNumber), Blank(transport.Driver.Phone), Blank(transport.Driver.Id)),
                transport.Carrier is null ? null : ToCounterparty(transport.Carrier)),
            (dto.Lines ?? []).Select((l, i) => new OneCOrderLine(
                l.LineNo ?? i + 1, ToRef(l.Product), Blank(l.Gtin), l.Quantity, l.Unit?.Trim() ?? "",
                Blank(l.MarkingCategory), ToMeasures(l.Measures))).ToList());
    }

    /// <summary>Задание без идентификатора, склада или с неизвестным видом не принимается (<c>null</c>).</summary>
    public static SourceTask? ToTask(TaskDto dto)
    {
        // A task needs a non-blank id, a warehouse reference with a non-blank id, and type text
        // that Enum.TryParse matches to a WarehouseTaskType member, ignoring case and surrounding
        // spaces. Failing any of these returns null.
        if (string.IsNullOrWhiteSpace(dto.Id) || ToRef(dto.Warehouse) is not { } warehouse
            || !Enum.TryParse<WarehouseTaskType>(dto.Type?.Trim(), ignoreCase: true, out var type))
            return null;
        // Task lines without a product id are dropped, which is why the product ref can be
        // dereferenced with the null-forgiving operator. On task lines a null GTIN becomes an
        // empty string while a blank unit becomes null, the reverse of order lines. A missing
        // quantity stays 0 because the DTO field is not nullable.
        return new SourceTask(
            dto.Id.Trim(),
            dto.Number?.Trim() ?? "",
            Moment(dto.Date),
            type,
            Blank(dto.Status),
            warehouse,
            (dto.Lines ?? []).Where(l => ToRef(l.Product) is not null).Select(l => new SourceTaskLine(
                ToRef(l.Product)!, l.Gtin?.Trim() ?? "", l.Quantity, Blank(l.Unit), Blank(l.MarkingCategory),
                Blank(l.VeterinaryCategory), ToMeasures(l.Measures))).ToList(),
            dto.Supplier is null ? null : ToCounterparty(dto.Supplier),
            Blank(dto.SupplierDocumentNumber),
            Day(dto.SupplierDocumentDate));
    }

    /// <summary>
    /// A reference needs a non-blank id. The name is optional and becomes an empty string when
    /// absent.
    /// </summary>
    private static SourceRef? ToRef(RefDto? dto) =>
        string.IsNullOrWhiteSpace(dto?.Id) ? null : new SourceRef(dto.Id.Trim(), dto.Name?.Trim() ?? "");

    /// <summary>
    /// Trims text and maps null, empty and whitespace-only strings to null; for example " ab "
    /// becomes "ab" and "  " becomes null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // Даты 1С приходят и с временем, и без: обе формы читаются, нечитаемая — null.
    private static DateTimeOffset? Moment(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>
    /// Text without an offset is read as UTC because Moment uses AssumeUniversal. The day is the
    /// clock date at the parsed offset, not converted to UTC, so text without a time yields its own
    /// date. Unreadable text yields null.
    /// </summary>
    private static DateOnly? Day(string? s) => Moment(s) is { } d ? DateOnly.FromDateTime(d.DateTime) : null;
}

/// <summary>
/// Per-unit weight and volume and pack size, all optional; ToMeasures passes them through
/// unchanged.
/// </summary>
internal sealed class MeasuresDto
{
    [JsonPropertyName("unitWeightKg")] public decimal? UnitWeightKg { get; set; }
    [JsonPropertyName("unitVolumeM3")] public decimal? UnitVolumeM3 { get; set; }
    [JsonPropertyName("unitsPerPackage")] public decimal? UnitsPerPackage { get; set; }
}

/// <summary>
/// Reference to a warehouse or product by source id and display name.
/// </summary>
internal sealed class RefDto
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}

/// <summary>
/// Only Id and Name are required by ToCounterparty; every other field is optional and blank values
/// become null.
/// </summary>
internal sealed class CounterpartyDto
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("inn")] public string? Inn { get; set; }
    [JsonPropertyName("kpp")] public string? Kpp { get; set; }
    [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
    [JsonPropertyName("address")] public string? Address { get; set; }
    [JsonPropertyName("edoParticipantId")] public string? EdoParticipantId { get; set; }
    [JsonPropertyName("etrnParticipantId")] public string? EtrnParticipantId { get; set; }
}

internal sealed class OrderDto
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("warehouse")] public RefDto? Warehouse { get; set; }
    [JsonPropertyName("customer")] public CounterpartyDto? Customer { get; set; }
    [JsonPropertyName("deliveryAddress")] public string? DeliveryAddress { get; set; }
    [JsonPropertyName("shipmentDate")] public string? ShipmentDate { get; set; }
    [JsonPropertyName("transport")] public TransportDto? Transport { get; set; }
    [JsonPropertyName("lines")] public List<OrderLineDto>? Lines { get; set; }
}

internal sealed class TransportDto
{
    [JsonPropertyName("loadingAddress")] public string? LoadingAddress { get; set; }
    [JsonPropertyName("unloadingAddress")] public string? UnloadingAddress { get; set; }
    [JsonPropertyName("vehicle")] public string? Vehicle { get; set; }
    [JsonPropertyName("trailer")] public string? Trailer { get; set; }
    [JsonPropertyName("driver")] public DriverDto? Driver { get; set; }
    [JsonPropertyName("carrier")] public CounterpartyDto? Carrier { get; set; }
}

internal sealed class DriverDto
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("licenseNumber")] public string? LicenseNumber { get; set; }
    [JsonPropertyName("phone")] public string? Phone { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
}

internal sealed class OrderLineDto
{
    /// <summary>
    /// Nullable so that an absent number can be told apart from 0 and replaced by the line position
    /// in ToOrder.
    /// </summary>
    [JsonPropertyName("lineNo")] public int? LineNo { get; set; }
    [JsonPropertyName("product")] public RefDto? Product { get; set; }
    [JsonPropertyName("gtin")] public string? Gtin { get; set; }
    /// <summary>
    /// Not nullable, so a missing quantity deserializes as 0.
    /// </summary>
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("markingCategory")] public string? MarkingCategory { get; set; }
    [JsonPropertyName("measures")] public MeasuresDto? Measures { get; set; }
}

/// <summary>
/// Type is free text that ToTask parses into WarehouseTaskType, and dates stay strings until Moment
/// or Day read them.
/// </summary>
internal sealed class TaskDto
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("warehouse")] public RefDto? Warehouse { get; set; }
    [JsonPropertyName("lines")] public List<TaskLineDto>? Lines { get; set; }
    [JsonPropertyName("supplier")] public CounterpartyDto? Supplier { get; set; }
    [JsonPropertyName("supplierDocumentNumber")] public string? SupplierDocumentNumber { get; set; }
    [JsonPropertyName("supplierDocumentDate")] public string? SupplierDocumentDate { get; set; }
}

internal sealed class TaskLineDto
{
    [JsonPropertyName("product")] public RefDto? Product { get; set; }
    [JsonPropertyName("gtin")] public string? Gtin { get; set; }
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("markingCategory")] public string? MarkingCategory { get; set; }
    [JsonPropertyName("veterinaryCategory")] public string? VeterinaryCategory { get; set; }
    [JsonPropertyName("measures")] public MeasuresDto? Measures { get; set; }
}
