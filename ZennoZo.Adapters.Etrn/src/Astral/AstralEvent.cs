using System.Text.Json.Nodes;

namespace ZennoZo.Adapters.Etrn.Astral;

/// <summary>
/// Событие платформы Астрал в журнале клиента: <paramref name="Seq"/> — порядковый номер в журнале
/// (0 у только что разобранного события), <paramref name="Parent"/> — родительское событие.
/// </summary>
internal sealed record AstralEvent(long Seq, string Id, string Code, string? Parent, DateTimeOffset Created, JsonObject Data)
{
    /// <summary>Поле <c>data</c> как текст; null, если его нет или это не значение.</summary>
    public string? Str(string name) => Data[name] is JsonValue value ? value.ToString() : null;
}
