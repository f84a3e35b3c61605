using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Catalog;

/// <summary>
/// A product mirrored from 1C.
/// </summary>
public sealed class Product
{
    public Product(Guid id, string oneCId, string name, string? gtin,
        string? unit, string? markingCategory = null, string? veterinaryCategory = null)
    {
        Id = id;
        OneCId = oneCId;
        // Runs the same validation and normalization as later updates, so a new product cannot
        // hold values Update would reject.
        Update(name, gtin, unit, markingCategory, veterinaryCategory);
    }

    public Guid Id { get; }

    public string OneCId { get; private set; }

    public string Name { get; private set; } = "";

    public string? Gtin { get; private set; }

    public string Unit { get; private set; } = "";

    /// <summary>
    /// Marking category (ЧЗ) for goods subject to mandatory marking.
    /// Null for goods without marking.
    /// </summary>
    public string? MarkingCategory { get; private set; }

    /// <summary>
    /// Category of veterinary accompanying documentation (ВСД).
    /// Null for goods that need none.
    /// </summary>
    public string? VeterinaryCategory { get; private set; }

    /// <summary>True if the product is subject to mandatory Честный знак marking.</summary>
    public bool IsMarked => MarkingCategory is not null;

    /// <summary>True if deliveries of this product need ВСД.</summary>
    public bool RequiresVeterinaryDocuments => VeterinaryCategory is not null;

    /// <summary>
    /// Binds the product to a 1C item. Fails if it is already linked to a different one.
    /// </summary>
    public void LinkOneCId(string oneCId)
    {
        // Relinking to the same 1C id is allowed and changes nothing.
        if (OneCId is not null && OneCId != oneCId)
            throw new DomainException(
                "product.onec_id_conflict",
                $"Product is already linked to 1C item {OneCId}.");

        OneCId = oneCId;
    }

    public void Update(string name, string? gtin, string? unit,
        string? markingCategory, string? veterinaryCategory)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("product.name_required", "Product name is required.");

        string? normalized = null;
        if (!string.IsNullOrWhiteSpace(gtin))
        {
            // Check-digit verification is off here, so a mirrored code with a wrong check digit is
            // still accepted as long as its length and digits are valid.
            if (!global::ZennoZo.Domain.Catalog.Gtin.TryNormalize(gtin, out var gtin14, verifyCheckDigit: false))
                throw new DomainException("product.invalid_gtin", $"'{gtin}' is not a GTIN-8/12/13/14.");
            normalized = gtin14;
        }

        // Assignments happen only after every check passes, so a rejected update leaves the
        // product unchanged.
        Name = name.Trim();
        Gtin = normalized;
        // A blank unit defaults to "шт", so Unit is never empty.
        Unit = string.IsNullOrWhiteSpace(unit) ? "шт" : unit.Trim();
        // Blank categories become null, which IsMarked and RequiresVeterinaryDocuments read as
        // "not required".
        MarkingCategory = string.IsNullOrWhiteSpace(markingCategory) ? null : markingCategory.Trim();
        VeterinaryCategory = string.IsNullOrWhiteSpace(veterinaryCategory) ? null : veterinaryCategory.Trim();
    }
}
