namespace ZennoZo.Domain.Scanning;

using ZennoZo.Domain.Catalog;

/// <summary>
/// Разбор скана 1D/2D в структурированный <see cref="ScanCode"/>.
/// Возвращает <c>Invalid</c> вместо исключения, чтобы оператор видел
/// «не распознан», а не падение.
/// </summary>
public static class ScanCodeParser
{
    private const char GroupSeparator = '\u001D'; // ASCII 0x1D

    /// <summary>
    /// Серийник допустим при длине 1–20 и символах из диапазона '!'..'z',
    /// кроме <c>#$@[\]^`</c>.
    /// </summary>
    private static bool IsValidSerial(string serial) =>
        serial.Length >= 1 && serial.Length <= 20
        && serial.All(c =>
            (c >= '!' && c <= 'z') && c != '#' && c != '$' && c != '@' && c != '[' && c != '\\'
            && c != ']' && c != '^' && c != '`');

    public static ScanCode Parse(string raw)
    {
        var invalid = new ScanCode(CodeKind.Invalid, raw, null, null, null);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return invalid;
        }

        // Trim runs before prefix stripping, so a symbology prefix preceded by whitespace is still
        // recognised; a trailing group separator survives because Trim does not remove 0x1D.
        var s = StripPrefixes(raw.Trim());

        // Length above 16 means something follows the "01"+14-digit GTIN; exactly 16 digits falls
        // through to ParseLinear, which drops the "01".
        if (s.StartsWith("01", StringComparison.Ordinal) && s.Length > 16)
        {
            // Any null from element parsing becomes Invalid with the untouched raw text, so the
            // operator sees the scan exactly as read.
            return ParseGs1Element(s, raw) ?? invalid;
        }
        if (s.All(char.IsAsciiDigit))
        {
            return ParseLinear(s, raw) ?? invalid;
        }
        return invalid;
    }

    private static ScanCode? ParseLinear(string s, string raw)
    {
        // 20 цифр с ведущими «00» — снимаем два ведущих нуля.
        if (s.Length == 20 && s.StartsWith("00", StringComparison.Ordinal))
        {
            // Example: "00" + 18 digits becomes an 18-digit SSCC that still needs its check digit.
            s = s[2..];
        }
        if (s.Length == 18)
        {
            if (!Gtin.HasValidCheckDigit(s))
            {
                return null;
            }
            return new ScanCode(CodeKind.Sscc, raw, null, null, s);
        }
        if (s.Length == 16 && s.StartsWith("01", StringComparison.Ordinal))
        {
            s = s[2..];
        }
        if (!Gtin.TryNormalize(s, out var gtin, verifyCheckDigit: true))
        {
            return null;
        }
        return new ScanCode(CodeKind.Gtin, raw, gtin, null, null);
    }

    private static ScanCode? ParseGs1Element(string s, string raw)
    {
        var gtin = s.Substring(2, 14);
        if (!gtin.All(char.IsAsciiDigit) || !Gtin.HasValidCheckDigit(gtin))
        {
            return null;
        }
        // Separators between the GTIN and the next AI are skipped; anything other than AI 21 after
        // the GTIN is ignored and the scan counts as a plain GTIN.
        var rest = s[16..].TrimStart(GroupSeparator);
        if (!rest.StartsWith("21", StringComparison.Ordinal))
        {
            return new ScanCode(CodeKind.Gtin, raw, gtin, null, null);
        }
        var serial = ExtractSerial(rest[2..]);
        if (serial != null)
        {
            return new ScanCode(CodeKind.MarkingCode, raw, gtin, serial, null);
        }
        // An AI 21 whose serial cannot be delimited rejects the whole scan rather than falling
        // back to a bare GTIN.
        return null;
    }

    // Длины серийника, проверяемые по порядку.
    private static readonly int[] KnownSerialLengths = { 13, 6, 7, 8, 11, 20 };

    /// <summary>
    /// Серийник AI 21 — переменной длины: либо заканчивается сепаратором
    /// группы, либо имеет одну из известных длин и за ним следует AI 91–93.
    /// </summary>
    private static string? ExtractSerial(string afterAi)
    {
        var end = afterAi.IndexOf(GroupSeparator);
        if (end >= 0)
        {
            return IsValidSerial(afterAi[..end])
                ? afterAi[..end] : null;
        }
        // Order matters: the first length that fits wins, so a 13-character serial is tried before
        // shorter ones that might also be followed by "91".
        foreach (var len in KnownSerialLengths)
        {
            if (afterAi.Length == len && IsValidSerial(afterAi))
            {
                return afterAi;
            }
            // The "+ 2" requires at least one character after the 91–93 AI, so a bare trailing
            // "91" never splits off a serial.
            if (afterAi.Length > len + 2
                && afterAi.AsSpan(len, 2) is "91" or "92" or "93"
                && IsValidSerial(afterAi[..len]))
            {
                return afterAi[..len];
            }
        }
        return null;
    }

    // Префиксы символогии (AIM ID): `]d2`, `]C1`, `]Q3`, `]e0`. Снимаем только
    // известные — чтобы неизвестные префиксы не превращались в молчаливый мусор.
    private static string StripPrefixes(string s)
    {
        if (s.Length > 3 && s[0] == ']' && (s.StartsWith("]d2") || s.StartsWith("]C1")
            || s.StartsWith("]Q3") || s.StartsWith("]e0")))
        {
            s = s[3..];
        }
        // Runs even when no AIM prefix was removed, so a leading separator or 0xE8 character is
        // always dropped before the "01" check.
        return s.TrimStart(GroupSeparator, '\x00e8');
    }
}
