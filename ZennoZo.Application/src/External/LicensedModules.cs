using ZennoZo.Domain.Sync;
using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

/// <summary>
/// Соответствие между нормативным модулем лицензии (ЗПТМЦ/ЗПК/ВСД/ЭТрН) и внешней
/// системой, через которую он ходит.
/// </summary>
public static class LicensedModules
{
    /// <summary>Нормативные модули лицензии.</summary>
    public static readonly IReadOnlyList<LicenseFeature> Regulatory =
        [LicenseFeature.ChestnyZnak, LicenseFeature.Edo, LicenseFeature.Mercury, LicenseFeature.Etrn];

    /// <summary>
    /// Gives the external system a regulatory module exchanges with. Returns null for any feature
    /// outside these four, so callers must handle a non-regulatory feature having no system.
    /// </summary>
    public static ExternalSystem? SystemOf(LicenseFeature f) => f switch
    {
        LicenseFeature.ChestnyZnak => ExternalSystem.ChestnyZnak,
        LicenseFeature.Edo         => ExternalSystem.Edo,
        LicenseFeature.Etrn        => ExternalSystem.Etrn,
        LicenseFeature.Mercury     => ExternalSystem.Mercury,
        _ => null,
    };
}
