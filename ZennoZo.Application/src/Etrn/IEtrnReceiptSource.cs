namespace ZennoZo.Application.Etrn;

//Прибывший груз: расхождения, пересчёт и фактическая партия по задаче приёмки.
//Снаружи приходит только DTO, без задачи.
public interface IEtrnReceiptSource
{
    /// <summary>
    /// Фактический груз задачи — расхождения и пересчёт, вместе со списком проблем сбора.
    /// </summary>
    Task<(EtrnReceivedCargo? Cargo, IReadOnlyList<string> Problems)> ReceivedAsync(Guid taskId, CancellationToken ct = default);
}
