using System.Net.Http;
using System.Security.Cryptography;

namespace ZennoZo.Updates;

/// <summary>Пакет не прошёл проверку целостности или подписи — ставить его нельзя.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message)
{
}

/// <summary>
/// Скачивание и проверка пакета обновления. Сначала сверяется SHA-256 из манифеста, затем —
/// подпись Authenticode. Хеш подтверждает, что пакет тот, что описан в манифесте; подпись —
/// кто его выпустил.
/// </summary>
public static class UpdatePackage
{
    /// <summary>Имя пакета в каталоге кэша. У каждой версии своё — наполовину скачанный пакет
    /// версии 1.2 не перепутается с настоящим для 1.3.</summary>
    public static string FileNameFor(UpdateManifest manifest) => $"ZennoZo-{manifest.Version}-x64.msi";

    /// <summary>
    /// Скачивает пакет в каталог, проверяет его и возвращает путь. Скачивание идёт во временный
    /// файл: пока пакет не проверен целиком, под именем, которое ждёт установщик, его быть не должно.
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(
        HttpClient http,
        UpdateManifest manifest,
        string directory,
        bool requireSignature,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, FileNameFor(manifest));
        var partial = target + ".partial";
        // A .partial file left over from an interrupted run is removed so that FileMode.CreateNew
        // below does not fail on it.
        TryDelete(partial);

        try
        {
            using (var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Сервер обновлений ответил {(int)response.StatusCode} {response.ReasonPhrase}.");

                // The manifest size takes priority over Content-Length. Progress is reported only
                // when this is positive: for 5,000,000 expected bytes, 1,250,000 read reports
                // 0.25. Without either value, no progress is reported.
                var expected = manifest.Size ?? response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                // CreateNew with FileShare.None fails if the file already exists and keeps others
                // from opening it while it is written.
                await using var file = new FileStream(
                    partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    total += read;
                    // Размер сверяется по ходу, а не после: огромный «пакет» упирается в диск
                    // и в проверку, которая его всё равно отклонит.
                    if (manifest.Size is { } declared && total > declared)
                        throw new UpdateVerificationException($"Пакет больше заявленного размера ({declared} байт).");

                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    if (expected is > 0)
                        progress?.Report((double)total / expected.Value);
                }

                // This catches a stream that ended early. The loop above only rejects downloads
                // that grow past the declared size.
                if (manifest.Size is { } size && total != size)
                    throw new UpdateVerificationException($"Размер пакета {total} байт, ожидалось {size}.");
            }

            VerifyHash(partial, manifest.Sha256);
            // File.Move throws if the destination exists, so a leftover package from an earlier
            // attempt is removed first.
            TryDelete(target);
            File.Move(partial, target);
            // The signature is checked only after the move, and the catch below deletes the target
            // as well, so a package that fails here does not stay under the name the installer
            // expects.
            VerifySignature(target, manifest.Signer, requireSignature);
            return target;
        }
        catch
        {
            // This also runs on cancellation and HTTP errors, so no partial or unverified file is
            // left in the cache.
            TryDelete(partial);
            TryDelete(target);
            throw;
        }
    }

    /// <summary>Сверяет SHA-256 файла с ожидаемым из манифеста. Проверяется первым: подпись файла
    /// ничего не говорит о том, тот ли это пакет, что описан в манифесте.</summary>
    public static void VerifyHash(string path, string expectedSha256)
    {
        byte[] actual;
        using (var file = File.OpenRead(path))
            actual = SHA256.HashData(file);

        byte[] expected;
        try
        {
            // The hex string may be upper or lower case. An odd length or a non-hex character
            // throws FormatException, which is reported as a bad manifest.
            expected = Convert.FromHexString(expectedSha256.Trim());
        }
        catch (FormatException)
        {
            throw new UpdateVerificationException("Неверная контрольная сумма SHA-256 в манифесте.");
        }

        // Сравнение за постоянное время — привычка, а не необходимость: входы у обоих не секретные.
        if (expected.Length != actual.Length ||
            !CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new UpdateVerificationException(
                "Контрольная сумма SHA-256 не совпадает: пакет повреждён или подменён " +
                $"(получено {Convert.ToHexString(actual).ToLowerInvariant()}).");
    }

    /// <summary>Проверяет подпись пакета. Неподписанный пакет отвергается, если подпись обязательна
    /// (<paramref name="requireSignature"/>) или задан ожидаемый издатель.</summary>
    public static void VerifySignature(string path, string? expectedSigner, bool requireSignature)
    {
        var check = Authenticode.Verify(path);
        switch (check.Status)
        {
            case SignatureStatus.Valid:
                // The match is a case-insensitive substring of the certificate subject, not an
                // exact comparison.
                if (expectedSigner is not null &&
                    check.Subject?.Contains(expectedSigner, StringComparison.OrdinalIgnoreCase) != true)
                    throw new UpdateVerificationException(
                        $"Пакет подписан не тем издателем: {check.Subject}.");
                break;
            case SignatureStatus.Invalid:
                throw new UpdateVerificationException("Подпись пакета недействительна: " + check.Detail);
            case SignatureStatus.NotSigned:
                // Naming an expected publisher makes a signature mandatory even when
                // requireSignature is false.
                if (requireSignature || expectedSigner is not null)
                    throw new UpdateVerificationException("Пакет не подписан, а подпись обязательна.");
                break;
        }
    }

    private static void TryDelete(string path)
    {
        // Удаление — попытка: ошибки ввода-вывода и отказ в доступе не мешают дальнейшей работе.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
