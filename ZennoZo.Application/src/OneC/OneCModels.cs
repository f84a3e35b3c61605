using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.OneC
    {
    /// <summary>Склад из 1С.</summary>
    public sealed record OneCWarehouse(string SourceId, string Name);

    /// <summary>
    /// Товар из 1С.
    /// </summary>
    public sealed record OneCProduct(
        string SourceId,
        string Name,
        string Gtin,
        string Unit,
        string MarkingCategory,
        ProductMeasures? Measures = null);

    /// <summary>Заказ покупателя из 1С. «Открыт» — <see cref="IsOpen"/>.</summary>
    public sealed record OneCOrder(
        string SourceId,
        string Number,
        DateTimeOffset? Date,
        string Status,
        SourceRef? Warehouse,
        Counterparty? Customer,
        string? DeliveryAddress,
        DateOnly? ShipmentDate,
        ShipmentTransport? Transport,
        IReadOnlyList<OneCOrderLine> Lines)
        {
        /// <summary>
        /// IsOpen compares Status with this value ignoring case, so "open" or "Open" also marks an
        /// order open. Any other status, including an empty or null one, leaves the order closed.
        /// Changing this constant changes which orders count as open.
        /// </summary>
        public const string OpenStatus = "OPEN";

        /// <summary>Заказ подлежит исполнению в мобильном приложении.</summary>
        public bool IsOpen => string.Equals(Status, OpenStatus, StringComparison.OrdinalIgnoreCase);
        }

    /// <summary>
    /// Строка заказа. <paramref name="Product"/> и <paramref name="Gtin"/> необязательны.
    /// </summary>
    public sealed record OneCOrderLine(
        int LineNo,
        SourceRef? Product,
        string? Gtin,
        decimal Quantity,
        string Unit,
        string? MarkingCategory = null,
        ProductMeasures? Measures = null);

    /// <summary>Реквизиты результата, который мобильное приложение вернёт в 1С.</summary>
    public sealed record OneCSubmission(string TaskSourceId, string Body);
    }
