/*
 * Immutable record bundling an overall pass flag with diagnostic checks, provider, environment and
 * timestamp.
 */
using ZennoZo.Application.Signing;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Ok is supplied by the caller and is not derived from Checks.
/// </summary>
public sealed record EtrnCheckReport(
    bool Ok,
    string Provider,
    string Environment,
    IReadOnlyList<DiagnosticCheck> Checks,
    DateTimeOffset CheckedAt);
