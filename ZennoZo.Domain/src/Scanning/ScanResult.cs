/*
 * Outcomes of a scan, from Match to manual review.
 */
namespace ZennoZo.Domain.Scanning;

public enum ScanResult
{
    Match,
    Duplicate,
    UnexpectedProduct,
    UnexpectedCode,
    OverQuantity,
    InvalidCode,
    NeedsExternalValidation,
    ManualReview,
}
