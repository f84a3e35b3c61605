/*
 * Stores the protected licence state as a string value under the local-machine or current-user
 * hive, chosen once at construction. Each read or write opens the base key anew and disposes it,
 * and runs synchronously inside a completed task without checking the token. On non-Windows
 * systems, or on security, access or I/O errors, reads yield null and writes yield false rather
 * than throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Монотонная «последняя достоверная точка времени» в защищённом виде, хранимая в реестре.
    /// Две копии — HKLM и HKCU. Оператор с администраторскими правами всё ещё способен удалить
    /// ключ реестра.
    /// </summary>
    public sealed class RegistryLicenseAnchorStore : ILicenseAnchorStore
    {
        private const string KeyPath = "SOFTWARE\\ZennoZo\\Licensing";
        private const string ValueName = "Anchor";

        private readonly bool machine;

        /// <summary>
        /// machine=true → HKLM (требует SYSTEM/Administrators; для сервиса), иначе HKCU.
        /// Ключ: SOFTWARE\ZennoZo\Licensing, значение Anchor.
        /// </summary>
        public RegistryLicenseAnchorStore(bool machine) => this.machine = machine;

        public string Name => this.machine ? "registry-hklm" : "registry-hkcu";

        /// <inheritdoc />
        public Task<string?> ReadAsync(CancellationToken ct = default)
        {
            // A non-Windows read yields null, the same result as an absent key or value.
            if (!OperatingSystem.IsWindows()) return Task.FromResult<string?>(null);
            try
            {
                using var hive = this.Hive();
                using var key = hive.OpenSubKey(KeyPath);
                // A missing key, a missing value and a value of non-string type all come back as
                // null.
                return Task.FromResult(key?.GetValue(ValueName) as string);
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
                return Task.FromResult<string?>(null);
            }
        }

        /// <inheritdoc />
        public Task<bool> WriteAsync(string protectedState, CancellationToken ct = default)
        {
            if (!OperatingSystem.IsWindows()) return Task.FromResult(false);
            try
            {
                using var hive = this.Hive();
                // Creates any missing part of the path, so the first write succeeds on a machine
                // that never had the key.
                using var key = hive.CreateSubKey(KeyPath, writable: true)!;
                key.SetValue(ValueName, protectedState, RegistryValueKind.String);
                return Task.FromResult(true);
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Registry64 pins the 64-bit view, so a 32-bit process is not redirected to a different
        /// key than a 64-bit one.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private RegistryKey Hive() => RegistryKey.OpenBaseKey(
            this.machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            RegistryView.Registry64);
    }
}
