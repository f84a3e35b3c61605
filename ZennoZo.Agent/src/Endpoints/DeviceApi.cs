/*
 * Maps the admin device routes and the phone's pairing claim route onto groups the caller
 * supplies, and leaves all the work to PairingService and DeviceService. An admin starts a pairing
 * under the fixed actor "admin@local", lists devices as DeviceDto and revokes them by id. A phone
 * then claims the pairing and receives its device id, name, token and the agent version. Failures
 * come back as problem responses that carry a "code" extension.
 */
using ZennoZo.Application.Devices;
using ZennoZo.Application.Pairing;
using ZennoZo.Domain.Devices;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Устройства и сопряжение телефонов.</summary>
public static class DeviceApi
{
    /// <summary>Версия агента, как её видят телефоны, лицензия и резервные копии.</summary>
    public static string AgentVersion { get; } =
        typeof(DeviceApi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Администратор: код сопряжения, список устройств, отзыв.</summary>
    public static void MapDeviceAdminApi(this RouteGroupBuilder admin)
    {
        var devices = admin.MapGroup("/devices");

        // The returned pairing object is sent to the caller exactly as the service produces it.
        devices.MapPost("/pairing", async (PairingService pairing, CancellationToken ct) =>
            Results.Ok(await pairing.StartAsync("admin@local", ct)));

        devices.MapGet("", async (DeviceService service, CancellationToken ct) =>
            Results.Ok((await service.ListAsync(ct)).Select(DeviceDto.From)));

        // RevokeAsync reports success as a bool, and false becomes 404 with code
        // "device.not_found" rather than an exception.
        devices.MapPost("/{id:guid}/revoke", async (Guid id, DeviceService service, CancellationToken ct) =>
            await service.RevokeAsync(id, "admin@local", ct)
                ? Results.NoContent()
                : Results.Problem(statusCode: StatusCodes.Status404NotFound,
                    extensions: new Dictionary<string, object?> { ["code"] = "device.not_found" }));
    }

    /// <summary>Телефон предъявляет код (токена у него ещё нет) и получает свой токен.</summary>
    public static void MapDevicePairingApi(this RouteGroupBuilder api)
    {
        api.MapPost("/pairing/claim", async (PairingClaim claim, PairingService pairing, CancellationToken ct) =>
        {
            var result = await pairing.ClaimAsync(claim, ct);
            // InvalidRequest maps to 400 and every other pairing error to 422; the code is
            // "pairing." plus the lower-cased API name of the error.
            if (result.Error is { } error)
                return Results.Problem(
                    statusCode: error == PairingError.InvalidRequest ? StatusCodes.Status400BadRequest : StatusCodes.Status422UnprocessableEntity,
                    extensions: new Dictionary<string, object?> { ["code"] = "pairing." + ApiEnum.Name(error).ToLowerInvariant() });
            // With no error the result is expected to carry the device, so the token is read from
            // it once and then appears only in this response.
            return Results.Ok(new { result.Device!.DeviceId, result.Device.DeviceName, result.Device.DeviceToken, AgentVersion });
        });
    }

    /// <summary>Устройство в списке администратора — без хеша токена.</summary>
    public sealed record DeviceDto(Guid Id, string Name, string Platform, string? AppVersion, DateTimeOffset CreatedAt,
        DateTimeOffset? LastSeenAt, string? LastSeenIp, DateTimeOffset? RevokedAt, bool Active)
    {
        /// <summary>
        /// Copies the device fields one for one and takes Active from IsActive; the token hash is
        /// never copied.
        /// </summary>
        public static DeviceDto From(Device d) =>
            new(d.Id, d.Name, d.Platform, d.AppVersion, d.CreatedAt, d.LastSeenAt, d.LastSeenIp, d.RevokedAt, d.IsActive);
    }
}
