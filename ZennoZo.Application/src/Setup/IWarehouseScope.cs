using ZennoZo.Application.Abstractions;

namespace ZennoZo.Application.Setup;

/// <summary>
/// Принадлежность склада этому экземпляру.
/// </summary>
public interface IWarehouseScope
{
    /// <summary>
    /// False means the warehouse belongs to another instance.
    /// </summary>
    bool Serves(SourceRef warehouse);
}
