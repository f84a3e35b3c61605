#nullable enable
using System;

namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Контрагент с тремя идентификаторами: наименование, хозяйствующий субъект
/// (<c>businessEntityGUID</c> и ИНН) и площадка (<c>enterpriseGUID</c>).
/// </summary>
public sealed record MercuryParty(
    string Name,
    string BusinessEntityGuid,
    string Inn,
    string EnterpriseGuid)
{
    /// <summary>
    /// Сначала сравнивается <c>businessEntityGUID</c>, если он есть у обеих сторон;
    /// иначе сравнивается ИНН. Если сравнить нечего, результат <c>null</c>.
    /// </summary>
    public bool? SameOwner(MercuryParty other)
    {
        // When both sides have an entity GUID, it alone decides and the INN is never checked. If
        // only one side has a GUID, the INN is used.
        if (!string.IsNullOrWhiteSpace(this.BusinessEntityGuid)
            && !string.IsNullOrWhiteSpace(other.BusinessEntityGuid))
        {
            return string.Equals(
                this.BusinessEntityGuid.Trim(),
                other.BusinessEntityGuid.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(this.Inn) && !string.IsNullOrWhiteSpace(other.Inn))
        {
            // INN is compared case-sensitively after trimming, unlike the GUIDs.
            return string.Equals(this.Inn.Trim(), other.Inn.Trim(), StringComparison.Ordinal);
        }

        // Null means there was nothing to compare, not a mismatch.
        return null;
    }

    /// <summary>Одна площадка сравнивается только по <c>EnterpriseGuid</c>.</summary>
    public bool? SameSite(MercuryParty other)
    {
        if (!string.IsNullOrWhiteSpace(this.EnterpriseGuid)
            && !string.IsNullOrWhiteSpace(other.EnterpriseGuid))
        {
            return string.Equals(
                this.EnterpriseGuid.Trim(),
                other.EnterpriseGuid.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        return null;
    }
}
