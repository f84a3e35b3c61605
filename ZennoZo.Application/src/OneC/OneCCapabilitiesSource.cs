/*
 * Origin of 1C capability data: reported, or legacy.
 */
namespace ZennoZo.Application.OneC;

public enum OneCCapabilitiesSource
{
    Reported,
    Legacy
}
