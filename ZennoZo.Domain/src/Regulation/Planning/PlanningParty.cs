namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// OUR counterparty of the current operation, resolved out-of-band — the planner does not
/// resolve parties; the caller does and hands the result over, which keeps this module free of
/// the Contragents module.
///
/// <para>INN is the party's identity where it is known; it is not mandatory. Where a party's
/// INN is known the plan renders it.</para>
/// </summary>
public sealed record PlanningParty(
    string Name,
    string? Inn = null,
    string? Country = null,
    string? Source = null);
