using System.Text.Json;

namespace ZennoZo.Updates;

/// <summary>
/// Разбор и валидация манифеста обновления. Манифест публикует CI
/// рядом с установщиком; клиент относится к нему как к недоверенному:
/// схема проверяется строго, адрес пакета — до того, как он повлияет на запросы.
/// </summary>
/// <remarks>
/// Базовая версия схемы — v2: вместе с url пакета манифест обязан нести
/// <c>sha256</c> — ленту доставляют зеркала, а порча зеркала
/// не должна быть способом подменить пакет. Неизвестные поля игнорируются.
/// </remarks>
public sealed record UpdateManifest(
    SemanticVersion Version,
    Uri Url,
    string Sha256,
    long? Size,
    string? Notes,
    DateTimeOffset? Published,
    string? Signer)
{
    /// <summary>
    /// Длина заметок, принимаемая на клиенте. Лента доставляется через зеркала,
    /// и «notes» — недоверенное поле: оно попадает в окно обновлений,
    /// поэтому его длина ограничивается до показа.
    /// </summary>
    private const int MaxNotesLength = 2000;

    /// <summary>
    /// Читает манифест из JSON. Относительный <c>url</c> пакета разрешается
    /// относительно <paramref name="feedUrl"/> — ленты на зеркалах не помнят
    /// собственный адрес. Ошибки — <see cref="UpdateManifestException"/> с текстом
    /// для пользователя.
    /// </summary>
    public static UpdateManifest Parse(string json, Uri feedUrl)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone copies the root out of the document, since the document is disposed when this
            // block ends and its elements stop being readable.
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new UpdateManifestException("Манифест обновления — не JSON: " + ex.Message);
        }

        // TryGetProperty throws on anything but an object, so arrays and scalars are rejected here
        // first.
        if (root.ValueKind != JsonValueKind.Object)
            throw new UpdateManifestException("Манифест обновления должен быть JSON-объектом.");

        var rawVersion = String(root, "version")
            ?? throw new UpdateManifestException("В манифесте нет поля «version».");

        if (!SemanticVersion.TryParse(rawVersion, out var version))
            throw new UpdateManifestException("Неверная версия в манифесте: «" + rawVersion + "».");

        var rawUrl = String(root, "url")
            ?? throw new UpdateManifestException("В манифесте нет поля «url».");

        // An absolute url replaces feedUrl entirely; a relative one such as "pkg/a.msi" under a
        // feed in "/upd/" becomes "/upd/pkg/a.msi".
        if (!Uri.TryCreate(feedUrl, rawUrl, out var packageUrl))
            throw new UpdateManifestException("Неверный адрес пакета: «" + rawUrl + "».");

        // Checked after resolving, because an absolute url in the manifest can carry its own
        // scheme and host.
        RequireSecure(packageUrl, "пакета");

        // AbsolutePath excludes the query, so "a.exe?x=.msi" does not pass.
        if (!packageUrl.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            throw new UpdateManifestException("Пакет обновления должен быть установщиком .msi.");

        var sha256 = String(root, "sha256")
            ?? throw new UpdateManifestException("В манифесте нет поля «sha256».");

        // Stored trimmed and in lowercase, so the same hash always yields the same string.
        sha256 = sha256.Trim().ToLowerInvariant();
        // IsAsciiHexDigit admits only 0-9, a-f and A-F, never other Unicode digits.
        if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
            throw new UpdateManifestException("Поле «sha256» должно содержать 64 шестнадцатеричных символа.");

        // Поле «size» необязательное.
        long? size = null;
        if (root.TryGetProperty("size", out var rawSize)
            && rawSize.ValueKind != JsonValueKind.Null)
        {
            // Fractions like 1.5, values beyond long range and zero all fail.
            if (rawSize.ValueKind != JsonValueKind.Number
                || !rawSize.TryGetInt64(out var bytes) || bytes <= 0)
            {
                throw new UpdateManifestException("Поле «size» должно быть положительным числом байт.");
            }
            size = bytes;
        }

        DateTimeOffset? publishedAt = null;
        var rawPublished = String(root, "published");
        if (rawPublished is not null)
        {
            // A date with no offset is read as UTC, whatever the local time zone.
            if (!DateTimeOffset.TryParse(
                    rawPublished,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsedPublished))
            {
                throw new UpdateManifestException(
                    "Неверная дата «published»: «" + rawPublished + "».");
            }
            publishedAt = parsedPublished;
        }

        var notes = String(root, "notes");
        // The result can be MaxNotesLength + 1 characters, counting the ellipsis.
        if (notes is not null && notes.Length > MaxNotesLength)
            notes = notes[..MaxNotesLength] + "…";

        return new UpdateManifest(
            version,
            packageUrl,
            sha256,
            Size: size,
            Notes: notes,
            Published: publishedAt,
            Signer: String(root, "signer"));
    }

    /// <summary>
    /// Проверяет, что адрес безопасен для загрузки кода: на сети — только https,
    /// http разрешён лишь для loopback (тесты и локальный стенд).
    /// </summary>
    public static void RequireSecure(Uri url, string what = "ленты обновлений")
    {
        // RequireSecure is public and may receive a relative feed address.
        if (!url.IsAbsoluteUri)
            throw new UpdateManifestException("Адрес " + what + " должен быть абсолютным.");

        if (url.Scheme == Uri.UriSchemeHttps)
            return;

        if (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)
            return;

        throw new UpdateManifestException(
            $"Адрес {what} должен начинаться с https:// ({url}).");
    }

    private static string? String(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return null;

        if (element.ValueKind != JsonValueKind.String)
            throw new UpdateManifestException($"Поле «{name}» должно быть строкой.");

        var value = element.GetString()!;
        // A blank string counts as absent, so a blank required field reports that the field is
        // missing.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
