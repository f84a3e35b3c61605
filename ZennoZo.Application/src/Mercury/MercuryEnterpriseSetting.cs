using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Предприятие Меркурия: склад и назначение для эВСД.
/// </summary>
public sealed class MercuryEnterpriseSetting
{
    /// <summary>
    /// Empty by default, never null, so callers need no null check.
    /// </summary>
    public string Guid { get; set; } = "";

    public string? Name { get; set; }

    public Guid? WarehouseLocationId { get; set; }

    public WarehousePurpose? Purpose { get; set; }

    public MercuryAllocationPolicy? AllocationPolicy { get; set; }
}
