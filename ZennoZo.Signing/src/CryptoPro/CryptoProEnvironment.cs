/*
 * Reports whether the CSP is installed, with its version and serial, and which smart-card readers
 * exist and whether each holds a card. The install check walks the installer's product records and
 * stops at the first match. The reader check opens a PC/SC context, reads names and states once
 * without waiting, and always releases the context. A failed PC/SC call gives an empty or
 * card-less answer.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Окружение КриптоПро в Windows: установленный CSP и его серийный номер — из записей установщика
/// Windows, считыватели — через PC/SC (winscard). В других системах КриптоПро здесь не ищется.
/// </summary>
public sealed class CryptoProEnvironment : ICryptoProEnvironment
{
    /// <summary>
    /// S-1-5-18 is the LocalSystem SID, under which per-machine installs are recorded.
    /// </summary>
    private const string InstallerProducts =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";

    public CryptoProInfo DescribeCryptoPro()
    {
        if (!OperatingSystem.IsWindows())
            return new CryptoProInfo(false, null, null, "КриптоПро CSP определяется только в Windows.");

        using var products = Registry.LocalMachine.OpenSubKey(InstallerProducts);
        foreach (var id in products?.GetSubKeyNames() ?? [])
        {
            using var properties = products!.OpenSubKey(id + @"\InstallProperties");
            var name = properties?.GetValue("DisplayName") as string;
            // Both the Cyrillic and the Latin name are accepted, ignoring case; if several
            // products match, the first one listed wins.
            if (name is null || !(name.StartsWith("КриптоПро CSP", StringComparison.OrdinalIgnoreCase)
                                  || name.StartsWith("CryptoPro CSP", StringComparison.OrdinalIgnoreCase)))
                continue;

            // A blank or missing ProductID gives a null serial with a not-entered message;
            // otherwise the serial is trimmed.
            var serial = properties!.GetValue("ProductID") as string;
            return new CryptoProInfo(true, properties.GetValue("DisplayVersion") as string,
                string.IsNullOrWhiteSpace(serial) ? null : serial.Trim(),
                string.IsNullOrWhiteSpace(serial)
                    ? $"{name}: серийный номер не введён (пробный период или лицензия не активирована)."
                    : $"{name}: серийный номер введён.");
        }

        return new CryptoProInfo(false, null, null, "КриптоПро CSP не найден среди установленных программ.");
    }

    public IReadOnlyList<SmartCardReader> Readers()
    {
        if (!OperatingSystem.IsWindows()) return [];
        if (SCardEstablishContext(0 /* SCARD_SCOPE_USER */, IntPtr.Zero, IntPtr.Zero, out var context) != 0) return [];
        try
        {
            var length = 0;
            // The first call passes no buffer and learns the size in characters; the second call
            // fills a buffer of that size.
            if (SCardListReaders(context, null, null, ref length) != 0 || length == 0) return [];
            var buffer = new char[length];
            if (SCardListReaders(context, null, buffer, ref length) != 0) return [];
            // Names come back NUL-terminated and closed by an extra NUL; RemoveEmptyEntries drops
            // the empty tail.
            var names = new string(buffer, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0) return [];

            var states = names.Select(n => new ReaderState { Reader = n, Atr = new byte[36] }).ToArray();
            // With timeout 0 and every CurrentState left at 0, the call returns the present states
            // at once; if it fails, known is false and every reader is reported without a card.
            var known = SCardGetStatusChange(context, 0, states, states.Length) == 0;
            // SCARD_STATE_PRESENT = 0x20: в считывателе есть карта.
            return states.Select(s => new SmartCardReader(s.Reader, known && (s.EventState & 0x20) != 0)).ToList();
        }
        finally
        {
            SCardReleaseContext(context);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReaderState
    {
        public string Reader;
        public IntPtr UserData;
        public uint CurrentState;
        public uint EventState;
        public uint AtrLength;
        /// <summary>
        /// Atr is marshalled inline with SizeConst 36, so every instance needs an array of exactly
        /// that length, as Readers supplies.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] Atr;
    }

    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(IntPtr context, string? groups, char[]? readers, ref int length);

    [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
    private static extern int SCardGetStatusChange(IntPtr context, int timeout, [In, Out] ReaderState[] states, int count);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(IntPtr context);
}
