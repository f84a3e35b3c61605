namespace ZennoZo.Application.Edo;

/// <summary>
/// Идентификаторы возможностей канала ЭДО.
/// </summary>
public static class EdoCapabilities
{
    /// <summary>
    /// These string values are the capability identifiers, so changing one changes the capability
    /// it names.
    /// </summary>
    public const string Organization = "organization";
    public const string CounterpartySearch = "counterparty-search";
    public const string IncomingDocuments = "incoming-documents";

    /// <summary>Титул покупателя.</summary>
    public const string BuyerTitle = "buyer-title";

    /// <summary>
    /// Seller title is listed as a capability separate from the buyer title.
    /// </summary>
    public const string SellerTitle = "seller-title";
    public const string Status = "status";
    public const string Reject = "reject";
    public const string Cancel = "cancel";
    public const string Correct = "correct";

    /// <summary>
    /// Подпись электронной подписью самого оператора.
    /// </summary>
    public const string OperatorSignature = "operator-signature";

    /// <summary>
    /// Оператор может заполнить титул покупателя как черновик.
    /// </summary>
    public const string OperatorDraftsBuyerTitle = "operator-drafts-buyer-title";
}
