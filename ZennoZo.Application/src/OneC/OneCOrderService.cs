using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Tasks;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Outbound;
using ZennoZo.Licensing;

namespace ZennoZo.Application.OneC;

/// <summary>
/// Заказы на отгрузку из 1С.
///  * Синхронизация: заказы 1С зеркалятся в локальную базу (идемпотентно по
///    source_id), покупатель, перевозчик и товары — в справочники.
///  * Заказ = точка рейса; заказы одного покупателя по одному адресу — одна точка.
///  * Машину, водителя и перевозчика берём из команды, иначе из первого заказа с
///    транспортом; машины нет нигде — просим указать.
///  * Идемпотентность: сверка контент-хэшем; повторное «Создать отгрузку» для
///    тех же заказов отдаёт ту же отгрузку.
///  * Правка заказа до начала отбора — отгрузка пересоздаётся («отмена + новая»);
///    после начала — ВИДИМЫЙ флаг у заказа и запись в аудит,
///    не молчаливая магия.
/// </summary>
public sealed class OneCOrderService
{
    public const string AuditActor = "1c-orders";
    /// <summary>Вид исходного документа задания в отгрузке (заказ 1С).</summary>
    public const string DocumentKind = "1c:order";

    /// <summary>
    /// These options serve both the content hash and Same, so changing them invalidates every
    /// stored ContentSha256.
    /// </summary>
    private static readonly JsonSerializerOptions HashJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly OneCIntegration _oneC;
    private readonly IOneCOrderRepository _orders;
    private readonly IOneCMasterDataRepository _masterData;
    private readonly TaskImportService _catalog;
    private readonly ILocationRepository _locations;
    private readonly IShipmentRepository _shipments;
    private readonly OutboundService _outbound;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IEntitlements? _entitlements;

    public OneCOrderService(
        OneCIntegration oneC,
        IOneCOrderRepository orders,
        IOneCMasterDataRepository masterData,
        TaskImportService catalog,
        ILocationRepository locations,
        IShipmentRepository shipments,
        OutboundService outbound,
        IAuditLog audit,
        IClock clock,
        IEntitlements? entitlements = null)
    {
        _oneC = oneC;
        _orders = orders;
        _masterData = masterData;
        _catalog = catalog;
        _locations = locations;
        _shipments = shipments;
        _outbound = outbound;
        _audit = audit;
        _clock = clock;
        _entitlements = entitlements;
    }

