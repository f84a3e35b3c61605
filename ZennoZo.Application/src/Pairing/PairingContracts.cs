
namespace ZennoZo.Application.Pairing;

/// <summary>Open pairing session with the moment its code expires.</summary>
public sealed record PairingSession(string Code, DateTimeOffset ExpiresAt);

/// <summary>What the mobile app presents when it claims a pairing code.</summary>
public sealed record PairingClaim(
    string Code,
    string DeviceName,
    string Platform,
    string? AppVersion);

/// <summary>
/// Result of a successful pairing: the registered device and the token the app
/// stores for all subsequent authenticated requests.
/// </summary>
public sealed record PairedDevice(Guid DeviceId, string DeviceName, string DeviceToken);

/// <summary>
/// Outcome of a pairing attempt. <see cref="Error"/> carries a machine-readable
/// reason; a non-null Error means failure.
/// </summary>
public sealed record PairingResult(PairedDevice? Device, PairingError? Error)
{
    /// <summary>
    /// Ok leaves Error null, which marks success; these two factories set exactly one of Device and
    /// Error, while the public constructor allows both or neither.
    /// </summary>
    public static PairingResult Ok(PairedDevice device) => new(device, Error: null);
    /// <summary>
    /// Fail always leaves Device null, so callers read the reason from Error alone.
    /// </summary>
    public static PairingResult Fail(PairingError error) => new(Device: null, error);
}
