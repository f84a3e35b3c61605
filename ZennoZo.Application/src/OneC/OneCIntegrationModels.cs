/*
 * Holds the result and status records for a 1C integration and an exception for an unreachable
 * endpoint; a submission result converts into the generic write-back result.
 */
using ZennoZo.Application.Abstractions;

namespace ZennoZo.Application.OneC;

public sealed record OneCSubmissionResult(
    WriteBackOutcome Outcome,
    string? DocumentType = null,
    string? DocumentId = null,
    string? DocumentNumber = null,
    bool? Posted = null,
    bool Duplicate = false,
    string? Reason = null,
    string? Message = null)
{
    /// <summary>
    /// Rejected with only Message set, so its write-back result carries no reference and the
    /// message as its detail.
    /// </summary>
    public static OneCSubmissionResult NotSupported(string message) =>
        new(WriteBackOutcome.Rejected, Message: message);

    /// <summary>
    /// Only a Recorded outcome keeps a reference, DocumentNumber or else DocumentId, with Reason as
    /// the detail; any other outcome gives a null reference and Message.
    /// </summary>
    public WriteBackResult ToWriteBackResult() => new(
        Outcome,
        Outcome == WriteBackOutcome.Recorded ? DocumentNumber ?? DocumentId : null,
        Posted,
        Outcome == WriteBackOutcome.Recorded ? Reason : Message);
}

public sealed record OneCIntegrationStatus(
    string Adapter,
    bool Reachable,
    OneCCapabilities? Capabilities,
    string? Error,
    DateTimeOffset CheckedAt,
    long ElapsedMs);

public sealed class OneCUnavailableException : Exception
{
    public OneCUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
