namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Запись журнала сервера подписи о запросе из канала.
/// </summary>
/// <param name="At">Время запроса, местное.</param>
/// <param name="Op">Операция протокола: list, get, test, sign.</param>
/// <param name="Outcome">Исход: signed, waiting, failed или ok.</param>
/// <param name="Code">Код ошибки подписи, если была.</param>
/// <param name="Client">Учётная запись клиента канала.</param>
/// <param name="ClientProcessId">Процесс клиента канала.</param>
/// <param name="Thumbprint">Отпечаток сертификата из запроса.</param>
/// <param name="Length">Размер подписываемого содержимого, байт.</param>
/// <param name="Sha256">SHA-256 подписываемого содержимого (hex).</param>
/// <param name="Purpose">Что подписывается — со слов вызывающего.</param>
public sealed record SignerLogEntry(
    DateTimeOffset At,
    string Op,
    string Outcome,
    string? Code,
    string? Client,
    int? ClientProcessId,
    string? Thumbprint,
    int Length,
    string? Sha256,
    string? Purpose);
