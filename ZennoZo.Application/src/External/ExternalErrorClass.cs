/*
 * Values that ClassifyError maps a RegulatoryError onto for external operations.
 */
namespace ZennoZo.Application.External;

public enum ExternalErrorClass
{
    WaitingForSignature,
    Uncertain,
    Rejected,
    Retryable,
    AuthRequired,
    Forbidden,
    CredentialInvalid
}
