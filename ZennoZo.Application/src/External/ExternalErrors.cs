using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;

namespace ZennoZo.Application.External;

public static class ExternalErrors
{
    public const string LookupInconclusive = "LOOKUP_INCONCLUSIVE";

    /// <summary>
    /// System is set through an initializer because the constructor takes no system argument.
    /// </summary>
    public static RegulatoryError Inconclusive(string message, string? system = null) =>
        new(RegulatoryErrorKind.Unavailable, LookupInconclusive, message, null) { System = system };

    public static ExternalErrorClass Classify(RegulatoryError error)
    {
        // Tested first, so a pending signature wins even when MayHaveBeenApplied is set.
        if (error.Code == "WAITING_FOR_SIGNATURE") return ExternalErrorClass.WaitingForSignature;
        // Uncertain BEFORE any definitive mapping: a write may have been applied upstream, so it must
        // never read as a clean "try again" or a plain rejection.
        if (error.MayHaveBeenApplied) return ExternalErrorClass.Uncertain;
        // Only reached when MayHaveBeenApplied is false.
        if (error.Code == "FORBIDDEN") return ExternalErrorClass.Forbidden;
        // Checked before the Kind tests, so an invalid-certificate code maps to CredentialInvalid
        // whatever its Kind.
        if (SignatureCodes.IsCertificateInvalid(error.Code)) return ExternalErrorClass.CredentialInvalid;
        if (error.Kind == RegulatoryErrorKind.Unauthorized) return ExternalErrorClass.AuthRequired;
        if (error.Kind == RegulatoryErrorKind.Refused) return ExternalErrorClass.Rejected;
        // Any failure not matched above, including Unavailable results such as Inconclusive, falls
        // through to Retryable.
        return ExternalErrorClass.Retryable;
    }
}
