namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Состояния записей между ZennoZo reserve и фактическими остатками Mercury.
/// </summary>
public enum MercuryReconciliationState
{
    Match,
    ExpectedMissingInMercury,
    MercuryHasUnexpectedEntry,
    QuantityMismatch,
    PendingAllocation
}
