/*
 * Carries an operation's id, state and errors, plus a receipt time, provider status and provider
 * document type that default to null when omitted.
 */
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation;

public sealed record RegulatoryOperationStatus(
    string OperationId,
    RegulatoryOperationState State,
    IReadOnlyList<string> Errors,
    DateTimeOffset? ReceivedAt = null,
    string? ProviderStatus = null,
    string? ProviderDocumentType = null);
