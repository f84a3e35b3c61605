/*
 * The local machine's WTS sessions are enumerated and each session's user name and domain are
 * turned into a SID. The result answers whether anyone is active and whether a given SID has a
 * session. Sessions with no user name, or whose account cannot be translated, are dropped. A
 * failed enumeration gives null, which AnyActive turns into false and IsSignedIn passes on as
 * null, meaning unknown. Every native buffer is released with WTSFreeMemory in a finally block.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Сеансы Windows (WTS): кто вошёл в систему. Отключённый сеанс — тоже вход: трей в нём работает.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSignerSessions : ISignerSessions
{
    private const int WtsActive = 0;
    private const int WtsDisconnected = 4;
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    /// <summary>
    /// Only active sessions count here, unlike IsSignedIn, which also accepts disconnected ones.
    /// </summary>
    public bool AnyActive() => Sessions()?.Any(s => s.State == WtsActive) ?? false;

    public bool? IsSignedIn(string sid)
    {
        var sessions = Sessions();
        if (sessions is null) return null;
        // SIDs are compared ignoring case, so a lower-case SID string given by a caller still
        // matches.
        return sessions.Any(s => (s.State is WtsActive or WtsDisconnected)
                                 && string.Equals(s.Sid, sid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Сеансы с пользователем; <c>null</c> — список сеансов не получен.</summary>
    private static List<(int State, string Sid)>? Sessions()
    {
        // A zero server handle means the local machine, and reserved 0 with version 1 are the
        // values the API requires.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count)) return null;
        try
        {
            var result = new List<(int, string)>();
            var size = Marshal.SizeOf<SessionInfo>();
            for (var i = 0; i < count; i++)
            {
                // The buffer holds count entries back to back, each Marshal.SizeOf apart.
                // SessionInfo must therefore keep the native field order: session id, station name
                // pointer, state.
                var info = Marshal.PtrToStructure<SessionInfo>(buffer + i * size);
                var user = Query(info.SessionId, WtsUserName);
                if (string.IsNullOrEmpty(user)) continue;
                try
                {
                    // A missing domain becomes an empty string, so only the user name is
                    // translated. An account that cannot be mapped throws a SystemException, and
                    // that session is skipped.
                    var sid = new NTAccount(Query(info.SessionId, WtsDomainName) ?? "", user)
                        .Translate(typeof(SecurityIdentifier)).Value;
                    result.Add((info.State, sid));
                }
                catch (SystemException) { }
            }

            return result;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? Query(int sessionId, int infoClass)
    {
        // The byte count is ignored because the string is read up to its terminating null.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _)) return null;
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
