using System.Text.RegularExpressions;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Устойчивое имя значения перечисления в API: UPPER_SNAKE_CASE (CzAcceptance → CZ_ACCEPTANCE).</summary>
public static partial class ApiEnum
{
    public static string Name<T>(T value) where T : struct, Enum =>
        WordBoundary().Replace(value.ToString(), "_").ToUpperInvariant();

    [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
    private static partial Regex WordBoundary();
}
