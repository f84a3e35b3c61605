/*
 * String constants that name audit actions for pairing and device revocation.
 */
namespace ZennoZo.Domain.Audit;

public static class AuditActions
{
    public const string PairingStarted = "pairing.started";
    public const string DevicePaired = "device.paired";
    public const string DeviceRevoked = "device.revoked";
}
