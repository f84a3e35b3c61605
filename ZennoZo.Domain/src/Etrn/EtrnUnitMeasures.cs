namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Per-unit cargo measurements: gross/net mass (kg), volume (m³), and the number of goods units in one package.
/// </summary>
/// <param name="GrossKg">Gross mass in kg.</param>
/// <param name="NetKg">Net mass in kg.</param>
/// <param name="VolumeM3">Volume in cubic metres.</param>
/// <param name="UnitsPerPackage">Number of goods units of this product in one package.</param>
public sealed record EtrnUnitMeasures(
    decimal? GrossKg,
    decimal? NetKg = null,
    decimal? VolumeM3 = null,
    decimal? UnitsPerPackage = null);
