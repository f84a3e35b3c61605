using System.Text.Json.Serialization;

namespace ZennoZo.Licensing;

/// <summary>
/// Подписанный документ лицензии (схема zennozo.license.v1). Читается только после проверки
/// подписи; структура проверяется в <see cref="LicenseVerifier.Validate"/>.
/// </summary>
public sealed record LicenseDocument
{
    /// <summary>Должно быть "zennozo.license.v1".</summary>
    public string Schema { get; init; } = "";

    /// <summary>Номер лицензии, не длиннее 64 символов.</summary>
    public string LicenseId { get; init; } = "";

    /// <summary>Идентификатор установки (Guid), для которой выписана лицензия.</summary>
    public string InstallationId { get; init; } = "";

    public MachineBinding MachineBinding { get; init; } = null!;

    public LicenseCustomer Customer { get; init; } = null!;

    public string? Plan { get; init; }

    public DateTimeOffset IssuedAt { get; init; }

    public DateTimeOffset ValidFrom { get; init; }

    public DateTimeOffset ValidUntil { get; init; }

    /// <summary>Коды модулей как в файле; незнакомые коды пропускаются в <see cref="KnownFeatures"/>.</summary>
    public IReadOnlyList<string> Features { get; init; } = [];

    /// <summary>Модули, известные этой версии.</summary>
    [JsonIgnore]
    public IEnumerable<LicenseFeature> KnownFeatures
    {
        get
        {
            foreach (var code in Features)
                if (LicenseFeatures.TryParse(code, out var feature)) yield return feature;
        }
    }

    /// <summary>Лимиты; отсутствие — без ограничений.</summary>
    public LicenseLimits Limits { get; init; } = new();

    /// <summary>Ключ, которым подписан документ.</summary>
    public string KeyId { get; init; } = "";

    /// <summary>Номер лицензии, которую эта заменяет.</summary>
    public string? Replaces { get; init; }

    /// <summary>Запрос на активацию, по которому выписана лицензия.</summary>
    public string? RequestId { get; init; }

    /// <summary>Подписанный сброс часов: новая эпоха часов при установке.</summary>
    public LicenseClockReset? ClockReset { get; init; }
}

/// <summary>Сброс часов: наибольшее время, которое установка указала в своём запросе.</summary>
public sealed record LicenseClockReset(DateTimeOffset HighestObservedUtc);
