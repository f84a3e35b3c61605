/*
 * Builds a scannable location and checks it on construction: the code must be present, at most 32
 * characters and free of whitespace, the name is required, and a location cannot be its own
 * parent. AddChild creates a child only if the child's kind is greater than this location's kind
 * and this location is active. NormalizeScannedCode strips an optional "LOC:" prefix, and Matches
 * compares the result with Code case-insensitively.
 */
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Locations;

/// <summary>A scannable place. The printed label for it carries the <see cref="Code"/>.</summary>
public sealed class Location
{
    public const int MaxCodeLength = 32;

    public Location(Guid id, Guid? parentId, LocationKind kind, string code, string name,
        string? oneCId = null, bool isActive = true, LocationPurpose purpose = LocationPurpose.Storage)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("location.code_required", "Location code is required.");
        // Whitespace anywhere, leading and trailing included, is rejected, so the Code stored
        // below is always the same as the input.
        if (code.Trim().Length > MaxCodeLength || code.Any(char.IsWhiteSpace))
            throw new DomainException("location.invalid_code", $"Location code must be 1–{MaxCodeLength} characters without spaces.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("location.name_required", "Location name is required.");
        // Only direct self-parenting is checked here; LocationTree.Chain stops when it meets an id
        // it has already seen.
        if (parentId == id)
            throw new DomainException("location.self_parent", "A location cannot be its own parent.");

        Id = id;
        ParentId = parentId;
        Kind = kind;
        Code = code.Trim();
        Name = name.Trim();
        OneCId = oneCId;
        IsActive = isActive;
        Purpose = purpose;
    }

    public Guid Id { get; }
    public Guid? ParentId { get; }
    public LocationKind Kind { get; }
    public string Code { get; }
    public string Name { get; private set; }
    public string? OneCId { get; }
    public bool IsActive { get; private set; }
    public LocationPurpose Purpose { get; }

    /// <summary>Создаёт корневую ячейку — без родителя и без назначения.</summary>
    public static Location Root(Guid id, LocationKind kind, string code, string name, string? oneCId = null) =>
        new(id, null, kind, code, name, oneCId, purpose: LocationPurpose.Storage);

    /// <summary>Создаёт вложенную ячейку — нельзя положить мельче своего уровня.</summary>
    public Location AddChild(Guid id, LocationKind kind, string code, string name,
        LocationPurpose purpose = LocationPurpose.Storage, string? oneCId = null)
    {
        // This relies on LocationKind's numeric order, where a larger value is a deeper level. An
        // equal kind is also rejected, so a kind cannot sit inside the same kind.
        if (kind <= Kind)
            throw new DomainException("location.invalid_nesting", $"A {kind} cannot be placed inside a {Kind}.");
        if (!IsActive)
            throw new DomainException("location.inactive", $"Location {Code} is inactive.");
        // The new location is not added to any collection; the caller must keep it.
        return new Location(id, Id, kind, code, name, oneCId, purpose: purpose);
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("location.name_required", "Location name is required.");
        Name = name.Trim();
    }

    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;

    /// <summary>
    /// Снимает с QR-кода префикс типа («LOC:W-MAIN» → «W-MAIN»), без префикса оставляет ключ как есть.
    /// </summary>
    public static string NormalizeScannedCode(string scanned)
    {
        var code = scanned.Trim();
        // The string is trimmed both before and after the prefix is removed, so " loc: A-03 "
        // becomes "A-03".
        return code.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase)
            ? code[4..].Trim()
            : code;
    }

    /// <summary>
    /// Because the comparison is case-insensitive, a scan of "loc:w-main" matches a stored code of
    /// "W-MAIN".
    /// </summary>
    public bool Matches(string scanned) => string.Equals(Code, NormalizeScannedCode(scanned), StringComparison.OrdinalIgnoreCase);
}
