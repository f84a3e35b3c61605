using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZennoZo.Licensing;

/// <summary>
/// Текст копии <see cref="LicenseAnchor"/> для хранилищ: "zz1.{json base64}.{HMAC-SHA256 base64}",
/// ключ HMAC выводится из ключа компьютера.
/// </summary>
public static class ProtectedLicenseState
{
    private const string Version = "zz1";

    /// <summary>Защищает состояние ключом компьютера из самого состояния.</summary>
    public static string Protect(LicenseAnchor anchor)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(anchor, LicenseJson.Options);
        return $"{Version}.{Convert.ToBase64String(payload)}.{Convert.ToBase64String(Mac(anchor.MachineKey, payload))}";
    }

    /// <summary>
    /// Читает копию: null — Missing; не разбирается — Unreadable; защищена ключом другого
    /// компьютера — OtherMachine; изменена — Tampered. Состояние возвращается только при Ok.
    /// </summary>
    public static (AnchorReadStatus Status, LicenseAnchor? Anchor) Read(string? text, string machineKey)
    {
        if (text is null) return (AnchorReadStatus.Missing, null);

        byte[] payload, mac;
        var parts = text.Split('.');
        if (parts.Length != 3 || parts[0] != Version) return (AnchorReadStatus.Unreadable, null);
        try
        {
            payload = Convert.FromBase64String(parts[1]);
            mac = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException)
        {
            return (AnchorReadStatus.Unreadable, null);
        }

        var ours = CryptographicOperations.FixedTimeEquals(mac, Mac(machineKey, payload));
        LicenseAnchor? anchor;
        try
        {
            anchor = JsonSerializer.Deserialize<LicenseAnchor>(payload, LicenseJson.Options);
        }
        catch (JsonException)
        {
            anchor = null;
        }

        if (ours)
            return anchor is null ? (AnchorReadStatus.Unreadable, null) : (AnchorReadStatus.Ok, anchor);
        // Not our key: a state sealed on another computer still verifies with the key it names.
        return anchor is not null
               && !string.Equals(anchor.MachineKey, machineKey, StringComparison.Ordinal)
               && CryptographicOperations.FixedTimeEquals(mac, Mac(anchor.MachineKey, payload))
            ? (AnchorReadStatus.OtherMachine, null)
            : (AnchorReadStatus.Tampered, null);
    }

    private static byte[] Mac(string machineKey, byte[] payload) =>
        HMACSHA256.HashData(Encoding.UTF8.GetBytes("ZennoZo.license-state:" + machineKey), payload);
}