    /// <summary>Пуллинг заказов 1С → локальная база (идемпотентно по source_id).</summary>
    public async Task<OneCOrderSyncResult> SyncAsync(string actor, CancellationToken ct = default)
    {
        // With no entitlements service, this check is skipped.
        _entitlements?.EnsureNewWork(LicenseGate.ImportOrders);
        var caps = await _oneC.CapabilitiesAsync(ct);
        // A null capabilities result does not stop the sync. Only an explicit false does.
        if (caps is { Supported: false } || caps is { Features.Orders: false })
            throw new OneCNotSupportedException(
                "1С не отдает заказы на отгрузку: " + caps?.Report);

        var orders = await _oneC.Adapter.GetOrdersAsync(ct);
        int created = 0, unchanged = 0, updated = 0, rebuilt = 0, flagged = 0;
        var errors = new List<string>();
        // Keyed by shipment id, so several changed orders on one shipment trigger only one
        // rebuild.
        var rebuild = new Dictionary<Guid, Shipment>();
        var now = _clock.UtcNow;
        foreach (var order in orders)
        {
            try
            {
                await MirrorAsync(order, ct);
                var content = ContentSha256(order);
                var stored = await _orders.FindAsync(order.SourceId, ct);
                // When there is no stored record, the live shipment is found by order id through
                // ListByOrderAsync.
                var shipment = await LiveShipmentAsync(order.SourceId, stored, ct);

                if (stored == null)
                {
                    // новый заказ (в т.ч. уже связанный с живой отгрузкой — его
                    // покажем «в отгрузке», чтобы второй отгрузкой не отгрузили
                    // одно и то же)
                    await _orders.SaveAsync(
                        new StoredOneCOrder(order, content, shipment?.Id,
                            shipment == null ? null : content,
                            null, now, now), ct);
                    created++;
                    continue;
                }

                // хэш отгрузки ведём от ПОСЛЕДНЕГО вида заказов, с которым
                // отгрузку создали (или о котором задекларировали на флаге) —
                // иначе откат формы в 1С погасит флаг и создаст дубликат
                var baseline = shipment == null ? null
                    : stored.ShipmentSha256 ?? content;
                if (shipment == null || baseline == content)
                {
                    // отгрузки нет или заказ совпадает с тем, по которому её
                    // создали: обновляем запись и снимаем флаг
                    if (stored.ContentSha256 == content
                        && Same(stored.Order, order)
                        && stored.ShipmentId == shipment?.Id && stored.Flag == null)
                    {
                        unchanged++;
                        continue;
                    }
                    await _orders.SaveAsync(stored with
                    {
                        Order = order,
                        ContentSha256 = content,
                        ShipmentId = shipment?.Id,
                        ShipmentSha256 = baseline,
                        Flag = null,
                        UpdatedAt = now,
                    }, ct);
                    // A rewrite caused only by non-hashed fields, a new link or a cleared flag
                    // counts as unchanged.
                    if (stored.ContentSha256 == content) unchanged++;
                    else updated++;
                    continue;
                }

                // This rebuild branch keeps the old ShipmentSha256. If RebuildAsync fails, the
                // next sync still sees content differing from the baseline and queues the rebuild
                // again.
                if (NotStarted(shipment))
                {
                    // заказ переправили до начала отбора — отгрузка неверна,
                    // а машину решать нет смысла: пересобираем
                    await _orders.SaveAsync(stored with
                    {
                        Order = order, ContentSha256 = content, Flag = null,
                        UpdatedAt = now,
                    }, ct);
                    rebuild[shipment.Id] = shipment;
                    continue;
                }

                // начатый отбор: ничего не трогаем молча — только флаг + аудит
                // (хэш отгрузки — тот, с которым её создали: откат формы в 1С
                // погасит флаг, а не создаст дубликат отгрузки)
                var flag = $"Заказ {order.Number} изменён в 1С после начала отбора "
                         + $"(отгрузка {shipment.Number}, {shipment.Status}): "
                         + "отгрузка не изменена — решите вручную";
                // A repeated sync with the same change and status neither rewrites nor re-audits
                // the order, but it still counts as flagged.
                if (stored.Flag != flag || stored.ContentSha256 != content)
                {
                    await _orders.SaveAsync(stored with
                    {
                        Order = order,
                        ContentSha256 = content,
                        ShipmentId = shipment.Id,
                        ShipmentSha256 = baseline,
                        Flag = flag,
                        UpdatedAt = now,
                    }, ct);
                    if (stored.Flag != flag)
                        await AuditAsync(actor, "order_changed_after_start", flag, ct);
                }
                flagged++;
            }
            catch (Exception e) when (e is DomainException or ConcurrencyException)
            {
                // один кривой заказ не роняет остальные
                errors.Add(order.Number + ": " + e.Message);
            }
        }

        // пересоздание — после обновления всех заказов: отгрузка собирается
        // из их актуального вида
        foreach (var old in rebuild.Values)
        {
            try
            {
                await RebuildAsync(old, actor, ct);
                rebuilt++;
            }
            catch (Exception e) when (e is DomainException or ConcurrencyException)
            {
                errors.Add(old.Number + ": " + e.Message);
            }
        }
        return new OneCOrderSyncResult(created, unchanged, updated, rebuilt, flagged, errors);
    }

    /// <summary>Список заказов для UI с живым состоянием отгрузки.</summary>
    public async Task<IReadOnlyList<OneCOrderView>> ListAsync(CancellationToken ct = default)
    {
        var result = new List<OneCOrderView>();
        foreach (var stored in await _orders.ListAsync(ct))
        {
            var shipment = await LiveShipmentAsync(stored.Order.SourceId, stored, ct);
            // Changed requires both a flag and a live shipment. A flagged order with no live
            // shipment shows as Pending or Shipped.
            var state = stored.Flag != null && shipment != null ? OneCOrderState.ChangedAfterStart
                : shipment != null ? OneCOrderState.InShipment
                : stored.Order.IsOpen ? OneCOrderState.New
                : OneCOrderState.NotReady;
            result.Add(new OneCOrderView(stored, state, shipment));
        }
        return result;
    }

