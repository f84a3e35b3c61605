/*
 * Signs content by running the csptest utility as a child process. SignAsync writes the content
 * into a fresh temp folder, builds the command line with Arguments and waits up to Timeout for the
 * process. On success it returns the signature file csptest wrote. Otherwise the output, with the
 * PIN masked, goes to Classify, which maps the last reported error code or falls back to a generic
 * failure. The temp folder is removed whatever the outcome.
 */
using System.Diagnostics;
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

// Запасная подпись через утилиту csptest: вызов csptest -sfsign и разбор кода ошибки.
public static class CsptestCms
{
    /// <summary>
    /// Limits how long SignAsync waits for csptest, including time a user spends in csptest's own
    /// PIN window; when it expires, the process tree is killed.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    // Аргументы csptest. Без PIN и с разрешённым запросом -silent не ставится: csptest покажет своё окно.
    public static IReadOnlyList<string> Arguments(
        string thumbprint, string store, string input, string output, bool detached, string? pin, bool allowPinPrompt)
    {
        // The store's location picks the flag case: a LocalMachine store gives -MY and any other
        // gives -my. The thumbprint is normalized before it is passed.
        var args = new List<string>
        {
            "-sfsign", "-sign",
            "-in", input, "-out", output,
            SigningCertificates.Location(store) == System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine
                ? "-MY" : "-my",
            SigningCertificates.Normalize(thumbprint),
            "-add", "-addsigtime"
        };
        if (detached)
        {
            args.Add("-detached");
        }

        if (!string.IsNullOrEmpty(pin))
        {
            args.Add("-password");
            args.Add(pin);
        }

        // -silent is added whenever a PIN is given or prompting is disallowed, so a null PIN with
        // allowPinPrompt true is the only case that leaves it out.
        if (!allowPinPrompt || !string.IsNullOrEmpty(pin))
        {
            args.Add("-silent");
        }

        return args;
    }

    // Подписывает файл утилитой csptest и возвращает подпись. Бросает SigningFailureException, если
    // КриптоПро CSP не установлен, csptest не запустился или завис, либо завершился с ошибкой.
    public static async Task<byte[]> SignAsync(
        string csptestPath, string thumbprint, string store, byte[] content, bool detached,
        string? pin, bool allowPinPrompt, CancellationToken ct)
    {
        if (!File.Exists(csptestPath))
        {
            throw new SigningFailureException(SignatureResult.Fail(
                "CSP_NOT_INSTALLED", $"csptest не найден: '{csptestPath}' (Signing:CsptestPath). Установлен ли КриптоПро CSP?"));
        }

        // A unique folder per call keeps concurrent signings from sharing data.bin and data.p7s.
        var dir = Path.Combine(Path.GetTempPath(), "zennozo-sign-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var input = Path.Combine(dir, "data.bin");
        var output = Path.Combine(dir, "data.p7s");
        try
        {
            await File.WriteAllBytesAsync(input, content, ct);
            var start = new ProcessStartInfo(csptestPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in Arguments(thumbprint, store, input, output, detached, pin, allowPinPrompt))
            {
                start.ArgumentList.Add(a);
            }

            using var process = Process.Start(start) ?? throw new SigningFailureException(
                SignatureResult.Waiting("SIGNER_UNAVAILABLE", "csptest не запустился."));
            // Both streams are read before waiting, so a full output pipe cannot stall csptest.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException) { }

                // A cancellation by the caller propagates as such; only the internal deadline
                // becomes SIGNER_TIMEOUT.
                ct.ThrowIfCancellationRequested();
                throw new SigningFailureException(SignatureResult.Waiting(
                    "SIGNER_TIMEOUT", "csptest не закончил подпись вовремя (PIN не введён?)."));
            }

            // The PIN is masked before the log can reach any result message.
            var log = Scrub(await stdoutTask + await stderrTask, pin);
            // A zero exit code with no output file still counts as a failure.
            if (process.ExitCode != 0 || !File.Exists(output))
            {
                throw new SigningFailureException(Classify(log, process.ExitCode));
            }

            return await File.ReadAllBytesAsync(output, ct);
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they cannot replace the signing result or the
                // exception already thrown.
                Directory.Delete(dir, recursive: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    // Последний «ErrorCode: 0x…» из журнала csptest переводится через CryptoApiCms.Classify;
    // если код не распознан, остаётся текст, который дала утилита.
    internal static SignatureResult Classify(string log, int exitCode)
    {
        var index = log.LastIndexOf("ErrorCode: 0x", StringComparison.OrdinalIgnoreCase);
        // The span starts right after the 13-character marker and takes at most eight hex digits;
        // for example, a log ending in "ErrorCode: 0x0000001f" yields 31.
        if (index >= 0 && int.TryParse(log.AsSpan(index + 13, Math.Min(8, log.Length - index - 13)),
                System.Globalization.NumberStyles.HexNumber, null, out var error) && error != 0)
        {
            var decoded = CryptoApiCms.Classify(error, Tail(log));
            // A decode that only produces the generic code is dropped in favour of the message
            // that carries the exit code.
            if (decoded.Code != "SIGNING_FAILED")
            {
                return decoded;
            }
        }

        return SignatureResult.Fail("SIGNING_FAILED", $"csptest завершился с ошибкой (код {exitCode}): {Tail(log)}");
    }

    // Текст журнала попадает в ответ программы, а csptest может записать PIN дословно.
    private static string Scrub(string text, string? pin)
    {
        return string.IsNullOrEmpty(pin) ? text : text.Replace(pin, "***", StringComparison.Ordinal);
    }

    private static string Tail(string text)
    {
        var trimmed = text.Trim();
        // For example, a 1000-character log becomes an ellipsis followed by its last 400
        // characters.
        return trimmed.Length <= 400 ? trimmed : "…" + trimmed[^400..];
    }
}
