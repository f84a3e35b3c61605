namespace ZennoZo.Application.Etrn;

using ZennoZo.Domain.Etrn;

/// <summary>
/// Outcome of resolving the ETRN draft for a DTTN: either freshly
/// converted from the local data, or an error when something required
/// for the conversion is missing.
/// </summary>
/// <param name="Document">The active draft after the operation (existing or just-created).</param>
/// <param name="Created">True when the draft was created by this call.</param>
/// <param name="Missing">What the draft still lacks for its title 1, in words; empty when nothing is missing. The document is there either way.</param>
public sealed record EtrnDraftResult(EtrnDocument Document, bool Created, IReadOnlyList<string> Missing);
