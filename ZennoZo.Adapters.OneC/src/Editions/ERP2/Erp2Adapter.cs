using ZennoZo.Application.OneC;

namespace ZennoZo.Adapters.OneC.Editions.ERP2;

/// <summary>
/// Адаптер редакции «1С: ERP Управление предприятием 2»: то, что не ложится на универсальный документ.
/// </summary>
public sealed class Erp2Adapter(HttpClient http) : OneCHttpAdapter(http, Definition)
{
    public static readonly OneCAdapterProfile Definition =
        new("ERP2", OneCEdition.ERP2, "ZennoZo.ERP2", OneCAdapterStatus.Draft);
}
