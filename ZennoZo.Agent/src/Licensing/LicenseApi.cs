/*
 * Serves the administrator's license endpoints under /license on an admin route group: a combined
 * view, installing an uploaded license file, downloading activation and rehost request files, and
 * downloading a stored license from history. The GET view and the install response are both built
 * by ViewAsync. ViewAsync merges the current LicenseService snapshot with live warehouse and
 * device counts, trusted keys, anchors, history and recent license audit events into one anonymous
 * JSON object. Organization supplies the customer name and INN for request files, falling back to
 * the setup organization. LicenseException failures become 422 problems carrying the exception's
 * code.
 */
using ZennoZo.Agent.Endpoints;
using ZennoZo.Agent.Setup;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Locations;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Licensing;

/// <summary>
/// Страница «Лицензия» (комплект 1.20) — только для администратора: полный просмотр и управление.
/// </summary>
public static class LicenseApi
{
    public sealed record OrganizationRequest(string? Name, string? Inn);
    /// <summary>
    /// Confirm is nullable, so a body without the flag is treated the same as an explicit false.
    /// </summary>
    public sealed record RehostRequest(bool? Confirm, OrganizationRequest? Organization);

    /// <summary>
    /// Upload cap of 64 KiB, used below to shorten oversized bodies before they reach InstallAsync.
    /// </summary>
    public const int MaxUploadBytes = 65_536;

    public static void MapLicenseApi(this RouteGroupBuilder admin)
    {
        var api = admin.MapGroup("/license");

        api.MapGet("", async (LicenseService licences, SetupService setup, ILocationRepository locations,
            IDeviceRepository devices, IAuditLog audit, LicenseTrust trust, CancellationToken ct) =>
            Results.Ok(await ViewAsync(licences, setup, locations, devices, audit, trust, ct)));

        api.MapPost("/install", async (HttpRequest request, LicenseService licences, SetupService setup,
                ILocationRepository locations, IDeviceRepository devices, IAuditLog audit, LicenseTrust trust,
                CancellationToken ct) =>
            {
                // The whole request body is buffered into memory first, so its length can be
                // checked before anything is parsed.
                byte[] file;
                using (var buffer = new MemoryStream())
                {
                    await request.Body.CopyToAsync(buffer, ct);
                    file = buffer.ToArray();
                }
                // An empty body returns 400 with code license.malformed, and the service is never
                // called.
                if (file.Length == 0)
                    return Results.Problem(title: "Выберите файл лицензии ZennoZo.lic.", statusCode: 400,
                        extensions: new Dictionary<string, object?> { ["code"] = "license.malformed" });
                // Oversized files are shortened rather than rejected here. The kept length stays
                // one byte over the cap, so the bytes handed on are still larger than
                // MaxUploadBytes. For example, a 100,000-byte upload becomes 65,537 bytes.
                if (file.Length > MaxUploadBytes)
                    file = file[..(MaxUploadBytes + 1)];
                try
                {
                    // The actor recorded for the install is always the fixed value "admin@local".
                    var result = await licences.InstallAsync(file, "admin@local", ct);
                    // installed is the negation of AlreadyInstalled, so re-uploading an already
                    // installed license reports installed false. The refreshed view is included so
                    // the page can redraw from this one response.
                    return Results.Ok(new
                    {
                        installed = !result.AlreadyInstalled,
                        alreadyInstalled = result.AlreadyInstalled,
                        licenseId = result.License.LicenseId,
                        previousLicenseId = result.PreviousLicenseId,
                        clockReset = result.ClockReset,
                        license = await ViewAsync(licences, setup, locations, devices, audit, trust, ct)
                    });
                }
                catch (LicenseException ex) { return Results.Problem(title: ex.PlainMessage, statusCode: 422, extensions: new Dictionary<string, object?> { ["code"] = ex.Code }); }
            });

        // 1.24: новая анкета моноблока на эту клиентскую БД.
        api.MapPost("/activation-request", async (OrganizationRequest body, LicenseService licences,
                SetupService setup, CancellationToken ct) =>
            Results.File((await licences.CreateActivationRequestAsync(Organization(body, setup),
                DeviceApi.AgentVersion, Environment.MachineName, "admin@local", ct)).Serialize(),
                "application/octet-stream", "ZennoZoActivationRequest.ssreq"));

        // 1.27: перенос на другой компьютер — финальный ssreq RELEASE, только с подтверждением.
        api.MapPost("/rehost-request", async (RehostRequest body, LicenseService licences,
                SetupService setup, CancellationToken ct) =>
            {
                // Anything other than true, including a missing flag, is refused with 400 before
                // any release happens.
                if (body.Confirm != true)
                    return Results.Problem(
                        title: "Подтвердите перенос: лицензия на этом компьютере перестанет действовать.",
                        statusCode: 400);
                try
                {
                    // The request file is returned only if the release succeeds. A
                    // LicenseException is turned into a 422 problem instead of a file.
                    var request = await licences.ReleaseForRehostAsync(Organization(body.Organization, setup),
                        DeviceApi.AgentVersion, Environment.MachineName, "admin@local", ct);
                    return Results.File(request.Serialize(), "application/octet-stream",
                        "ZennoZoRehostRequest.ssreq");
                }
                catch (LicenseException ex) { return Results.Problem(title: ex.PlainMessage, statusCode: 422, extensions: new Dictionary<string, object?> { ["code"] = ex.Code }); }
            });

        // The long route constraint makes non-numeric seq values fail to match this route. An
        // unknown seq gives 404, and the download name is built from the stored LicenseId.
        api.MapGet("/history/{seq:long}/file", async (long seq, LicenseService licences, CancellationToken ct) =>
        {
            var stored = await licences.FindStoredAsync(seq, ct);
            return stored is null
                ? Results.NotFound()
                : Results.File(stored.FileBytes, "application/octet-stream", $"ZennoZo-{stored.LicenseId}.lic");
        });
    }

