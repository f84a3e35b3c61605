/*
 * Issues single-use pairing codes and redeems them for new device records. StartAsync runs the
 * license check, stores a code with its expiry in an in-process map and writes an audit entry.
 * ClaimAsync validates the claim and checks the code. It then repeats the license check and
 * removes the code atomically before it saves a device that holds only the token hash. Expired
 * codes are swept only when a new session starts.
 */
using System.Collections.Concurrent;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Security;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Devices;
using ZennoZo.Licensing;

namespace ZennoZo.Application.Pairing;

/// <summary>
/// Pairing flow: an admin starts a session and gets a short-lived code; the
/// mobile device claims it once and receives a token (stored as the hash only).
/// The pending-codes map is in-memory: restarting the service invalidates open codes.
/// </summary>
public sealed class PairingService
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Upper bound for client-supplied device fields.</summary>
    public const int MaxFieldLength = 100;

    private readonly IDeviceRepository _devices;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IEntitlements? _entitlements;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _codes =
        new(StringComparer.Ordinal);

    public PairingService(IDeviceRepository devices, IAuditLog audit, IClock clock,
        IEntitlements? entitlements = null)
    {
        _devices = devices;
        _audit = audit;
        _clock = clock;
        _entitlements = entitlements;
    }

    /// <summary>
    /// Without entitlements, pairing is not limited. Otherwise every stored device, revoked ones
    /// included, becomes a slot with its creation and revocation times for the entitlement check.
    /// </summary>
    private async Task EnsureLicensedAsync(CancellationToken ct)
    {
        if (_entitlements is null) return;
        var devices = await _devices.ListAsync(ct);
        var slots = devices.Select(d => new DeviceSlot(d.CreatedAt, d.RevokedAt)).ToList();
        _entitlements.EnsureCanPairDevice(slots);
    }

    public async Task<PairingSession> StartAsync(string actor, CancellationToken ct = default)
    {
        PurgeExpired();
        await EnsureLicensedAsync(ct);

        var code = DeviceTokens.GeneratePairingCode();
        var expiresAt = _clock.UtcNow.Add(CodeLifetime);
        _codes[code] = expiresAt;

        await _audit.WriteAsync(new AuditEvent(_clock.UtcNow, actor, "pairing.started", null,
            $"expiresAt={expiresAt:O}"), ct);
        return new PairingSession(code, expiresAt);
    }

    public async Task<PairingResult> ClaimAsync(PairingClaim claim, CancellationToken ct = default)
    {
        // AppVersion may be null, and only its length is bounded. For example, a 101-character
        // device name fails with InvalidRequest.
        if (string.IsNullOrWhiteSpace(claim.Code) || string.IsNullOrWhiteSpace(claim.DeviceName)
            || string.IsNullOrWhiteSpace(claim.Platform)
            || claim.DeviceName.Length > MaxFieldLength || claim.Platform.Length > MaxFieldLength
            || (claim.AppVersion?.Length ?? 0) > MaxFieldLength)
            return PairingResult.Fail(PairingError.InvalidRequest);

        // Unknown or expired codes are rejected here, before the license check lists the
        // repository.
        if (!_codes.TryGetValue(claim.Code, out var expiresAt) || expiresAt <= _clock.UtcNow)
            return PairingResult.Fail(PairingError.InvalidOrExpiredCode);

        await EnsureLicensedAsync(ct);

        // TryRemove makes the code single-use. If two claims pass the first lookup, only one
        // removes it. Expiry is checked again because time passed during the awaited license
        // check.
        if (!_codes.TryRemove(claim.Code, out expiresAt) || expiresAt <= _clock.UtcNow)
            return PairingResult.Fail(PairingError.InvalidOrExpiredCode);

        var token = DeviceTokens.Generate();
        var device = new Device(
            Guid.NewGuid(), claim.DeviceName, claim.Platform, claim.AppVersion,
            DeviceTokens.Hash(token), _clock.UtcNow);

        await _devices.AddAsync(device, ct);
        await _audit.WriteAsync(new AuditEvent(_clock.UtcNow, $"device:{device.Id}", "device.paired",
            device.Id, $"name={device.Name}; platform={device.Platform}; app={device.AppVersion}"), ct);

        // The raw token leaves only here. The stored device keeps its hash.
        return PairingResult.Ok(new PairedDevice(device.Id, device.Name, token));
    }

    private void PurgeExpired()
    {
        var now = _clock.UtcNow;
        // ConcurrentDictionary allows removal while its entries are being enumerated.
        foreach (var entry in _codes)
            if (entry.Value <= now) _codes.TryRemove(entry.Key, out _);
    }
}
