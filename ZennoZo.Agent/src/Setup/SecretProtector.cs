using System.Security.Cryptography;
using System.Text;

namespace ZennoZo.Agent.Setup;

/// <summary>
/// Защита секретов настроек через DPAPI: в режиме службы — ключом машины, иначе — пользователя.
/// Где DPAPI нет (не Windows), защитить нельзя: <see cref="Protect"/> отвечает null,
/// и вызывающий не хранит секрет открытым.
/// </summary>
public static class SecretProtector
{
    private const string Prefix = "dpapi:";

    public static string? Protect(string secret, bool serviceMode)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var scope = serviceMode ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        return Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, scope));
    }

    /// <summary>Открытый секрет, или null, если значения нет или его не открыть здесь.</summary>
    public static string? TryUnprotect(string? stored)
    {
        if (stored is null || !stored.StartsWith(Prefix, StringComparison.Ordinal) || !OperatingSystem.IsWindows()) return null;
        try
        {
            var bytes = Convert.FromBase64String(stored[Prefix.Length..]);
            // The scope is not needed to unprotect: the blob records it.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
