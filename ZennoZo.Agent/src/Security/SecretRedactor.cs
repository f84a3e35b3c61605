using System.Text.RegularExpressions;

namespace ZennoZo.Agent.Security;

/// <summary>
/// Убирает секреты из того, что уходит в поддержку: пароли, PIN-коды, ключи API и токены
/// заменяются на ***REDACTED***.
/// </summary>
public static partial class SecretRedactor
{
    public const string Mask = "***REDACTED***";

    /// <summary>Имена ключей настроек, чьи значения секретны.</summary>
    private static readonly string[] SecretWords = ["password", "pin", "secret", "token", "apikey", "api_key", "credential"];

    /// <summary>Копия разделов настроек, где значения секретных ключей заменены.</summary>
    public static object Configuration(IConfiguration configuration, string[] sections) =>
        sections.ToDictionary(s => s, s => Section(configuration.GetSection(s)));

    private static object? Section(IConfigurationSection section)
    {
        var children = section.GetChildren().ToList();
        if (children.Count == 0)
        {
            return section.Value is null ? null : IsSecret(section.Key) ? Mask : section.Value;
        }

        return children.ToDictionary(c => c.Key, Section);
    }

    private static bool IsSecret(string key) =>
        SecretWords.Any(w => key.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>Текст (журнал, ошибка) с замаскированными значениями секретов и токенами.</summary>
    public static string RedactText(string text)
    {
        text = BearerToken().Replace(text, m => m.Groups[1].Value + Mask);
        text = DeviceToken().Replace(text, Mask);
        return SecretValue().Replace(text, m => m.Groups[1].Value + Mask);
    }

    [GeneratedRegex(@"(Bearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex BearerToken();

    [GeneratedRegex(@"\bsks_[A-Za-z0-9\-_]+")]
    private static partial Regex DeviceToken();

    [GeneratedRegex(@"(""?(?:password|pin|secret|token|apikey|api_key)""?\s*[:=]\s*""?)[^""\s,;&}]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretValue();
}
