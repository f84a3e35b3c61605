using System.Text.Json;

namespace ZennoZo.Application.External;

/// <summary>
/// Замороженное содержимое шага внешней операции: точные байты запроса, их SHA-256, имя файла,
/// тип содержимого и метаданные обработчика. Хранится в шаге как JSON; обработчик узнаёт свои
/// операции по ключу <see cref="Handler"/>.
/// </summary>
public sealed record FrozenEnvelope(
    string Handler,
    string Body,
    string BodySha256,
    string? FileName,
    string ContentType,
    JsonElement Metadata,
    DateTimeOffset FrozenAt)
{
    /// <summary>Настройки JSON конверта и его метаданных (camelCase).</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>Замораживает байты и метаданные под ключом обработчика.</summary>
    public static FrozenEnvelope Create(string handlerKey, byte[]? body, string fileName, string contentType,
        object meta, DateTimeOffset at)
    {
        var bytes = body ?? [];
        return new FrozenEnvelope(handlerKey, Convert.ToBase64String(bytes), ExternalHash.Sha256(bytes), fileName,
            contentType, JsonSerializer.SerializeToElement(meta, meta.GetType(), Json), at);
    }

    /// <summary>Читает конверт из содержимого шага; пустое или чужое содержимое — ошибка.</summary>
    public static FrozenEnvelope Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            throw new InvalidOperationException("The step holds no frozen envelope.");
        return JsonSerializer.Deserialize<FrozenEnvelope>(payload, Json)
               ?? throw new InvalidOperationException("The step holds no frozen envelope.");
    }

    /// <summary>Заморожено ли содержимое шага под этим ключом обработчика.</summary>
    public static bool IsOf(string? payload, string handlerKey)
    {
        if (string.IsNullOrWhiteSpace(payload)) return false;
        try
        {
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("handler", out var handler)
                   && handler.ValueKind == JsonValueKind.String
                   && handler.GetString() == handlerKey;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>Метаданные обработчика.</summary>
    public T Meta<T>() => Metadata.Deserialize<T>(Json)
                          ?? throw new InvalidOperationException("Empty frozen metadata.");

    /// <summary>Запрос, который отправляется и подписывается: ровно замороженные байты.</summary>
    public FrozenRequest ToRequest() =>
        new(Convert.FromBase64String(Body), BodySha256, FileName ?? "", ContentType, Metadata.Clone());
}
