using ZennoZo.Application.OneC;

namespace ZennoZo.Adapters.OneC.Editions.KA2;

/// <summary>
/// Адаптер редакции «1С: Комплексная автоматизация 2»: то, что не ложится на универсальный документ.
/// </summary>
public sealed class Ka2Adapter(HttpClient http) : OneCHttpAdapter(http, Definition)
{
    public static readonly OneCAdapterProfile Definition =
        new("KA2", OneCEdition.KA2, "ZennoZo.KA2", OneCAdapterStatus.Draft);
}
