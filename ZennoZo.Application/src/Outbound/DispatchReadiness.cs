
namespace ZennoZo.Application.Outbound;

/// <summary>
/// Outcome of checking whether an order may be dispatched/shipped.
/// </summary>
public sealed record DispatchReadiness(bool Allowed, string? Code = null, string? Message = null)
{
    /// <summary>
    /// One shared instance; an allowed result carries no Code or Message.
    /// </summary>
    public static readonly DispatchReadiness Yes = new(Allowed: true);
}
