/*
 * States that a poll of an external operation can report.
 */
namespace ZennoZo.Application.External;

public enum ExternalPollState { Processing, Succeeded, Rejected, FailedRetryable }
