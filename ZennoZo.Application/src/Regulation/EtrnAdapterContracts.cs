using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Имена возможностей ЭТрН.
/// </summary>
public static class EtrnCapabilities
{
    /// <summary>
    /// Capability names are plain strings and must match exactly.
    /// </summary>
    public const string Create = "create-document";
    public const string Submit = "submit-title";
    public const string OperatorSigning = "operator-signing";
    public const string Status = "document-status";
    public const string Incoming = "incoming-documents";
    public const string Counterparty = "find-counterparty";
    public const string Cancel = "cancel-document";
    public const string Events = "events";
}

/// <summary>
/// Исход поиска документа у оператора: найден, отсутствует или неизвестно.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum EtrnLookupOutcome
{
    /// <summary>
    /// Unknown is kept apart from Absent, so a failed lookup is not read as "not sent".
    /// </summary>
    Found,
    Absent,
    Unknown
}

/// <summary>
/// Состояние документа ЭТрН у оператора.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum EtrnRemoteDocumentStatus
{
    /// <summary>
    /// Unknown is the default value and comes first.
    /// </summary>
    Unknown,
    Draft,
    InProgress,
    Completed,
    CancelRequested,
    Cancelled,
    Rejected
}

/// <summary>
/// Состояние отдельного титула ЭТрН у оператора.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum EtrnRemoteTitleStatus
{
    /// <summary>
    /// Absent means the title is not at the operator, which is not the same as Unknown.
    /// </summary>
    Unknown,
    Absent,
    Sent,
    Processing,
    Accepted,
    Rejected
}
