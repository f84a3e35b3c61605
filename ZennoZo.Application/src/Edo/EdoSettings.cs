/*
 * Holds the EDO settings as one mutable object: organization details, the chosen provider, the
 * exchange environment and signing parameters. Derived flags are marked JsonIgnore, so they are
 * computed on each read and not serialized. Validate collects human-readable messages instead of
 * throwing, and an empty list means the settings may be saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZennoZo.Application.Edo;

/// <summary>ЭДО: реквизиты организации, провайдер УПД и параметры подписи.</summary>
public sealed class EdoSettings
{
    public const string ProviderNone = "none";
    public const string ProviderFake = "fake";
    public const string ProviderAstral = "astral";

    public string OrganizationName { get; set; }
    public string Inn { get; set; }
    public string Kpp { get; set; }
    public string ParticipantId { get; set; }
    public string Address { get; set; }

    /// <summary>Провайдер ЭДО: none | fake | astral.</summary>
    public string Provider { get; set; } = ProviderNone;

    /// <summary>Контур обмена: test | production.</summary>
    public string Environment { get; set; } = "test";

    /// <summary>Подпись: local или operator.</summary>
    public string SigningMode { get; set; } = "local";

    /// <summary>Отпечаток сертификата для УПД, SHA-1.</summary>
    public string CertificateThumbprint { get; set; }
    /// <summary>Подписант для УПД: ФИО и должность.</summary>
    public string SignerName { get; set; }
    public string SignerPosition { get; set; }

    public DateTimeOffset? UpdatedAt { get; set; }
    public string UpdatedBy { get; set; }

    public bool AutoMatch { get; set; } = true;

    public bool AutoBuyerTitle { get; set; } = true;

    [JsonIgnore]
    public bool HasProvider => !string.IsNullOrWhiteSpace(Provider) && !Provider.Equals(ProviderNone, StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool LocalSigning => !SigningMode.Equals("operator", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public string NormalizedThumbprint => new string(
        (CertificateThumbprint ?? "").Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// A shallow copy is enough here because every property is a string, bool or nullable
    /// DateTimeOffset.
    /// </summary>
    public EdoSettings Clone() => (EdoSettings)MemberwiseClone();

    /// <summary>Ошибки — список причин; пустой — можно сохранять. Пустые поля допустимы.</summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (!string.IsNullOrWhiteSpace(Inn))
        {
            // Only the trimmed value is checked, so surrounding spaces pass but remain in the
            // stored Inn.
            var n = Inn.Trim().Length;
            if (n is not (10 or 12) || !Inn.Trim().All(char.IsAsciiDigit))
                errors.Add("ИНН — 10 цифр (организация) или 12 (ИП).");
        }
        // KPP accepts ASCII letters as well as digits.
        if (!string.IsNullOrWhiteSpace(Kpp) && (Kpp.Trim().Length != 9 || !Kpp.Trim().All(char.IsAsciiLetterOrDigit)))
            errors.Add("КПП — 9 знаков.");
        // These checks are case-sensitive, unlike LocalSigning, so "Test" or null fails.
        if (Environment is not ("test" or "production"))
            errors.Add("Контур: test или production.");
        if (SigningMode is not ("local" or "operator"))
            errors.Add("Подпись: local или operator.");
        // The check runs on the normalized form, so separators pass as long as 40 hex digits
        // remain.
        if (!string.IsNullOrWhiteSpace(CertificateThumbprint) && NormalizedThumbprint.Length != 40)
            errors.Add("Отпечаток сертификата — 40 шестнадцатеричных знаков (SHA-1).");
        return errors;
    }
}
