/*
 * Validates 1C infobase settings with generated regexes: a server host with an optional port, an
 * infobase name, and an absolute Windows path. Each check rejects null or empty input.
 */
using System.Text.RegularExpressions;

namespace ZennoZo.Agent.Setup;

public static partial class OneCInfoBase
{
    public const string File = "file";
    public const string Server = "server";

    /// <summary>
    /// The host is 1 to 253 characters and must start and end with a letter or digit.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9](?:[A-Za-z0-9\-\.]{0,251}[A-Za-z0-9])?(?::(?<port>[0-9]{1,5}))?$")]
    private static partial Regex ServerPattern();

    [GeneratedRegex(@"^[\p{L}\p{N}_][\p{L}\p{N}_\-\.]{0,63}$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// Matches a drive root such as C:\ or a UNC prefix \\host\share\.
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Za-z]:\\|\\\\[^\\/:*?""<>|]+\\[^\\/:*?""<>|]+)")]
    private static partial Regex AbsoluteWindowsPath();

    public static bool IsServerAddress(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        var match = ServerPattern().Match(value);
        if (!match.Success) return false;
        if (!match.Groups["port"].Success) return true;
        // The regex allows at most five digits, so parsing cannot overflow, but 70000 still fails
        // the range check.
        var port = int.Parse(match.Groups["port"].Value);
        return port is >= 1 and <= 65535;
    }

    public static bool IsInfoBaseName(string? value) =>
        !string.IsNullOrEmpty(value) && NamePattern().IsMatch(value);

    public static bool IsFilePath(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 260 || value.Contains('"')) return false;
        return AbsoluteWindowsPath().IsMatch(value);
    }
}
