using ZennoZo.Application.Regulation;

namespace ZennoZo.Adapters.ChestnyZnak;

/// <summary>Where Честный ЗНАК is to be asked.</summary>
public enum ChestnyZnakEnvironment
{
    /// <summary>Sandbox.</summary>
    Sandbox,
    /// <summary>Production.</summary>
    Production,
}

/// <summary>One document type: given this operation's requisites, build the document body to submit. A new document type is a new class of this shape, not a change to the provider itself.</summary>
public interface IChestnyZnakDocumentBuilder
{
    /// <summary>Application-neutral meaning of this document.</summary>
    RegulatoryOperationKind Kind { get; }

    /// <summary>
    /// The registry's document type string that this builder produces, such as LP_ACCEPT_GOODS.
    /// </summary>
    string DocumentType { get; }

    /// <summary>Compose the document from the requested operation's requisites, or throw <see cref="Documents.ChestnyZnakDocumentException"/> with a message explaining what to fix.</summary>
    ChestnyZnakDocument Build(RegulatoryDocumentRequest request, ChestnyZnakOptions options);
}

/// <summary>
/// Supplies the current `ChestnyZnak` settings.
/// </summary>
public interface IChestnyZnakOptionsSource
{
    /// <summary>
    /// Read on each use, so callers get whatever settings are current at that moment.
    /// </summary>
    ChestnyZnakOptions Current { get; }
}
