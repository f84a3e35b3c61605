/*
 * States of an electronic document flow, serialized to JSON as names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace ZennoZo.Application.Edo;

/// <summary>
/// Состояние документооборота ЭДО.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EdoDocflowStatus
{
    Unknown,
    Sent,
    AwaitingAnswer,
    Answering,
    Completed,
    Rejected,
    CancellationRequested,
    Cancelled,
    Failed,
}
