using Microsoft.Win32;

namespace ZennoZo.Licensing;

/// <summary>
/// Идентичность этого компьютера: MachineGuid из реестра Windows; в других системах — собственный
/// постоянный идентификатор системы (/etc/machine-id), а если его нет — имя компьютера, но никогда
/// не пустая строка. Ключ подтверждения TPM не читается (пустая строка — недоступен).
/// </summary>
public sealed class MachineIdentitySource : IMachineIdentitySource
{
    private readonly Lazy<string> _machineGuid = new(ReadMachineGuid);

    /// <inheritdoc />
    public string MachineGuid => _machineGuid.Value;

    /// <inheritdoc />
    public string TpmEndorsementKeySha256 => "";

    private static string ReadMachineGuid()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return (key?.GetValue("MachineGuid") as string)?.Trim() ?? "";
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return "";
            }
        }

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                var id = File.ReadAllText(path).Trim();
                if (id.Length > 0) return id;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return Environment.MachineName;
    }
}
