/*
 * Application kinds sent to Mercury; JSON writes each as its member name, not a number.
 */
using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>Виды заявлений, которые подаются в Меркурий.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MercuryApplicationKind
{
    ProcessIncomingConsignment,
    PrepareOutgoingConsignment,
    ResolveDiscrepancy,
    WithdrawVetDocument,
}
