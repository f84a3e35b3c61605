using System.Text.RegularExpressions;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Имена каналов подписи: у каждого пользователя свой — базовое имя и SID через точку
/// («ZennoZo.Signer.S-1-5-21-…»), так служба по имени знает, чей это трей.
/// </summary>
public static partial class SignerPipeNames
{
    /// <summary>Канал трея пользователя <paramref name="userSid"/>.</summary>
    public static string For(string baseName, string userSid) => baseName + "." + userSid;

    /// <summary>SID из имени канала трея; <c>null</c> — канал не трея с этим базовым именем.</summary>
    public static string? SidOf(string baseName, string pipeName)
    {
        var prefix = baseName + ".";
        if (!pipeName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var sid = pipeName[prefix.Length..];
        return IsSid(sid) ? sid : null;
    }

    /// <summary>Строка — SID в записи S-1-…: «S-1», орган и подорганы числами через дефис.</summary>
    public static bool IsSid(string? text) => text is not null && Sid().IsMatch(text);

    [GeneratedRegex(@"^S-1-\d+(-\d+)+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Sid();
}
