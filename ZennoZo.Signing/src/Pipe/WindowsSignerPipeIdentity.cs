/*
 * The SID of the account running the process at the server end of a connected pipe is found in
 * four steps. Windows is asked for the server's process id, that process is opened with limited
 * query access, its token is opened for query, and the user SID is read through WindowsIdentity.
 * Every failure returns an empty string and puts the reason in problem, which is null on success.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Учётная запись сервера канала в Windows: процесс сервера (GetNamedPipeServerProcessId) и его маркер доступа.
/// Вне Windows не определяется.
/// </summary>
public sealed class WindowsSignerPipeIdentity : ISignerPipeIdentity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    public string ServerSid(NamedPipeClientStream pipe, string pipeName, out string? problem)
    {
        problem = null;
        if (!OperatingSystem.IsWindows())
        {
            problem = "Владелец канала подписи определяется только в Windows.";
            return "";
        }

        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId))
        {
            // GetLastWin32Error is meaningful here because the import sets SetLastError = true.
            problem = $"Процесс сервера канала {pipeName} не определён (ошибка {Marshal.GetLastWin32Error()}).";
            return "";
        }

        using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        // OpenProcess signals failure with an invalid handle, and the token is opened only when
        // the handle is valid. The error code reported is therefore from whichever of the two
        // calls failed.
        if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out var token))
        {
            problem = $"Учётная запись процесса {processId} канала {pipeName} не читается (ошибка {Marshal.GetLastWin32Error()}).";
            return "";
        }

        // Both the token and the identity are disposed when the SID has been read.
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            return identity.User?.Value ?? "";
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
}
