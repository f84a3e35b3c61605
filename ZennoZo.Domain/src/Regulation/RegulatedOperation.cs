namespace ZennoZo.Domain.Regulation;

using ZennoZo.Domain.Tasks;

/// <summary>
/// Операции, для которых настраивается прослеживаемость по КМ: приёмка,
/// отгрузка, перемещение, инвентаризация, возврат.
/// </summary>
public enum RegulatedOperation
{
    Receiving,
    Shipping,
    Transfer,
    Inventory,
    Return,
}

/// <summary>
/// Отображение типа складской задачи в <see cref="RegulatedOperation"/>.
/// Неизвестный тип задачи даёт <see cref="ArgumentOutOfRangeException"/>.
/// </summary>
public static class RegulatedOperations
{
    /// <summary>Все операции в порядке объявления.</summary>
    public static readonly IReadOnlyList<RegulatedOperation> All = Enum.GetValues<RegulatedOperation>();

    /// <summary>
    /// Карта «Вид задания ⇢ Вид операции регулирования». Отбор и отгрузка
    /// учитываются как <see cref="RegulatedOperation.Shipping"/>, оба вида
    /// возврата — как <see cref="RegulatedOperation.Return"/>.
    /// </summary>
    public static RegulatedOperation From(WarehouseTaskType type) => type switch
    {
        WarehouseTaskType.Receiving => RegulatedOperation.Receiving,
        WarehouseTaskType.Picking or WarehouseTaskType.Shipping => RegulatedOperation.Shipping,
        WarehouseTaskType.Transfer => RegulatedOperation.Transfer,
        WarehouseTaskType.Inventory => RegulatedOperation.Inventory,
        WarehouseTaskType.ReturnCustomer or WarehouseTaskType.ReturnSupplier
            => RegulatedOperation.Return,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };
}
