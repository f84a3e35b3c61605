namespace ZennoZo.Application.Etrn;

using ZennoZo.Domain.Etrn;

/// <summary>
/// Outcome of resolving the ETRN draft for a DTTN: either freshly
/// converted from the local data, or an error when something required
/// for the conversion is missing.
/// </summary>
/// <param name="Document">The active draft after the operation (existing or just-created).</param>
/// <param name="Created">True when the draft was created by this call.</param>
/// <param name="Missing">When <paramref name="Document"/> is null: human-readable list of what's missing (e.g. "tax code not configured for KKP 3040").</param>
public sealed record EtrnDraftResult(EtrnDocument Document, bool Created, IReadOnlyList<string> Missing);
