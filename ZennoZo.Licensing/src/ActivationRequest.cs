using System.Security.Cryptography;
using System.Text.Json;

namespace ZennoZo.Licensing;

/// <summary>
/// Запрос на активацию или перенос (файл .ssreq). Ничего никуда не отправляется: администратор
/// передаёт файл для выпуска лицензии.
/// </summary>
public sealed record ActivationRequest
{
    /// <summary>Формат файла запроса.</summary>
    public string Format => "zennozo.activation-request.v1";

    /// <summary>"activation" или "rehost".</summary>
    public string Kind { get; init; } = "activation";

    public string RequestId { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }

    public string InstallationId { get; init; } = "";

    public MachineBinding MachineBinding { get; init; } = null!;

    public LicenseCustomer Organization { get; init; } = null!;

    public string ZennoZoVersion { get; init; } = "";

    public string ComputerName { get; init; } = "";

    /// <summary>Наибольшее время, которое видела установка; по нему выпускается сброс часов.</summary>
    public DateTimeOffset HighestObservedUtc { get; init; }

    public string? CurrentLicenseId { get; init; }

    /// <summary>Перенос: отпущенный файл лицензии целиком, в base64.</summary>
    public string? ReleasedLicense { get; init; }

    public DateTimeOffset? ReleasedAt { get; init; }

    /// <summary>Номер запроса: время создания (UTC) и случайный хвост.</summary>
    public static string NewRequestId(DateTimeOffset now) =>
        $"REQ-{now.UtcDateTime:yyyyMMdd-HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}";

    /// <summary>Содержимое файла .ssreq.</summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this, LicenseJson.Options);
}
