namespace ZennoZo.Adapters.Etrn.Astral;

/// <summary>Настройки обмена с Платформой ЭТРН (боевой и тестовый контуры — разные хосты).</summary>
public sealed class AstralOptions
{
    public const string Section = "Etrn:Astral";

    /// <summary>Хост тестового контура (REST poll).</summary>
    public const string DemoUpstream = "demo.platform.astral.ru:9445";

    /// <summary>Хост боевого контура (REST poll).</summary>
    public const string ProductionUpstream = "platform.astral.ru:9445";

    /// <summary>Базовый URL тестового (demo) контура без завершающего <c>/</c>.</summary>
    public string TestBaseUrl { get; set; }

    /// <summary>Базовый URL боевого (prod) контура без завершающего <c>/</c>.</summary>
    public string ProductionBaseUrl { get; set; }

    /// <summary>API-ключ (хранится не в репо; dev — user-secrets).</summary>
    public string ApiKey { get; set; }

    /// <summary>Базовый URI контура с <c>/</c> в конце: <paramref name="environment"/> = <c>"production"</c> — боевой,
    /// иначе тестовый. Пусто — null (полинг выключен).</summary>
    public Uri? ResolveBaseUri(string environment)
    {
        // Only "production" in any letter case selects the production address; every other name,
        // including an empty one, falls back to the test address.
        var raw = environment.Equals("production", StringComparison.OrdinalIgnoreCase)
            ? ProductionBaseUrl
            : TestBaseUrl;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = raw.Trim();
        if (!normalized.EndsWith('/')) normalized += '/';
        // Uri.TryCreate returns null for a value that is not an absolute URI, so a malformed
        // address is treated the same as an empty one rather than throwing.
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>Таймаут HTTP-запроса к API, сек.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Сколько ждать новые файлы внутри одного запроса, сек; 0 — без лонг-полла.</summary>
    public int LongPollSeconds { get; set; } = 10;

    /// <summary>
    /// Seconds, like the other timeouts here.
    /// </summary>
    public int ResponseWaitSeconds { get; set; } = 30;

    /// <summary>TTL наших исходящих файлов в кэше площадки, сек. 0 — без TTL.</summary>
    public int FileTtlSeconds { get; set; } = 2592000;
}
