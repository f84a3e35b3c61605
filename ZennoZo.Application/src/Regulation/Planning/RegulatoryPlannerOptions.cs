using ZennoZo.Domain.Regulation.Planning;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// Настройки планировщика (раздел <c>RegulatoryPlanner</c>): то, чего нет в документах склада.
/// </summary>
public sealed class RegulatoryPlannerOptions
{
    public const string Section = "RegulatoryPlanner";

    /// <summary>ИНН нашей организации: контрагент с тем же ИНН — внутреннее перемещение.</summary>
    public string? OrganizationInn { get; set; }

    /// <summary>Вид транспорта, которым приходит груз на приёмку.</summary>
    public TransportMode ReceiptTransport { get; set; } = TransportMode.Unknown;

    /// <summary>Тип сделки, если его не вывести из ИНН и страны контрагента.</summary>
    public BusinessTransaction Transaction { get; set; } = BusinessTransaction.Unknown;
}
