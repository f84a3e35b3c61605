/*
 * Runs a signing server in the user's session on a background task. The task hosts a
 * SignerPipeServer that wraps a CryptoPro signature provider and accepts only the agent service
 * account. EnsureRunning starts the task under a lock, cancelling any earlier run when the account
 * differs. Every served request goes through Write, which updates Last and Served and appends to a
 * daily log. Describe turns that state into a status line, and Dispose cancels the running task.
 */
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Signing.Pipe;

namespace ZennoZo.Tray;

/// <summary>
/// Хост сервера подписи в сессии пользователя: <c>CryptoProLocalSignatureProvider</c> за именованным
/// каналом, открытым только для учётной записи службы агента. Запросы и их исход пишутся в свой журнал.
/// </summary>
public sealed class SignerHost : IDisposable
{
    /// <summary>
    /// _lock guards _cts, _account and _started only; the status properties are written without it.
    /// </summary>
    private readonly object _lock = new(); private CancellationTokenSource? _cts;
    private System.Security.Principal.SecurityIdentifier? _account; private bool _started;
    public event Action<string>? Problem;

    public SignerLogEntry? Last { get; private set; }
    public int Served { get; private set; }
    public bool Running { get; private set; }
    public string? LastProblem { get; private set; }
    public string? PipeName { get; private set; }

    /// <summary>
    /// The local date is read on each write, so entries after midnight go to a new file.
    /// </summary>
    public static string LogFile =>
        Path.Combine(AgentProcess.LogDirectory, $"signer-{DateTime.Now:yyyy-MM-dd}.log");

    /// Поднимает сервер канала для учётной записи службы; повторный вызов для той же записи ничего не делает.
    public void EnsureRunning()
    {
        var account = SignerPipeServer.ServiceAccount("ZennoZoAgent");
        lock (_lock)
        {
            // _started is never cleared, so later calls with an equal SID return here whether or
            // not the task is still running.
            if (_started && Equals(account, _account)) return;
            _cts?.Cancel(); _cts = new CancellationTokenSource();
            // The token is copied before Task.Run, so the task stays tied to this run's source
            // even if _cts is replaced.
            _account = account; _started = true; var ct = _cts.Token;
            _ = Task.Run(() => this.RunAsync(account, ct));
        }
    }

    private async Task RunAsync(System.Security.Principal.SecurityIdentifier account, CancellationToken ct)
    {
        var options = new SigningOptions { AllowPinPrompt = true };
        var provider = new CryptoProLocalSignatureProvider(() => options, () => DateTimeOffset.UtcNow);
        using var me = System.Security.Principal.WindowsIdentity.GetCurrent();
        // The pipe name combines the configured name with the current user's SID, giving each user
        // a separate pipe.
        PipeName = SignerPipeNames.For(options.PipeName, me.User!.Value);
        var server = new SignerPipeServer(provider, PipeName, SignerPipeServer.BuildSecurity(account),
            Write, me.Name);
        try
        {
            Running = true;
            LastProblem = null;
            var attempt = 1;
            while (true)
            {
                try
                {
                    await server.RunAsync(ct);
                    return;
                }
                catch (System.IO.IOException) when (attempt < 10 && !ct.IsCancellationRequested)
                {
                    await Task.Delay(300, ct);
                }
                attempt++;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
        {
            LastProblem = "канал подписи этого пользователя занят другим процессом (второй значок СкладСкан? или чужой процесс — служба его не примет)";
            Problem?.Invoke("Подпись для службы не запущена: " + LastProblem + ".");
        }
        finally
        {
            Running = false;
        }
    }

    /// Строка журнала; ошибка записи файла сервер подписи не роняет.
    private void Write(SignerLogEntry entry)
    {
        // These are updated before the file write, so the status still counts requests whose log
        // line failed.
        Last = entry; Served++;
        try
        {
            Directory.CreateDirectory(AgentProcess.LogDirectory);
            File.AppendAllText(LogFile, $"{entry.At:yyyy-MM-dd HH:mm:ss} {entry.Op,-4} {entry.Outcome,-9} {entry.Code ?? "-"} client={entry.Client ?? "?"} pid={entry.ClientProcessId?.ToString() ?? "?"} cert={entry.Thumbprint ?? "-"} bytes={entry.Length} sha256={entry.Sha256 ?? "-"} purpose=\"{entry.Purpose ?? "-"}\"{Environment.NewLine}");
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException) { }
    }

    public string Describe()
    {
        if (Running)
        {
            var last = Last;
            if (last is null) return "Подпись для службы: готова";
            // Gives, for example, "Подпись для службы: 12 запр., последний 14:05 — подписано".
            return $"Подпись для службы: {Served} запр., последний {last.At:HH:mm} — {Outcome(last)}";
        }
        return "Подпись для службы: " + (LastProblem ?? "не запущена");
    }

    /// <summary>
    /// Unknown outcome strings are shown as they are.
    /// </summary>
    private static string Outcome(SignerLogEntry entry) => entry.Outcome switch
    {
        "signed" => "подписано",
        "waiting" => "ждёт (" + entry.Code + ")",
        "failed" => "ошибка (" + entry.Code + ")",
        "ok" => "ок",
        _ => entry.Outcome,
    };

    public void Dispose()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }
}
