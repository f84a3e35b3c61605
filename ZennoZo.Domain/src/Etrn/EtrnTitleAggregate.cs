/*
 * Enumerations for Etrn titles: who issued a title, its kind, direction, our role, the document
 * stage, a title's status and the kinds of events recorded. Every enum here carries
 * JsonStringEnumConverter, so System.Text.Json writes and reads member names rather than numbers,
 * and renaming a member changes the JSON.
 */
using System.Text.Json.Serialization;

namespace ZennoZo.Domain.Etrn;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnTitleOrigin { Ours, Counterparty }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnTitleKind { T1 = 1, T2 = 2, T3 = 3, T4 = 4 }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnDirection { Outgoing, Incoming }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnRole { Shipper, Carrier, Consignee }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnDocumentStage
{
    Draft,
    Issued,
    AcceptedByCarrier,
    ReceivedByConsignee,
    Completed,
    CancelRequested,
    Cancelled,
    Refused,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnTitleStatus
{
    Prepared,
    Queued,
    WaitingForSignature,
    Signed,
    Submitted,
    Processing,
    Succeeded,
    Rejected,
    FailedRetryable,
    Uncertain,
    AuthRequired,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EtrnEventKind
{
    Created,
    TitlePrepared,
    SubmitRequested,
    WaitingForSignature,
    Signed,
    Submitted,
    Processing,
    Succeeded,
    Rejected,
    FailedRetryable,
    CounterpartyTitle,
    Correction,
    CancelRequested,
    Cancelled,
    CancelRefused,
    Uncertain,
    LookupFound,
    LookupAbsent,
    LookupInconclusive,
    UncertainResolved,
    WaybillRegistered,
    LinkedToReceipt,
    AuthRequired,
}
