using System;
using ZennoZo.Domain;

namespace ZennoZo.Application.OneC;

/// <summary>
/// 1С-конфигурация не из списка поддерживаемых.
/// </summary>
public sealed class OneCNotSupportedException : Exception
{
    public OneCNotSupportedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Поддерживаемая редакция 1С, распознавание по имени конфигурации и версии.
/// 1С-имена не локализуются, поэтому сравнение ординальное.
/// </summary>
public static class OneCCompatibilityReport
{
    public static OneCEdition DetectEdition(string configurationName, string version, bool hasGenericObjects)
    {
        // A null version counts as empty, so a known configuration with no version maps to Unknown
        // rather than throwing on StartsWith.
        return (configurationName, version ?? "") switch
        {
            ("УправлениеТорговлей", var v) => v.StartsWith("11.", StringComparison.Ordinal) ? OneCEdition.UT11 : OneCEdition.Unknown,
            ("КомплекснаяАвтоматизация", var v) => v.StartsWith("2.", StringComparison.Ordinal) ? OneCEdition.KA2 : OneCEdition.Unknown,
            ("УправлениеПредприятием", var v) => v.StartsWith("2.", StringComparison.Ordinal) ? OneCEdition.ERP2 : OneCEdition.Unknown,
            _ when hasGenericObjects => OneCEdition.Generic,
            _ => OneCEdition.Unknown,
        };
    }

    /// <summary>Разбор кода редакции <c>OneCEdition</c>, терпим к регистру и пробелам.</summary>
    public static OneCEdition ParseEdition(string? value)
    {
        // Null input passes through as null and falls to the default arm, giving Unknown.
        return value?.Trim().ToUpperInvariant() switch
        {
            "GENERIC" => OneCEdition.Generic,
            "UT11" => OneCEdition.UT11,
            "KA2" => OneCEdition.KA2,
            "ERP2" => OneCEdition.ERP2,
            _ => OneCEdition.Unknown,
        };
    }

    /// <summary>Код редакции: <c>GENERIC</c>, <c>UT11</c>, <c>KA2</c>, <c>ERP2</c>, <c>UNKNOWN</c>.</summary>
    public static string Code(OneCEdition edition)
    {
        // Generic is special-cased because its enum name would upper-case to the same code anyway
        // only by chance; other editions rely on their enum names already being the codes.
        return edition == OneCEdition.Generic ? "GENERIC" : edition.ToString().ToUpperInvariant();
    }

    /// <summary>Какой адаптер обслуживает редакцию. «—» для <c>Unknown</c> (адаптера нет, отказ).</summary>
    public static string AdapterFor(OneCEdition edition)
    {
        return edition switch
        {
            OneCEdition.Unknown => "—",
            OneCEdition.Generic => "Generic1C",
            _ => edition.ToString(),
        };
    }

    /// <summary>«1С: Управление торговлей 11.5»; для прочих редакций синоним (или имя) конфигурации с версией.</summary>
    public static string DisplayName(OneCEdition edition, OneCConfigurationInfo configuration)
    {
        var versionParts = (configuration?.Version ?? "").Split('.');
        var releaseLine = versionParts.Length < 2 ? (configuration?.Version ?? "") : $"{versionParts[0]}.{versionParts[1]}";
        return edition switch
        {
            OneCEdition.UT11 => $"1С: Управление торговлей {releaseLine}".Trim(),
            OneCEdition.KA2 => $"1С: Комплексная автоматизация {releaseLine}".Trim(),
            OneCEdition.ERP2 => $"1С: ERP Управление предприятием {releaseLine}".Trim(),
            _ => ($"{(string.IsNullOrWhiteSpace(configuration?.Synonym) ? configuration?.Name : configuration?.Synonym)}"
                + $" {configuration?.Version}").Trim(),
        };
    }

    /// <summary>«1С: Управление торговлей 11.5 — Supported ✓ · Receiving ✓ · Write-back ✓ · Marking ✓ · Shipping ✓ · Orders ✓ · Counterparties ✓ · Measures ✓»</summary>
    public static string Format(OneCCapabilities c)
    {
        var name = DisplayName(c.Edition, c.Configuration);
        if (!c.Supported)
        {
            return $"{name} — Not supported ✗ · {c.Reason}";
        }

        var f = c.Features;
        // The Write-back mark reflects only the Acceptance feature, not placement, picking or
        // shipping.
        return $"{name} — Supported ✓ · Receiving {Mark(f.Receiving)} · Write-back {Mark(f.Acceptance)} · "
            + $"Marking {Mark(f.Marking)} · Shipping {Mark(f.Shipping)} · "
            + $"Orders {Mark(f.Orders)} · Counterparties {Mark(f.Counterparties)} · Measures {Mark(f.ProductMeasures)}";
    }

    private static string Mark(bool on) => on ? "✓" : "✗";
}
