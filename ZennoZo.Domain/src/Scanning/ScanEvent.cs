/*
 * An immutable record of one scan. The constructor stores its sixteen arguments unchanged in
 * get-only properties, and IdentityKey builds a marking-code key from the parsed GTIN and serial
 * when the code kind is MarkingCode.
 */
namespace ZennoZo.Domain.Scanning;

/// <summary>
/// Единица сканирования. Иммутабельно: это факт события, не подлежащий
/// редактированию.
/// </summary>
public sealed class ScanEvent
{
    /// <summary>
    /// No argument is validated or normalized here, so any agreement between CodeKind and the
    /// nullable parsed fields must already hold at the caller.
    /// </summary>
    public ScanEvent(
        Guid eventId,
        Guid taskId,
        int? lineNo,
        Guid deviceId,
        string workerId,
        string rawPayload,
        CodeKind codeKind,
        string? parsedGtin,
        string? serial,
        string? sscc,
        decimal quantity,
        decimal acceptedQuantity,
        DateTimeOffset deviceTimestamp,
        DateTimeOffset agentTimestamp,
        Guid? locationId,
        ScanResult result)
    {
        EventId = eventId;
        TaskId = taskId;
        LineNo = lineNo;
        DeviceId = deviceId;
        WorkerId = workerId;
        RawPayload = rawPayload;
        CodeKind = codeKind;
        ParsedGtin = parsedGtin;
        Serial = serial;
        Sscc = sscc;
        Quantity = quantity;
        AcceptedQuantity = acceptedQuantity;
        DeviceTimestamp = deviceTimestamp;
        AgentTimestamp = agentTimestamp;
        LocationId = locationId;
        Result = result;
    }

    /// <summary>Идентификатор события.</summary>
    public Guid EventId { get; }
    public Guid TaskId { get; }
    public int? LineNo { get; }
    public Guid DeviceId { get; }
    public string WorkerId { get; }
    public string RawPayload { get; }
    public CodeKind CodeKind { get; }
    /// <summary>
    /// Together with Serial, this feeds IdentityKey. For example, GTIN 04601234567893 with serial
    /// ABC gives 010460123456789321ABC, and a null part is concatenated as empty text.
    /// </summary>
    public string? ParsedGtin { get; }
    public string? Serial { get; }
    public string? Sscc { get; }
    /// <summary>
    /// Quantity and AcceptedQuantity are stored independently, and nothing here ties one to the
    /// other.
    /// </summary>
    public decimal Quantity { get; }
    public decimal AcceptedQuantity { get; }
    public DateTimeOffset DeviceTimestamp { get; }
    public DateTimeOffset AgentTimestamp { get; }
    public Guid? LocationId { get; }
    public ScanResult Result { get; }

    /// <summary>
    /// Ключ КМ из разобранных полей: «01» + GTIN + «21» + серийный номер.
    /// Для не-КМ → null.
    /// </summary>
    public string? IdentityKey => CodeKind == CodeKind.MarkingCode
        ? "01" + ParsedGtin + "21" + Serial : null;
}
