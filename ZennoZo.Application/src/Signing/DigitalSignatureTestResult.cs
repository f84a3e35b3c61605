namespace ZennoZo.Application.Signing;

/// <summary>Один диагностический шаг проверки электронной подписи.</summary>
/// <param name="Key">Ключ шага.</param>
/// <param name="Title">Человекочитаемое название шага.</param>
/// <param name="Ok">Шаг пройден.</param>
/// <param name="Detail">Пояснение (например, текст ошибки при неудаче).</param>
/// <param name="Skipped">Шаг пропущен.</param>
public sealed record DiagnosticCheck(string Key, string Title, bool Ok, string? Detail = null, bool Skipped = false);

/// <summary>Итог диагностики электронной подписи.</summary>
/// <param name="Thumbprint">Отпечаток проверенного сертификата.</param>
/// <param name="Ok">Подпись признана корректной.</param>
/// <param name="Checks">Шаги диагностики в порядке выполнения.</param>
/// <param name="Certificate">Сводка сертификата или null.</param>
public sealed record SignatureTestReport(
    string Thumbprint,
    bool Ok,
    IReadOnlyList<DiagnosticCheck> Checks,
    SigningCertificate? Certificate);
