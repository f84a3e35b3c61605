using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Тип упаковки, к которой относится маркировочный код.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MarkingPackageKind
{
    /// <summary>Тип не передан.</summary>
    Unknown,
    /// <summary>Потребительская упаковка.</summary>
    Unit,
    /// <summary>Групповая упаковка.</summary>
    Group,
    /// <summary>Набор.</summary>
    Set,
    /// <summary>Транспортная упаковка.</summary>
    Transport,
}
