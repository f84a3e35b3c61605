using System.Net.Http;
using ZennoZo.Adapters.OneC.Editions.ERP2;
using ZennoZo.Adapters.OneC.Editions.KA2;
using ZennoZo.Adapters.OneC.Editions.UT11;
using ZennoZo.Adapters.OneC.Generic1C;
using ZennoZo.Application.OneC;

namespace ZennoZo.Adapters.OneC;

/// <summary>
/// Декларативный паспорт одного 1С-адаптера — без загрузки его сборки: каталог и диагностика
/// отвечают «что умеет каждый адаптер и готов ли он», не поднимая его зависимости.
/// </summary>
public sealed record OneCAdapterProfile(
    string Id,
    OneCEdition Edition,
    string Package,
    OneCAdapterStatus Status);

/// <summary>
/// Реестр каталога 1С-адаптеров и фабрика адаптера по идентификатору.
/// </summary>
public static class OneCAdapters
{
    /// <summary>
    /// Каталог поставляемых 1С-адаптеров в порядке возрастания специализации. <c>Generic1C</c> закрывает
    /// «документы-поступления» любой редакции; специальные <c>UT11</c>/<c>KA2</c>/<c>ERP2</c> покрывают то, что
    /// неуниверсально ложится на документ (SerialNumber, ТЧ по всей конфигурации, типизированный Cell,
    /// Lot, InventoryDocument). Оператор выбирает адаптер явно через <c>OneC:Adapter</c>; не заданный —
    /// <see cref="Create"/> берёт <c>Generic1C</c>.
    /// </summary>
    public static readonly IReadOnlyList<OneCAdapterProfile> All =
    [
        Generic1CAdapter.Definition,
        Ut11Adapter.Definition,
        Ka2Adapter.Definition,
        Erp2Adapter.Definition,
    ];

    /// <summary>
    /// Создать выбранный по <paramref name="id"/> адаптер — конкретный, когда конфигурация 1С
    /// устроена не как стандартное «Поступление» (SerialNumber в строке, ТЧ по всей конфигурации,
    /// типизированная ячейка, партия, условие ревизии), либо <c>Generic1C</c> для универсального случая.
    /// </summary>
    public static IZennoZo1CAdapter Create(string id, HttpClient http) =>
        (string.IsNullOrWhiteSpace(id) ? "Generic1C" : id.Trim()).ToUpperInvariant() switch
    {
        "GENERIC1C" or "GENERIC" => new Generic1CAdapter(http),
        "UT11" => new Ut11Adapter(http),
        "KA2" => new Ka2Adapter(http),
        "ERP2" => new Erp2Adapter(http),
        _ => throw new InvalidOperationException(
            $"OneC:Adapter '{id}' is unknown. Known: {string.Join(", ", All.Select(a => a.Id))}."),
    };
}
