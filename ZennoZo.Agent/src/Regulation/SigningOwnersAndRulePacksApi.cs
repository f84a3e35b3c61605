/*
 * Registers admin HTTP endpoints on a route group for two areas: which Windows user owns each
 * signing certificate, and regulatory rule packs. The owner endpoints read and change the owner
 * store held by SignerDirectory and write an audit record after each change. The listing also asks
 * every tray known to the directory for its certificates. The rule pack endpoints list the history
 * and trusted keys, accept an uploaded pack of at most 4 MB, and return a stored pack by version.
 * Errors share one JSON shape built by Error.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation.Planning.RulePacks;
using ZennoZo.Application.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Signing.Pipe;

namespace ZennoZo.Agent.Regulation;

public static class SigningOwnersAndRulePacksApi
{
    /// <summary>
    /// Body of the PUT request. A blank UserName is replaced by a name derived from the SID.
    /// </summary>
    public sealed record OwnerRequest(string UserSid, string UserName);

    public static void MapSigningOwnersAndRulePacksApi(this RouteGroupBuilder admin)
    {
        admin.MapGet("/signing/owners", async (SignerDirectory directory, IOptions<AgentOptions> agent, CancellationToken ct) =>
        {
            var owners = await directory.Owners.ListAsync(ct);
            // The tray answers are fetched once and serve both the per-owner hasPrivateKey flag
            // and the trays section.
            var trays = await directory.AskAllAsync(new SignerRequest(1, "list"), ct);

            // hasPrivateKey is true only when a verified tray with the owner's SID (compared
            // case-insensitively) reports a certificate that has a private key and whose
            // normalized thumbprint equals the stored one. A matching certificate seen only by an
            // unverified tray gives false.
            return Results.Ok(new
            {
                serviceMode = agent.Value.ServiceMode,
                pipe = directory.Options.PipeName,
                owners = owners.Select(o => new
                {
                    thumbprint = o.Thumbprint,
                    userSid = o.UserSid,
                    userName = o.UserName,
                    source = o.Source,
                    confirmed = o.IsConfirmed,
                    learnedAt = o.LearnedAt,
                    confirmedAt = o.ConfirmedAt,
                    confirmedBy = o.ConfirmedBy,
                    hasPrivateKey = trays.Any(t => t.Verified && t.Sid.Equals(o.UserSid, StringComparison.OrdinalIgnoreCase)
                        && (t.Response?.Certificates ?? []).Any(c => c.HasPrivateKey
                            && string.Equals(SigningCertificates.Normalize(c.Thumbprint), o.Thumbprint, StringComparison.OrdinalIgnoreCase))),
                }),
                trays = trays.Select(t => new
                {
                    pipe = t.PipeName,
                    sid = t.Sid,
                    userName = t.UserName,
                    verified = t.Verified,
                    refusal = t.Problem is null ? null : $"{t.Problem.Message} ({t.Problem.Code})",
                    certificates = (t.Response?.Certificates ?? []).Select(c => new
                    {
                        thumbprint = c.Thumbprint,
                        owner = c.OwnerName,
                        inn = c.Inn,
                        store = c.Store,
                        hasPrivateKey = c.HasPrivateKey,
                        notAfter = c.NotAfter,
                    }),
                }),
            });
        });

        // Управление владельцами сертификатов.
        admin.MapPut("/signing/owners/{thumbprint}", async (
            string thumbprint, OwnerRequest r, SignerDirectory directory, IAuditLog audit, IClock clock, CancellationToken ct) =>
        {
            // The length is checked on the normalized form, so an input that is not 40 characters
            // after normalization gets a 400 before the SID is checked.
            var normalized = SigningCertificates.Normalize(thumbprint);
            if (normalized.Length != 40)
                return Error(StatusCodes.Status400BadRequest, "signing.owner_invalid", "Отпечаток сертификата — 40 шестнадцатеричных знаков.");
            if (!SignerPipeNames.IsSid(r.UserSid?.Trim()))
                return Error(StatusCodes.Status400BadRequest, "signing.owner_invalid", "userSid — SID пользователя Windows (S-1-5-21-…).");

            // The SID is trimmed again because the check above ran on a trimmed copy, so the
            // stored SID is that same trimmed value.
            var sid = r.UserSid!.Trim();
            // The existing record's LearnedAt is carried over, so re-confirming an owner keeps the
            // first-learned time, while the sixth argument takes the current time.
            var previous = await directory.Owners.FindAsync(normalized, ct);
            var owner = new CertificateOwner(
                normalized,
                sid,
                string.IsNullOrWhiteSpace(r.UserName) ? SignerDirectory.UserNameOf(sid) : r.UserName.Trim(),
                "confirmed",
                previous?.LearnedAt ?? clock.UtcNow,
                clock.UtcNow,
                "admin@local");
            // The save happens before the audit call, so a failed save leaves no audit entry.
            await directory.Owners.SaveAsync(owner, ct);
            await SigningRegistration.AuditOwnerAsync(
                audit, clock, "signing.owner.confirmed", owner, "admin@local");
            return Results.Ok(owner);
        });

        admin.MapDelete("/signing/owners/{thumbprint}", async (
            string thumbprint, SignerDirectory directory, IAuditLog audit, IClock clock, CancellationToken ct) =>
        {
            var normalized = SigningCertificates.Normalize(thumbprint);
            var owner = await directory.Owners.FindAsync(normalized, ct);
            // An unknown thumbprint returns 404 and writes no audit entry.
            if (owner is null) return Results.NotFound();

            // The owner was loaded before removal so the audit entry can still carry its details.
            await directory.Owners.RemoveAsync(normalized, ct);
            await SigningRegistration.AuditOwnerAsync(
                audit, clock, "signing.owner.removed", owner, "admin@local");
            return Results.NoContent();
        });

        admin.MapGet("/regulatory-rule-packs", async (RegulatoryRulePackService packs, CancellationToken ct) =>
        {
            var history = await packs.ListAsync(ct);
            var current = packs.Current;
            return Results.Ok(new
            {
                current = new { version = current.Version, packSha256 = current.PackSha256, packSource = current.PackSource },
                history,
                trustedKeys = packs.Trust.Keys.Select(k => new { keyId = k.KeyId, algorithm = k.Algorithm, revoked = k.Revoked, note = k.Note }),
            });
        });

        admin.MapPost("/regulatory-rule-packs", async (HttpRequest request, RegulatoryRulePackService packs, CancellationToken ct) =>
        {
            using var body = new MemoryStream();
            // The body is copied in 81,920-byte chunks, and the size is checked after each write.
            // For example, 51 full chunks are 4,177,920 bytes and pass, but the 52nd chunk brings
            // the total to 4,259,840 bytes, which exceeds 4,194,304 and returns 413. A body of
            // exactly 4,194,304 bytes is accepted.
            var buffer = new byte[81_920];
            int read;
            while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
            {
                body.Write(buffer, 0, read);
                if (body.Length > 4_194_304L)
                    return Error(StatusCodes.Status413PayloadTooLarge, "rule_pack.too_large",
                        "Пакет правил больше 4 МБ.");
            }

            try
            {
                // If the pack is not installed, the service reported no new install, so the reply
                // is 200 instead of 201. Both replies include the current version after the call.
                var result = await packs.InstallAsync(body.ToArray(), "admin@local", ct);
                return Results.Json(
                    new { installed = result.Installed, pack = result.Pack, current = packs.Current.Version },
                    statusCode: result.Installed ? StatusCodes.Status201Created : StatusCodes.Status200OK);
            }
            catch (RulePackException ex)
            {
                // Пакет не новее применённого — 409, остальное — 422.
                var conflict = ex.Code == "rule_pack.not_newer";
                return Error(conflict ? StatusCodes.Status409Conflict : StatusCodes.Status422UnprocessableEntity, ex.Code, ex.Message);
            }
        });

        admin.MapGet("/regulatory-rule-packs/{version}/file", async (string version, RegulatoryRulePackService packs, CancellationToken ct) =>
        {
            // The version from the route is passed through as given. The download name uses the
            // stored pack's Version.
            var pack = await packs.FindAsync(version, ct);
            return pack is null
                ? Results.NotFound()
                : Results.File(pack.Pack, "application/json", $"regulatory-rules-{pack.Version}.rulepack.json");
        });
    }

    /// <summary>
    /// All error replies share the form {error: {code, message}} with the given status.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);
}
