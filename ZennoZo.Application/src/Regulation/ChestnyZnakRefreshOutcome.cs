namespace ZennoZo.Application.Regulation;

using ZennoZo.Domain.Regulation;

/// <summary>
/// What one Честный ЗНАК lookup does to one product: a profile
/// is recorded — or stays current — only on a positive answer ("В обороте"); silence,
/// outages and refusals leave the ground where it is, and never recorded as "not required".
/// <paramref name="Profile"/> is the profile now in force for the product: the new one, or
/// the unchanged current one, or the still-current one when the lookup did not conclude.
/// <paramref name="FromCache"/>: the answer was served from the local cache, not the
/// register — the result of a regular check is the same either way.
/// </summary>
public sealed record ChestnyZnakRefreshOutcome(
    string Gtin,
    Guid? ProductId,
    ChestnyZnakRefreshStatus Status,
    string Message,
    RegulatoryProfile? Profile = null,
    bool FromCache = false);
