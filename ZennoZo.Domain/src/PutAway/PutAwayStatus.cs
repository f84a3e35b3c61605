/*
 * Put-away status values, plus a policy whose Suggest returns a Guid, or null when it offers none.
 */
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Domain.PutAway;

public enum PutAwayStatus
{
    Required,
    InProgress,
    Completed,
}

public interface ILocationSuggestionPolicy
{
    Guid? Suggest(SuggestionRequest request);
}
