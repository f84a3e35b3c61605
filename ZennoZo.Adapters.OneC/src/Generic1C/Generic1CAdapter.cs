using ZennoZo.Application.OneC;

namespace ZennoZo.Adapters.OneC.Generic1C;

/// <summary>
/// Универсальный адаптер: «документы-поступления» любой редакции через пакет СкладСкан.
/// </summary>
public sealed class Generic1CAdapter(HttpClient http) : OneCHttpAdapter(http, Definition)
{
    public static readonly OneCAdapterProfile Definition =
        new("Generic1C", OneCEdition.Generic, "ZennoZo.Generic1C", OneCAdapterStatus.Released);
}
