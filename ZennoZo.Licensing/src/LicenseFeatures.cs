/*
 * Maps each licensable module to an upper-case wire code and a Russian display name, and parses
 * codes back by comparing against Code for every enum value, so parsing accepts exactly what Code
 * emits.
 */
namespace ZennoZo.Licensing;

/// <summary>The licensable modules and their wire codes.</summary>
public static class LicenseFeatures {
    public static readonly IReadOnlyList<LicenseFeature> All = Enum.GetValues<LicenseFeature>();

    public static string Code(LicenseFeature f) => f switch {
        LicenseFeature.Warehouse => "WAREHOUSE",
        LicenseFeature.OneC => "ONEC",
        LicenseFeature.ChestnyZnak => "CHESTNY_ZNAK",
        LicenseFeature.Edo => "EDO",
        LicenseFeature.Etrn => "ETRN",
        LicenseFeature.Mercury => "MERCURY",
        _ => f.ToString().ToUpperInvariant(),
    };

    /// <summary>Russian display name.</summary>
    public static string Title(LicenseFeature f) => f switch {
        LicenseFeature.Warehouse => "Склад",
        LicenseFeature.OneC => "1С",
        LicenseFeature.ChestnyZnak => "Честный ЗНАК",
        LicenseFeature.Edo => "ЭДО",
        LicenseFeature.Etrn => "ЭТрН",
        LicenseFeature.Mercury => "Меркурий",
        _ => f.ToString(),
    };

    public static bool TryParse(string? code, out LicenseFeature feature) {
        // Null becomes empty, and case, surrounding spaces and hyphens are normalised: "
        // chestny-znak " becomes "CHESTNY_ZNAK" and matches ChestnyZnak.
        var key = (code ?? "").Trim().ToUpperInvariant().Replace('-', '_');
        foreach (var f in All) if (Code(f) == key) { feature = f; return true; }
        // With no match, feature is still set to Warehouse, so callers must check the false return
        // rather than the value.
        feature = LicenseFeature.Warehouse; return false;
    }
}
