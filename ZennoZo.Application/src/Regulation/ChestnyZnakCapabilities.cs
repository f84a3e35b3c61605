/*
 * Constant strings naming capability keys for code checks, code status, product info, document
 * submission and operation status.
 */
namespace ZennoZo.Application.Regulation;

/// <summary>
/// Имена возможностей Честного ЗНАКа.
/// </summary>
public static class ChestnyZnakCapabilities
{
    public const string CheckCodes = "check-codes";
    public const string CodeStatus = "code-status";
    public const string ProductInfo = "product-info";
    public const string SubmitDocument = "submit-document";
    public const string OperationStatus = "operation-status";
}