    /// <summary>
    /// Отгрузка из заказов 1С: одна точка = один заказ; если у нескольких
    /// заказов один контрагент И тот же адрес — одна точка на всех. Машина —
    /// из команды, иначе из первого заказа с транспортом.
    /// </summary>
    public async Task<Shipment> CreateShipmentAsync(
        CreateShipmentFromOrdersCommand command, string actor, CancellationToken ct = default)
    {
        // идемпотентность до любой проверки: повтор с тем же Id отдаёт
        // уже созданную отгрузку
        if (command.Id is { } idemKey &&
            await _shipments.FindAsync(idemKey, ct) is { } existing)
            return existing;

        // Ids are trimmed, blanks are dropped and duplicates removed: [" A", "A", ""] becomes
        // ["A"].
        var ids = command.OrderIds.Select(o => o.Trim())
            .Where(o => o.Length > 0).Distinct().ToList();
        if (ids.Count == 0)
            throw new DomainException("onec_order.none", "Укажите хотя бы один заказ 1С.");

        var picked = new List<StoredOneCOrder>();
        var live = new Dictionary<string, Shipment>();
        foreach (var orderId in ids)
        {
            var stored = await _orders.FindAsync(orderId, ct)
                ?? throw new DomainException("onec_order.not_found",
                    $"Заказ 1С {orderId} не загружен: сначала обновите список заказов из 1С.");
            var shipment = await LiveShipmentAsync(orderId, stored, ct);
            // A closed order that is already in a live shipment is not rejected, so a repeated
            // request can still return that shipment.
            if (shipment is not null) live[orderId] = shipment;
            else if (!stored.Order.IsOpen)
                throw new DomainException("onec_order.not_ready",
                    $"Заказ {stored.Order.Number} в 1С не готов к отгрузке (статус «{stored.Order.Status}»).");
            picked.Add(stored);
        }
        if (live.Count > 0)
        {
            // уже в отгрузке — только целиком, одной и той же: повтор отдаёт
            // ТУ ЖЕ отгрузку, иначе отказ — «один заказ на несколько машин — вручную»
            var shipments = live.Values.Select(x => x.Id).Distinct().ToList();
            // The existing shipment is returned only for the exact same set. Example: the shipment
            // holds A and B; a request for A alone, or for A, B and C, is refused.
            if (live.Count == ids.Count && shipments.Count == 1
                && live.Values.First().SourceOrderIds.ToHashSet().SetEquals(ids))
                return live.Values.First();
            throw new DomainException("onec_order.already_in_shipment",
                $"Заказ(ы) {string.Join(", ", live.Keys.Select(k =>
                    picked.First(p => p.Order.SourceId == k).Order.Number))} уже в отгрузке "
                + $"{string.Join(", ", live.Values.Select(x => x.Number).Distinct())}. "
                + "Один заказ на несколько машин — создайте отгрузку вручную.");
        }

        var build = await CommandAsync(picked.Select(p => p.Order).ToList(), command, ct);
        var created = await _outbound.CreateAsync(build, ct);
        // The shipment baseline is the content stored at the last sync, not a fresh read from 1C.
        foreach (var pick in picked)
            await _orders.SaveAsync(pick with
            {
                ShipmentId = created.Id,
                ShipmentSha256 = pick.ContentSha256,
                Flag = null,
                UpdatedAt = _clock.UtcNow,
            }, ct);
        await AuditAsync(actor, "shipment_created",
            $"{created.Number} ({created.Id}) из заказов 1С "
            + $"{string.Join(", ", picked.Select(p => p.Order.Number))}: "
            + $"{created.Stops.Count} точ., машина {created.Route.Vehicle.Plate}", ct);
        return created;
    }

    /// <summary>Собирает команду на отгрузку из заказов 1С: машина, водитель и
    /// перевозчик — из команды, иначе из первого заказа с транспортом.</summary>
    private async Task<CreateShipmentCommand> CommandAsync(
        IReadOnlyList<OneCOrder> list, CreateShipmentFromOrdersCommand command, CancellationToken ct)
    {
        // Vehicle, trailer, driver and carrier fallbacks all come from the first order that has
        // transport.
        var transport = list.Select(o => o.Transport).FirstOrDefault(t => t is not null);
        var vehicle = command.Vehicle
            ?? (transport?.Vehicle is { } plate
                ? new Vehicle(plate, plate, null, transport?.Trailer)
                : throw new DomainException(
                    "shipment.vehicle_required",
                    "Ни в одном заказе 1С нет машины: укажите машину (госномер)."));
        // A trailer set in the command is kept. Otherwise it is taken from that order's transport.
        vehicle = vehicle with { TrailerPlate = vehicle.TrailerPlate ?? transport?.Trailer };
        // одна точка = один контрагент И тот же адрес: у одного грузополучателя
        // бывают разные точки поставки — без группировки по адресу разные адреса
        // молча схлопывались бы в одну точку (первый адрес)
        var stops = new List<CreateStopCommand>();
        var lineNo = 0;
        // Groups keep first-appearance order, and that becomes stop order. Orders without a
        // customer fall into one group and are rejected below.
        foreach (var group in list.GroupBy(o =>
            (customer: o.Customer?.OneCId, address: Normalize(o.DeliveryAddress))))
        {
            var first = group.First();
            var customer = first.Customer
                ?? throw new DomainException("onec_order.customer_missing",
                    $"В заказе {first.Number} нет покупателя (грузополучателя).");
            var lines = new List<CreateLineCommand>();
            foreach (var order in group)
                foreach (var line in order.Lines.Where(l => l.Quantity > 0))
                {
                    // товар зеркалят в каталог ДО отгрузки — строка задания
                    // ссылается на товар каталога
                    var product = await _catalog.MirrorProductAsync(ToSourceLine(line), ct);
                    lines.Add(new CreateLineCommand(
                        ++lineNo, line.Quantity, product.Id, null, null,
                        order.SourceId, order.Number,
                        order.SourceId + ":" + line.LineNo, line.Quantity));
                }
            // The stop uses the first order's raw address. The normalized form is only for
            // grouping.
            stops.Add(new CreateStopCommand(stops.Count + 1,
                customer.ToParty(first.DeliveryAddress), lines,
                group.Select(o => new SourceDocumentRef(
                    DocumentKind, o.SourceId, o.Number, o.Date is { } d
                        ? DateOnly.FromDateTime(d.DateTime) : null)).ToList()));
        }
        // склад отгрузки 1С → наша база; не вышло — решает конструктор
        var warehouseId = command.WarehouseLocationId;
        // Only the first order's warehouse is mapped. The command's warehouse takes precedence.
        var warehouse1C = list[0].Warehouse.SourceId;
        if (warehouseId == null && warehouse1C != null &&
            await _locations.FindByOneCIdAsync(warehouse1C, ct) is { } mapped)
            warehouseId = mapped.Id;
        // The default number is "1С " followed by the order numbers, e.g. "1С 12, 15". The planned
        // date is the earliest order ShipmentDate, or today in UTC if no order has one.
        return new CreateShipmentCommand(
            string.IsNullOrWhiteSpace(command.Number)
                ? "1С " + string.Join(", ", list.Select(o => o.Number)) : command.Number.Trim(),
            vehicle,
            command.PlannedDate ?? list.Select(o => o.ShipmentDate)
                .OfType<DateOnly>().DefaultIfEmpty(DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime)).Min(),
            stops,
            command.Id,
            command.Driver ?? transport?.Driver,
            command.RouteId,
            command.Carrier ?? transport?.Carrier?.ToParty(),
            null,
            null,
            warehouseId,
            command.StagingLocation,
            command.Policy);
    }

    /// <summary>
    /// Заказ(ы) на неначатой отгрузке изменились: пересоздание «отмена + новая».
    /// Если отбор успел начаться, отмена не проходит — ошибка с понятным
    /// текстом, не тихое замещение.
    /// </summary>
    private async Task RebuildAsync(Shipment old, string actor, CancellationToken ct)
    {
        // Read again because picking may have started since the sync loop saw this shipment. A
        // started shipment is left alone and gets flagged on the next sync.
        var fresh = await _shipments.FindAsync(old.Id, ct);
        if (fresh is null || !NotStarted(fresh)) return; // ушла в отбор до пересоздания — флагнется
        var stored = new List<StoredOneCOrder>();
        foreach (var orderId in fresh.SourceOrderIds)
            stored.Add(await _orders.FindAsync(orderId, ct)
                ?? throw new DomainException("onec_order.not_found",
                    $"Отгрузка {fresh.Number} содержит заказ {orderId}, которого нет среди заказов 1С."));
        var route = fresh.Route;
        // Number, vehicle, date, driver, carrier, route, warehouse, staging and policy come from
        // the old shipment. Order transport only fills what the old route lacks. Consignor and
        // Documents are copied over.
        var build = await CommandAsync(stored.Select(s => s.Order).ToList(),
                new CreateShipmentFromOrdersCommand(stored.Select(s => s.Order.SourceId).ToList(), fresh.Number,
                    route.Vehicle, route.PlannedDate, route.Driver, route.Carrier,
                    route.RouteId, fresh.WarehouseLocationId, fresh.StagingLocationId?.ToString(),
                    fresh.Policy, null),
                ct) with { Consignor = fresh.Consignor, Documents = fresh.Documents };
        // Cancel comes before create, so the orders never have two live shipments at once.
        var cancelled = await _outbound.CancelAsync(fresh.Id,
            "Заказ(ы) изменены в 1С: отгрузка пересоздана", actor, ct);
        // CancelAsync can return a shipment that is not cancelled. In that case no replacement is
        // created and the error is recorded by the caller.
        if (cancelled.Status != OutboundStatus.Cancelled)
            throw new DomainException("onec_order.picking_started",
                $"Отгрузка {fresh.Number}: отбор начался во время пересоздания — она отменяется, "
                + "отобранный товар нужно вернуть на хранение; создайте отгрузку заново.");
        var replacement = await _outbound.CreateAsync(build, ct);
        foreach (var s in stored)
            await _orders.SaveAsync(s with
            {
                ShipmentId = replacement.Id,
                ShipmentSha256 = s.ContentSha256,
                Flag = null,
                UpdatedAt = _clock.UtcNow,
            }, ct);
        await AuditAsync(actor, "shipment_rebuilt",
            $"{fresh.Number}: {fresh.Id} отменена, {replacement.Id} создана из изменённых в 1С заказов "
            + $"{string.Join(", ", stored.Select(s => s.Order.Number))}", ct);
    }

    /// <summary>Жива ли отгрузка заказа: отменённая не считается, и заказ
    /// отдаётся новой отгрузке.</summary>
    private async Task<Shipment?> LiveShipmentAsync(
        string orderId, StoredOneCOrder? stored, CancellationToken ct)
    {
        // The stored link is tried first. If it is missing or cancelled, the first non-cancelled
        // shipment listed for the order is used.
        if (stored?.ShipmentId is { } id && await _shipments.FindAsync(id, ct) is { } byId
            && byId.Status != OutboundStatus.Cancelled)
            return byId;
        return (await _shipments.ListByOrderAsync(orderId, ct))
            .FirstOrDefault(x => x.Status != OutboundStatus.Cancelled);
    }

    /// <summary>Отбор ещё не начат — пересоздание безопасно; иначе правку
    /// заказов решает склад вручную.</summary>
    private static bool NotStarted(Shipment s) =>
        (s.Status is OutboundStatus.Planned)
        && s.Picks.Count == 0;

    /// <summary>Зеркалит покупателя, перевозчика и товары заказа в справочники.</summary>
    private async Task MirrorAsync(OneCOrder order, CancellationToken ct)
    {
        if (order.Customer is { } customer)
            await _masterData.UpsertCounterpartyAsync(customer, ct);
        if (order.Transport?.Carrier is { } carrier)
            await _masterData.UpsertCounterpartyAsync(carrier, ct);
        foreach (var line in order.Lines)
            await _catalog.MirrorProductAsync(ToSourceLine(line), ct);
    }

    /// <summary>Полное сравнение заказов дополнительно к контент-хэшу: хэш
    /// учитывает не все поля заказа.</summary>
    private static bool Same(OneCOrder a, OneCOrder b) =>
        JsonSerializer.Serialize(a, HashJson) == JsonSerializer.Serialize(b, HashJson);

    private static SourceTaskLine ToSourceLine(OneCOrderLine l) =>
        new(l.Product, l.Gtin, l.Quantity, l.Unit, l.MarkingCategory, null, l.Measures);

    /// <summary>Контент-хэш заказа: склад, покупатель, адрес и строки.</summary>
    public static string ContentSha256(OneCOrder o)
    {
        // The property order and names of this anonymous object set the JSON, and so the hash.
        // Changing them changes every stored hash: the next sync then counts all orders as updated
        // and rebuilds every unstarted shipment.
        var material = new
        {
            warehouse = o.Warehouse.SourceId ?? o.Warehouse.Name,
            customer = o.Customer?.OneCId,
            // грузополучатель с другим адресом — другая точка маршрута
            address = Normalize(o.DeliveryAddress),
            lines = o.Lines.Select(l => new
            {
                l.LineNo,
                product = l.Product.SourceId ?? l.Product.Name,
                l.Gtin,
                q = l.Quantity,
            }),
        };
        var blob = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(material, HashJson));
        // Upper-case hex, 64 characters, compared as plain strings.
        return Convert.ToHexString(SHA256.HashData(blob));
    }

    /// <summary>Адрес без лишних пробелов: «г. Уфа,  ул...» → «г. Уфа, ул...» —
    /// двойной пробел не делает одну точку двумя.</summary>
    private static string? Normalize(string? address) =>
        string.IsNullOrWhiteSpace(address) ? null
            : string.Join(' ', address.Split(default(char[]?),
                StringSplitOptions.RemoveEmptyEntries));

    private Task AuditAsync(string actor, string action, string? details, CancellationToken ct) =>
        _audit.WriteAsync(new AuditEvent(_clock.UtcNow, actor, "onec.orders." + action, null, details), ct);
}
