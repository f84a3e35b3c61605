using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// What the ETRN account supports: provider, title kinds, signing modes, incoming documents,
/// cancellation, events and the form format version.
/// </summary>
public sealed record EtrnOperatorCapabilities(
    string Provider,
    IReadOnlyList<EtrnTitleKind> Titles,
    bool LocalSigning,
    bool OperatorSigning,
    bool Incoming,
    bool Cancel,
    bool Events,
    string FormatVersion);