    /// <summary>
    /// Each field falls back on its own when it is null, empty or whitespace; otherwise the
    /// supplied value is trimmed. For example, Name "  Store 1  " with an empty Inn gives "Store 1"
    /// plus the setup INN. A missing name ends as "" if setup has none, while Inn may stay null.
    /// </summary>
    static LicenseCustomer Organization(LicenseApi.OrganizationRequest? body, SetupService setup)
    {
        var fallback = setup.Organization;
        return new LicenseCustomer(
            string.IsNullOrWhiteSpace(body?.Name) ? fallback.Name ?? "" : body!.Name!.Trim(),
            string.IsNullOrWhiteSpace(body?.Inn) ? fallback.Inn : body!.Inn!.Trim());
    }

    public static async Task<object> ViewAsync(LicenseService licences, SetupService setup,
        ILocationRepository locations, IDeviceRepository devices, IAuditLog audit, LicenseTrust trust,
        CancellationToken ct)
    {
        // The snapshot is read once, so every status field in the view comes from the same
        // evaluation.
        var snapshot = licences.Current;
        var document = snapshot.License?.Document;

        var allLocations = await locations.ListAsync(ct);
        // Only active top-level warehouses (no parent) count toward the warehouse limit. Nested or
        // inactive warehouse locations are ignored.
        var warehouses = allLocations.Count(l => l.Kind == LocationKind.Warehouse && l.ParentId is null && l.IsActive);
        var allDevices = await devices.ListAsync(ct);
        // Every active device counts as a used mobile device, with no filter on device type.
        var phones = allDevices.Count(x => x.IsActive);

        var org = setup.Organization;
        // Only license events among these 500 recent entries can appear below. If other actions
        // fill them, fewer than 30 license events are shown.
        var auditEvents = await audit.RecentAsync(500, ct);

        // The licensee name and INN come from the license document when one is loaded, and
        // otherwise from the setup organization. present tells which source applied. licenseId
        // falls back to InvalidLicenseId when the snapshot holds no valid license. Each limit
        // pairs the live count with the snapshot's maximum. Features list every known feature with
        // its enabled flag rather than only the enabled ones. Anchor statuses are uppercased and
        // severity is lowercased. The ordinal "license." prefix match keeps only license audit
        // actions.
        return new
        {
            // баннер / основное состояние
            status = snapshot.StatusName,
            label = snapshot.Label,
            severity = snapshot.Severity.ToString().ToLowerInvariant(),
            canConnectNew = snapshot.NewWorkAllowed,
            problem = snapshot.Problem,
            banner = snapshot.Banner,
            // действующая лицензия
            licensee = new { name = document?.Customer.Name ?? org.Name, inn = document?.Customer.Inn ?? org.Inn, present = document is not null },
            licenseId = snapshot.License?.LicenseId ?? snapshot.InvalidLicenseId,
            plan = document?.Plan,
            validFrom = document?.ValidFrom,
            validUntil = snapshot.ValidUntil,
            graceUntil = snapshot.GraceEndsAt,
            daysLeft = snapshot.DaysLeft,
            evaluation = snapshot.Evaluation,
            limits = new
            {
                warehouses = new { used = warehouses, max = snapshot.Limits.Warehouses },
                mobileDevices = new { used = phones, max = snapshot.Limits.MobileDevices }
            },
            features = LicenseFeatures.All.Select(f => new
            {
                code = LicenseFeatures.Code(f),
                title = LicenseFeatures.Title(f),
                enabled = snapshot.Has(f)
            }),
            // следующая лицензия (20a)
            upcoming = snapshot.Upcoming is { } u
                ? new { u.LicenseId, validFrom = u.Document.ValidFrom, validUntil = u.Document.ValidUntil, u.Document.Plan }
                : null,
            // релиз перенесённой лицензии (1.25)
            releasedLicenseId = snapshot.ReleasedLicenseId,
            // О программе
            about = new
            {
                serverTime = snapshot.EvaluatedAt,
                highestObservedUtc = snapshot.HighestObservedUtc,
                lastStartUtc = licences.Anchor.LastStartUtc,
                lastShutdownUtc = licences.Anchor.LastShutdownUtc,
                lastLicenseValidationUtc = licences.Anchor.LastLicenseValidationUtc,
                clock = snapshot.Rollback,
                clockToleranceHours = LicensePolicy.ClockTolerance.TotalHours
            },
            installationId = licences.InstallationId,
            trustedKeys = trust.Keys.Count(k => !k.Revoked),
            anchors = licences.Anchors.Select(a => new { store = a.Store, status = a.Status.ToString().ToUpperInvariant() }),
            history = licences.History().Select(h => new
            {
                seq = h.Seq,
                licenseId = h.LicenseId,
                installedAt = h.InstalledAt,
                installedBy = h.InstalledBy,
                keyId = h.KeyId,
                documentSha256 = h.DocumentSha256,
                inEffect = h.InEffect,
                released = h.Released,
                problem = h.Problem,
                plan = h.Document?.Plan,
                validFrom = h.Document?.ValidFrom,
                validUntil = h.Document?.ValidUntil,
                issuedAt = h.Document?.IssuedAt,
                organization = h.Document?.Customer.Name,
                replaces = h.Document?.Replaces
            }),
            // последние события лицензии
            recentAudit = auditEvents.Where(e => e.Action.StartsWith("license.", StringComparison.Ordinal))
                .Take(30).Select(e => new { at = e.At, actor = e.Actor, action = e.Action, details = e.Details })
        };
    }
}
