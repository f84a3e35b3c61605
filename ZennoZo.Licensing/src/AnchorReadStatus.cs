/*
 * Anchor read outcomes with fixed integer values; the zero default is Missing.
 */
namespace ZennoZo.Licensing
{
    public enum AnchorReadStatus
    {
        Missing = 0,
        Ok = 1,
        Unreadable = 2,
        Tampered = 3,
        OtherMachine = 4,
    }
}
