namespace ZennoZo.Domain.Catalog;

/// <summary>
/// A product's unit measures from 1C: weight, volume and units per package. Any may be unknown.
/// </summary>
public sealed record ProductMeasures(decimal? UnitWeightKg, decimal? UnitVolumeM3, decimal? UnitsPerPackage)
{
    /// <summary>No measure is known.</summary>
    public bool IsEmpty => UnitWeightKg is null && UnitVolumeM3 is null && UnitsPerPackage is null;
}
