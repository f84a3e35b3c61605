namespace ZennoZo.Licensing;

/// <summary>
/// Лимиты лицензии. null — без ограничения.
/// </summary>
/// <param name="Warehouses">Сколько складов (корневых мест хранения) можно обслуживать.</param>
/// <param name="MobileDevices">Сколько телефонов можно подключить одновременно.</param>
public sealed record LicenseLimits(int? Warehouses = null, int? MobileDevices = null);
