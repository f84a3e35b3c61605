using System;

namespace ZennoZo.Domain.Edo;

/// <summary>
/// Records compare all fields; SameTaxpayer matches trimmed Inn only, and a blank Inn never
/// matches.
/// </summary>
public sealed record UpdParty(
    string Name,
    string Inn,
    string? Kpp = null,
    string? Address = null,
    string? EdoId = null)
{
    /// <summary>True when this party is the same legal entity as <paramref name="inn"/> (whitespace-tolerant).</summary>
    public bool SameTaxpayer(string? inn) =>
        !string.IsNullOrWhiteSpace(Inn) && !string.IsNullOrWhiteSpace(inn) && Inn.Trim() == inn.Trim();
}
