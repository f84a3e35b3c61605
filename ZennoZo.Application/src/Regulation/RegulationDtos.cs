using ZennoZo.Domain.Regulation;

namespace ZennoZo.Application.Regulation;

/// <summary>Данные о коде маркировки: сводка по нему вместе с карточкой товара по GTIN из кода.</summary>
public sealed record MarkingCodeInfo(
    string RequestedCode,
    string Code,
    MarkingCodeStatus Status,
    string? Gtin = null,
    string? ProductName = null,
    string? ProductGroup = null,
    MarkingPackageKind PackageKind = MarkingPackageKind.Unknown,
    string? OwnerInn = null,
    string? OwnerName = null,
    string? ProducerInn = null,
    string? ProducerName = null,
    DateTimeOffset? EmittedAt = null,
    DateTimeOffset? ProducedAt = null,
    string? SpecialState = null,
    string? ProviderStatus = null,
    string? ProviderMessage = null);

/// <summary>Ожидаемые данные о коде: на каком участнике и по какому товару он закреплён по документам.</summary>
public sealed record CodeExpectation(string? OwnerInn = null, string? Gtin = null, bool RequireInCirculation = true);

/// <summary>Разбор кода маркировки и список проблем в нём.</summary>
public sealed record MarkingCodeCheck(MarkingCodeInfo? Info, IReadOnlyList<CodeProblem> Problems)
{
    /// <summary>
    /// A check is acceptable only when the problem list is empty; Info is not looked at, so a check
    /// with no Info and no problems still counts as acceptable. Any single problem makes it
    /// unacceptable, whatever its kind, since the count is the only test.
    /// </summary>
    public bool Acceptable => Problems.Count == 0;
}

/// <summary>Один товар с реквизитами из справочника Честного знака.</summary>
public sealed record RegulatedProduct(
    string Gtin,
    bool Found,
    string? Name = null,
    string? Brand = null,
    string? ProductGroup = null,
    string? OwnerInn = null,
    MarkingPackageKind PackageKind = MarkingPackageKind.Unknown,
    int? InnerUnitCount = null,
    bool ReadyForCirculation = false);
