using System.Security.Cryptography;
using System.Text;

namespace ZennoZo.Licensing;

/// <summary>
/// Привязка лицензии к установке и компьютеру: SHA-256 значений перечисленных факторов.
/// </summary>
/// <param name="Hash">64 шестнадцатеричных символа.</param>
/// <param name="Factors">Факторы в порядке хеширования; всегда есть "installation-id".</param>
public sealed record MachineBinding(string Hash, IReadOnlyList<string> Factors);

/// <summary>Ключ компьютера и привязка лицензии к нему.</summary>
public static class MachineBindings
{
    public const string InstallationFactor = "installation-id";
    public const string MachineGuidFactor = "machine-guid";
    public const string TpmFactor = "tpm-ek";

    /// <summary>Ключ этого компьютера: 64 шестнадцатеричных символа.</summary>
    public static string MachineKey(IMachineIdentitySource machine) =>
        Sha256($"{MachineGuidFactor}={Normalize(machine.MachineGuid)}\n{TpmFactor}={Normalize(machine.TpmEndorsementKeySha256)}\n");

    /// <summary>Привязка по установке и тем факторам компьютера, что удалось получить.</summary>
    public static MachineBinding Create(string installationId, IMachineIdentitySource machine)
    {
        var factors = new[] { InstallationFactor, MachineGuidFactor, TpmFactor }
            .Where(f => !string.IsNullOrEmpty(Value(f, installationId, machine)))
            .ToList();
        return new MachineBinding(Hash(factors, installationId, machine) ?? "", factors);
    }

    /// <summary>
    /// Совпадает ли привязка с этой установкой и компьютером: каждый её фактор должен быть доступен
    /// сейчас и дать тот же хеш.
    /// </summary>
    public static bool Matches(MachineBinding binding, string installationId, IMachineIdentitySource machine) =>
        Hash(binding.Factors, installationId, machine) is { } hash
        && string.Equals(hash, binding.Hash, StringComparison.OrdinalIgnoreCase);

    private static string? Hash(IEnumerable<string> factors, string installationId, IMachineIdentitySource machine)
    {
        var text = new StringBuilder();
        foreach (var factor in factors)
        {
            var value = Value(factor, installationId, machine);
            // An unknown or unavailable factor cannot match.
            if (string.IsNullOrEmpty(value)) return null;
            text.Append(factor).Append('=').Append(value).Append('\n');
        }
        return Sha256(text.ToString());
    }

    private static string? Value(string factor, string installationId, IMachineIdentitySource machine) => factor switch
    {
        InstallationFactor => Guid.TryParse(installationId, out var id) ? id.ToString("D") : null,
        MachineGuidFactor => Normalize(machine.MachineGuid),
        TpmFactor => Normalize(machine.TpmEndorsementKeySha256),
        _ => null,
    };

    private static string Normalize(string? value) => (value ?? "").Trim().ToLowerInvariant();

    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
