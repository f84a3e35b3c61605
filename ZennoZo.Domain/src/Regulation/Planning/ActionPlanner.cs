/*
 * Enumerations for our role, business transaction, transport mode, warehouse event type, action
 * granularity and planned action outcome.
 */
namespace ZennoZo.Domain.Regulation.Planning;

public enum OurRole { Recipient, Sender, Carrier }

public enum BusinessTransaction
{
    /// <summary>
    /// Unknown comes first, so an unset BusinessTransaction is 0, which is Unknown; TransportMode
    /// likewise defaults to Unknown.
    /// </summary>
    Unknown,
    Domestic,
    Import,
    EaeuImport,
    EaeuExport,
    Export,
    Return,
    InternalTransfer,
}

public enum TransportMode { Unknown, Road, Rail, Air, Sea, None }

public enum WarehouseEventType
{
    ReceiptAccepted,
    ReceiptPlaced,
    ShipmentDispatched,
    StopDelivered,
    ReturnReceived,
    WriteOff,
    RetailSale,
    ShipmentReadyToDispatch,
}

public enum ActionGranularity { Event, Consignment, ProductGroup }

public enum PlannedActionOutcome { Required, NotRequired, NeedsConfiguration }
