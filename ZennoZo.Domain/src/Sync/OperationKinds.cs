namespace ZennoZo.Domain.Sync;

/// <summary>
/// Κανονικοί τύποι υποκειμένου για τις επιχειρήσεις του sync, δίπλα στο
/// <see cref="OperationKind"/>.
/// </summary>
public static class OperationKinds
{
    /// <summary>
    /// Subject kind strings for queued operations; any operation kind without a specific mapping in
    /// SubjectKind is queued under Task.
    /// </summary>
    public const string Task = "TASK";
    public const string Shipment = "SHIPMENT";
    public const string EtrnDocument = "ETRN_DOCUMENT";
    /// <summary>
    /// Mercury inventory operations queue under this kind, while outgoing and withdrawn VSD
    /// operations queue under Shipment.
    /// </summary>
    public const string MercuryDisposition = "MERCURY_DISPOSITION";

    /// <summary><see cref="OperationKind"/> → OperationKinds κανονικός τύπος υποκειμένου.</summary>
    public static string SubjectKind(OperationKind kind) => kind switch
    {
        OperationKind.EdoSellerTitle => Shipment,
        OperationKind.EtrnTitle => EtrnDocument,
        OperationKind.MercuryOutgoingVsd or
        OperationKind.MercuryWithdrawVsd => Shipment,
        OperationKind.MercuryInventory => MercuryDisposition,
        _ => Task,
    };
}
