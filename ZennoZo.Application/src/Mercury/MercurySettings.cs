/*
 * Holds the settings for the Mercury integration: the selected provider, organization and API
 * credentials, endpoints, enterprise sites and allocation policies. Callers find the site for a
 * warehouse location with EnterpriseFor, then pass that site to PolicyFor to get its policy.
 * Validate checks the settings against the chosen provider, and Clone copies them through a JSON
 * round trip.
 */
using System.Linq;
using System.Text.Json;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>Настройки интеграции с Меркурием (секреты — в зашифрованном виде).</summary>
public sealed class MercurySettings
{
    public const string ProviderNone = "none";
    public const string ProviderFake = "fake";
    public const string ProviderVetIs = "vetis";

    public const string ServiceId = "mercury-g2b.service:2.1";
    public const string ServicePath = "/platform/services/2.1/ApplicationManagementService";

    public string Provider { get; set; } = ProviderNone;
    /// <summary>test | production — окружение Меркурия.</summary>
    public string Environment { get; set; } = "test";
    public string OrganizationName { get; set; }

    public string Inn { get; set; }
    public string BusinessEntityGuid { get; set; }
    public string InitiatorLogin { get; set; }
    public string ApiLogin { get; set; }
    public string ProtectedApiKey { get; set; }
    public string ProtectedPassword { get; set; }

    public string TestEndpoint { get; set; }
    public string ProductionEndpoint { get; set; }

    /// <summary>Площадки (места хранения) Меркурия.</summary>
    public List<MercuryEnterpriseSetting> Enterprises { get; set; } = new();

    /// <summary>Политика погашения партий, если на площадке не задана своя.</summary>
    public MercuryAllocationPolicy? DefaultAllocationPolicy { get; set; }

    /// <summary>Целевое назначение отпуска.</summary>
    public string OutgoingPurposeGuid { get; set; }
    /// <summary>Признак экспертизы груза (expertized).</summary>
    public string CargoExpertized { get; set; }

    public bool AutoExtinguish { get; set; } = true;

    public DateTimeOffset? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// A null or blank value, or "none" in any letter case, means no provider. For example, "NONE"
    /// gives false and "fake" gives true.
    /// </summary>
    public bool HasProvider => !string.IsNullOrWhiteSpace(Provider)
        && !Provider.Equals(ProviderNone, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sites with a blank GUID are skipped, so they do not satisfy Validate's at-least-one-site
    /// rule. A new list is built on every read.
    /// </summary>
    public IReadOnlyList<string> EnterpriseGuids =>
        Enterprises.Select(e => e.Guid).Where(g => !string.IsNullOrWhiteSpace(g)).ToList();

    /// <summary>Подходящая площадка для указанного места хранения.</summary>
    public MercuryEnterpriseSetting? EnterpriseFor(Guid? warehouseLocationId)
    {
        // An exact warehouse match wins. When warehouseLocationId is null, no site matches at this
        // step.
        var match = Enterprises.FirstOrDefault(e =>
            warehouseLocationId.HasValue && e.WarehouseLocationId == warehouseLocationId);
        // Falls back first to a site with no warehouse location, then to the first site in the
        // list. For example, with sites located at [A, none], a request for B returns the second
        // site. The result is null only when the list is empty.
        return match ?? Enterprises.FirstOrDefault(e => !e.WarehouseLocationId.HasValue) ?? Enterprises.FirstOrDefault();
    }

    /// <summary>
    /// Falls back to DefaultAllocationPolicy when the site is null or has no policy of its own.
    /// That default may also be null.
    /// </summary>
    public MercuryAllocationPolicy? PolicyFor(MercuryEnterpriseSetting? enterprise) =>
        enterprise?.AllocationPolicy ?? DefaultAllocationPolicy;

    public MercurySettings Clone()
    {
        // Only public settable properties round-trip. Computed properties are recalculated on the
        // copy.
        var json = JsonSerializer.Serialize(this);
        return JsonSerializer.Deserialize<MercurySettings>(json)!;
    }

    /// <summary>Полнота настроек для выбранного провайдера (пустой список — можно подключаться).</summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (!HasProvider)
        {
            return issues;
        }

        if (string.IsNullOrWhiteSpace(BusinessEntityGuid))
        {
            issues.Add("Укажите GUID хозяйствующего субъекта (организации) в Меркурии.");
        }

        if (EnterpriseGuids.Count == 0)
        {
            issues.Add("Укажите хотя бы одну площадку (GUID предприятия Меркурия).");
        }

        // Credential checks apply only to "vetis", matched case-insensitively. "fake" needs only
        // the business entity GUID and a site.
        if (Provider.Equals(ProviderVetIs, StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(ApiLogin))
                issues.Add("Укажите логин API ВетИС.");
            if (string.IsNullOrWhiteSpace(ProtectedApiKey))
                issues.Add("Укажите ключ API (apiKey).");
            if (string.IsNullOrWhiteSpace(ProtectedPassword))
                issues.Add("Укажите пароль API.");
            if (string.IsNullOrWhiteSpace(InitiatorLogin))
                issues.Add("Укажите логин пользователя ВетИС (инициатор заявок).");
        }

        return issues;
    }
}
