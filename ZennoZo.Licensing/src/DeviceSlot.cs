namespace ZennoZo.Licensing;

/// <summary>Один телефон для подсчёта по лимиту: когда подключён и когда отозван (null — работает).</summary>
public sealed record DeviceSlot(DateTimeOffset PairedAt, DateTimeOffset? RevokedAt);
