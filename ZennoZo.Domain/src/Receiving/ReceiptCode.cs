namespace ZennoZo.Domain.Receiving;

/// <summary>
/// Принятый код — нормализованная идентичность и сырое значение.
/// </summary>
public sealed record ReceiptCode(
    /// <summary>
    /// Нормализованная идентичность кода — ключ сравнения при поиске и сверке
    /// вместо сырой строки.
    /// </summary>
    string Identity,
    /// <summary>Сырое значение, как принято.</summary>
    string Raw);
