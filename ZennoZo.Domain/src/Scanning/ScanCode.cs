namespace ZennoZo.Domain.Scanning;

/// <summary>
/// Equality compares all five fields, Raw included. In IdentityKey a null Gtin or Serial is
/// concatenated as empty, so a null Gtin gives "0121"+Serial.
/// </summary>
public sealed record ScanCode(     // sealed: не нужен наследник
    CodeKind Kind,     // вид кода — определяет, какие поля ниже заполнены;
    string Raw,        // исходная сырая строка кода, до разборки на поля;
    string? Gtin,      // GTIN (AI 01); null, если в исходной строке его не было;
    string? Serial,    // серийный номер товарной единицы (AI 21); null, если не было;
    string? Sscc)      // SSCC (серийный номер грузовой единицы, AI 00);
                       // null, если не было
{
    // Ключ идентификации для кода маркировки — "01"+GTIN+"21"+Serial без
    // разделителей. Для всех остальных видов кода — null.
    public string? IdentityKey => Kind == CodeKind.MarkingCode
        ? "01" + Gtin + "21" + Serial
        : null;
}
