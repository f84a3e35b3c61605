/*
 * Local record of a 1C order; the remote update time may be null, while the local update time is
 * required.
 */
namespace ZennoZo.Application.OneC;

public sealed record StoredOneCOrder(
    string OneCId,
    string Number,
    OneCOrderState State,
    DateTimeOffset? UpdatedAt,
    string DocumentHash,
    DateTimeOffset UpdatedLocallyAt,
    string SchemaVersion);
