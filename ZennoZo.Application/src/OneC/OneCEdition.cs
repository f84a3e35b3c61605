/*
 * 1C configuration kind; Unknown, being zero, is the default value.
 */
namespace ZennoZo.Application.OneC;

public enum OneCEdition
{
    Unknown,
    Generic,
    UT11,
    KA2,
    ERP2
}
