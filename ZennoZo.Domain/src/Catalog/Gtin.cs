namespace ZennoZo.Domain.Catalog;

/// <summary>
/// GTIN normalization and validation.
///
/// All GTINs in the system are stored as GTIN-14. A scanner may emit an
/// 8/12/13/14-digit code; we pad (never reorder) it to 14 digits and verify
/// the GS1 mod-10 check digit. Padding does not change the check digit, so
/// validation runs on the padded form.
/// </summary>
public static class Gtin
{
    /// <summary>
    /// Normalizes a raw scanned code to GTIN-14.
    /// Returns false if the input is not a numeric 8/12/13/14-digit GTIN or
    /// the GS1 check digit does not match.
    /// </summary>
    public static bool TryNormalize(string? value, out string gtin14, bool verifyCheckDigit = true)
    {
        // Cleared first so a failed parse always leaves an empty output, never a partial value.
        gtin14 = "";
        var digits = value?.Trim();
        if (string.IsNullOrEmpty(digits) ||
            digits.Length is not (8 or 12 or 13 or 14) ||
            !digits.All(char.IsAsciiDigit))
            return false;

        // Example: the 13-digit "4006381333931" becomes "04006381333931"; leading zeros add
        // nothing to the weighted sum.
        var padded = digits.PadLeft(14, '0');
        if (verifyCheckDigit && !HasValidCheckDigit(padded))
            return false;

        gtin14 = padded;
        return true;
    }

    public static bool HasValidCheckDigit(string digits)
    {
        if (digits.Length < 2 || !digits.All(char.IsAsciiDigit))
            return false;

        var sum = 0;
        // Weights start at 3 on the digit just left of the check digit and alternate leftwards, so
        // the result does not depend on total length.
        var position = digits.Length - 2;
        var weight = 3;
        while (position >= 0)
        {
            sum += (digits[position] - '0') * weight;
            position--;
            weight = 4 - weight; // alternates 3, 1, 3, 1, ...
        }

        // The outer % 10 maps a sum that is already a multiple of 10 to check digit 0 instead of
        // 10.
        var expected = (10 - (sum % 10)) % 10;
        return expected == digits[^1] - '0';
    }
}
