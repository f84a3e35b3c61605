using ZennoZo.Application.OneC;

namespace ZennoZo.Adapters.OneC.Editions.UT11;

/// <summary>
/// Адаптер редакции «1С: Управление торговлей 11»: то, что не ложится на универсальный документ.
/// </summary>
public sealed class Ut11Adapter(HttpClient http) : OneCHttpAdapter(http, Definition)
{
    public static readonly OneCAdapterProfile Definition =
        new("UT11", OneCEdition.UT11, "ZennoZo.UT11", OneCAdapterStatus.Draft);
}
