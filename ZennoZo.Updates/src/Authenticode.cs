/*
 * Decides whether an update file carries a valid Authenticode signature by calling WinVerifyTrust
 * through P/Invoke and, on success, reading the signer certificate from the file. Verify is the
 * entry point: off Windows it returns NotSigned without touching the file, and on Windows it hands
 * off to VerifyOnWindows. That method builds the native structures, runs a verify call, and then
 * always runs a matching close call and frees its unmanaged buffer. The result's Detail holds
 * either the hex status code or an error message.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace ZennoZo.Updates;

/// <summary>Состояние подписи пакета обновления.</summary>
public enum SignatureStatus
{
    /// <summary>На файле нет подписи Authenticode.</summary>
    NotSigned,

    /// <summary>Подпись действительна.</summary>
    Valid,

    /// <summary>Подпись есть, но недействительна.</summary>
    Invalid,
}

/// <summary>Результат проверки подписи Authenticode.</summary>
public readonly record struct SignatureCheck(
    SignatureStatus Status,
    string? Subject = null,
    string? Thumbprint = null,
    string? Detail = null);

/// <summary>
/// Проверка подписи Authenticode файла через WinVerifyTrust. Проверить её можно только в Windows;
/// в других системах файл считается неподписанным — обязательная подпись тогда отклоняет пакет.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// These WinVerifyTrust results map to NotSigned rather than Invalid; they are compared as
    /// unsigned values after the native int is cast.
    /// </summary>
    private const uint TrustNoSignature = 0x800B0100;
    private const uint TrustSubjectFormUnknown = 0x800B0003;
    private const uint TrustProviderUnknown = 0x800B0001;

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>Проверяет подпись файла.</summary>
    public static SignatureCheck Verify(string path)
    {
        if (!OperatingSystem.IsWindows())
            return new SignatureCheck(SignatureStatus.NotSigned,
                Detail: "Подпись Authenticode проверяется только в Windows: в этой системе её проверить нельзя.");
        return VerifyOnWindows(path);
    }

    [SupportedOSPlatform("windows")]
    private static SignatureCheck VerifyOnWindows(string path)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = Path.GetFullPath(path),
        };
        // WinTrustData refers to the file info only by pointer, so the file info is copied into
        // unmanaged memory that this method owns and frees in the finally block.
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
        // structure to destroy.
        Marshal.StructureToPtr(fileInfo, filePtr, false);
        var data = new WinTrustData
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
            dwUIChoice = 2,          // WTD_UI_NONE
            fdwRevocationChecks = 0, // WTD_REVOKE_NONE
            dwUnionChoice = 1,       // WTD_CHOICE_FILE
            pFile = filePtr,
            dwStateAction = 1,       // WTD_STATEACTION_VERIFY
        };
        var action = GenericVerifyV2;
        try
        {
            // The unchecked cast turns a negative native result into a uint, so it can match the
            // constants and print as eight hex digits, such as 0x800B0100.
            var result = unchecked((uint)WinVerifyTrust(new IntPtr(-1), ref action, ref data));
            if (result is TrustNoSignature or TrustSubjectFormUnknown or TrustProviderUnknown)
                return new SignatureCheck(SignatureStatus.NotSigned, Detail: $"0x{result:X8}");
            // Only 0 counts as trusted; any other code not matched above means a signature is
            // present but was rejected.
            if (result != 0)
                return new SignatureCheck(SignatureStatus.Invalid, Detail: $"WinVerifyTrust: 0x{result:X8}");

            try
            {
                // Для подписанного файла у X509CertificateLoader замены нет.
#pragma warning disable SYSLIB0057
                using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
                return new SignatureCheck(SignatureStatus.Valid, signer.Subject, signer.Thumbprint);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Trust is already established here, so a failure to read the certificate still
                // reports Valid, with no Subject or Thumbprint.
                return new SignatureCheck(SignatureStatus.Valid, Detail: ex.Message);
            }
        }
        finally
        {
            // The close call reuses the same action and data with only the state action changed,
            // so it releases the state from the verify call even after early returns.
            data.dwStateAction = 2;  // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // DestroyStructure frees the marshaled path string inside the buffer before
            // FreeHGlobal releases the buffer itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// The field order and types must match the native layout, because StructureToPtr copies the
    /// struct field by field into the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// This struct is passed by ref, so the native verify call can write hWVTStateData back for the
    /// later close call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
