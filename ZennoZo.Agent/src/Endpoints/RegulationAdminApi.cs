/*
 * Maps the admin HTTP endpoints for regulatory profiles onto a route group. Request bodies are
 * bound to records, and write requests are turned into a spec by ToSpec. Each call goes to
 * RegulatoryProfileService or ChestnyZnakProfileSync, and every profile that comes back is
 * projected through ProfileDto.From with the clock's current time, so its status reflects the
 * moment of the request. Incoming enum text goes through ParseEnum, outgoing enum values go
 * through ApiEnum.Name, and every write passes the fixed actor "admin@local".
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Administrative regulatory profiles API.</summary>
public static class RegulationAdminApi
{
    /// <summary>
    /// Body shared by create and update. Reason and UntilRevoked are not part of the spec; the
    /// endpoints pass them to the service as separate arguments.
    /// </summary>
    public sealed record ProfileRequest(Guid? ProductId, string? Gtin, DateTimeOffset? ValidFrom,
        DateTimeOffset? ValidTo, string? ChestnyZnakMode, bool? ChestnyZnakRequired, string? ChestnyZnakGroup,
        bool MercuryRequired, bool EtrnRequired, string[]? Operations, string? Note, string? Reason = null, bool UntilRevoked = false)
    {
        public RegulatoryProfileSpec ToSpec()
        {
            // A missing or blank mode falls back to None. An unknown value throws
            // regulation.invalid_mode, and the message lists the accepted names.
            var mode = ParseEnum(ChestnyZnakMode, ZennoZo.Domain.Regulation.ChestnyZnakMode.None, "regulation.invalid_mode");
            // A missing Operations list stays null rather than becoming empty. Each element
            // follows the same parsing rules, so a blank element becomes Receiving and an unknown
            // one throws.
            RegulatedOperation[]? operations = Operations?.Select(o =>
                ParseEnum(o, RegulatedOperation.Receiving, "regulation.invalid_operation")).ToArray();
            // When ChestnyZnakRequired is omitted it is derived from the mode: any mode other than
            // None makes marking required. An explicit true or false always wins, even when it
            // contradicts the mode.
            return new RegulatoryProfileSpec(ProductId, Gtin, ValidFrom, ValidTo, ChestnyZnakRequired ?? mode != ZennoZo.Domain.Regulation.ChestnyZnakMode.None,
                ChestnyZnakGroup, mode, MercuryRequired, EtrnRequired, operations, Note);
        }
    }

    /// <summary>
    /// Body for the retire endpoint, which may omit it entirely; a missing Reason is passed through
    /// as null.
    /// </summary>
    public sealed record RetireRequest(string? Reason);
    /// <summary>
    /// Both fields may be null and are passed to RefreshAsync unchanged.
    /// </summary>
    public sealed record RefreshRequest(Guid? ProductId, string? Gtin);

    /// <summary>API view of a profile with the effective status.</summary>
    public sealed record ProfileDto(Guid Id, Guid? ProductId, string? Gtin, DateTimeOffset? ValidFrom, DateTimeOffset? ValidTo,
        IReadOnlyList<string> Operations, bool ChestnyZnakRequired, string? ChestnyZnakGroup, string ChestnyZnakMode,
        bool MercuryRequired, bool EtrnRequired, string Source, string? Note, DateTimeOffset UpdatedAt,
        DateTimeOffset? SupersededAt, bool Current, string Status, string Reason, string ChangedBy, DateTimeOffset ChangedAt,
        bool UntilRevoked, Guid? ReplacesId, string? SupersededBy, string? SupersedeReason, bool Regulated)
    {
        public static ProfileDto From(RegulatoryProfile p, DateTimeOffset now)
        {
            // A profile with null Operations is shown as covering every value in
            // RegulatedOperations.All. Sorting by enum order keeps the list stable between
            // responses.
            var operations = ((IEnumerable<RegulatedOperation>?)p.Operations ?? RegulatedOperations.All)
                .Order().Select(o => ApiEnum.Name(o)).ToList();
            // The checks run in order, so the first match wins. A retired profile that is also
            // past ValidTo reports RETIRED, not EXPIRED. SCHEDULED needs ValidFrom strictly after
            // now, so a ValidFrom equal to now reports ACTIVE.
            var status = p.Retired ? "RETIRED"
                : !p.IsCurrent ? "SUPERSEDED"
                : p.IsExpiredAt(now) ? "EXPIRED"
                : p.ValidFrom is { } from && from > now ? "SCHEDULED"
                : "ACTIVE";
            // Regulated is derived rather than stored: it is true when any of the Chestny Znak,
            // Mercury or ETRN flags is set.
            return new ProfileDto(p.Id, p.ProductId, p.Gtin, p.ValidFrom, p.ValidTo, operations, p.ChestnyZnakRequired,
                p.ChestnyZnakGroup, ApiEnum.Name(p.ChestnyZnakMode), p.MercuryRequired, p.EtrnRequired, ApiEnum.Name(p.Source),
                p.Note, p.UpdatedAt, p.SupersededAt, p.IsCurrent, status, p.Reason, p.ChangedBy, p.ChangedAt,
                p.UntilRevoked, p.ReplacesId, p.SupersededBy, p.SupersedeReason,
                p.ChestnyZnakRequired || p.MercuryRequired || p.EtrnRequired);
        }
    }

    /// <summary>
    /// Routes are registered relative to the prefix of the group they are mapped on.
    /// </summary>
    public static void MapRegulationApi(this RouteGroupBuilder admin)
    {
        // The history flag defaults to false when omitted. The Select is lazy, so clock.UtcNow is
        // read once per profile while the response is serialized.
        admin.MapGet("/regulatory-profiles", async (Guid? productId, string? gtin, bool? history,
            RegulatoryProfileService regulation, IClock clock, CancellationToken ct) =>
            Results.Ok((await regulation.ListAsync(productId, gtin, history ?? false, ct)).Select(p => ProfileDto.From(p, clock.UtcNow))));

        admin.MapGet("/regulatory-profiles/history", async (Guid? productId, string? gtin,
            RegulatoryProfileService regulation, ChestnyZnakProfileSync chestnyZnak, IClock clock, CancellationToken ct) =>
        {
            var history = await regulation.HistoryAsync(productId, gtin, ct);
            // The GTIN for the last-check lookup comes from the first history entry that has one.
            // If none has one, the query gtin is used when it normalizes. If neither yields a
            // value, the lookup is skipped and lastCheck is null.
            var normalizedGtin = history.Select(p => p.Gtin).FirstOrDefault(g => g is not null)
                ?? (Gtin.TryNormalize(gtin, out var g) ? g : null);
            var lastCheck = normalizedGtin is null ? null : await chestnyZnak.LastCheckAsync(normalizedGtin, ct);
            return Results.Ok(new
            {
                items = history.Select(p => ProfileDto.From(p, clock.UtcNow)),
                chestnyZnakConfigured = chestnyZnak.IsConfigured,
                lastCheck
            });
        });

        // r.ToSpec() runs before the service call, so an invalid mode or operation throws before
        // anything is written.
        admin.MapPost("/regulatory-profiles", async (ProfileRequest r, RegulatoryProfileService regulation,
            IClock clock, CancellationToken ct) =>
            Results.Ok(ProfileDto.From(await regulation.CreateManualAsync(r.ToSpec(), r.Reason, r.UntilRevoked,
                "admin@local", ct), clock.UtcNow)));

        admin.MapPut("/regulatory-profiles/{id:guid}", async (Guid id, ProfileRequest r,
            RegulatoryProfileService regulation, IClock clock, CancellationToken ct) =>
            Results.Ok(ProfileDto.From(await regulation.UpdateManualAsync(id, r.ToSpec(), r.Reason, r.UntilRevoked,
                "admin@local", ct), clock.UtcNow)));

        // The body is optional; without one the retire reason is null.
        admin.MapPost("/regulatory-profiles/{id:guid}/retire", async (Guid id, RetireRequest? r,
            RegulatoryProfileService regulation, IClock clock, CancellationToken ct) =>
            Results.Ok(ProfileDto.From(await regulation.RetireManualAsync(id, "admin@local", r?.Reason, ct), clock.UtcNow)));

        // Each refresh outcome is mapped separately, and its profile is null when the outcome
        // carries none.
        admin.MapPost("/regulatory-profiles/chestny-znak/refresh", async (RefreshRequest? r,
            ChestnyZnakProfileSync chestnyZnak, IClock clock, CancellationToken ct) =>
            Results.Ok((await chestnyZnak.RefreshAsync(r?.ProductId, r?.Gtin, "admin@local", ct)).Select(o => new
            {
                o.Gtin, o.ProductId, status = ApiEnum.Name(o.Status), o.Message,
                profile = o.Profile is null ? null : ProfileDto.From(o.Profile, clock.UtcNow)
            })));

        admin.MapGet("/regulatory-profiles/resolve", async (Guid? productId, string? gtin, string? operation, DateTimeOffset? date,
            RegulatoryProfileService regulation, IClock clock, CancellationToken ct) =>
        {
            // A missing or blank operation resolves as Receiving. A value that is present but not
            // recognized throws regulation.invalid_operation.
            var op = ParseEnum(operation, RegulatedOperation.Receiving, "regulation.invalid_operation");
            // When no date is given, resolution uses the current clock time, and the response
            // echoes that time back as at.
            var at = date ?? clock.UtcNow;
            var resolved = await regulation.ResolveAsync(productId, gtin, op, at, ct);
            return Results.Ok(new
            {
                operation = ApiEnum.Name(op), at, chestnyZnakMode = ApiEnum.Name(resolved.ChestnyZnakMode),
                chestnyZnakRequired = resolved.ChestnyZnakRequired, chestnyZnakGroup = resolved.ChestnyZnakGroup,
                mercuryRequired = resolved.MercuryRequired, etrnRequired = resolved.EtrnRequired,
                isRegulated = resolved.IsRegulated, reconciliationMode = ApiEnum.Name(resolved.ReconciliationMode),
                reason = resolved.Reason, warning = resolved.Warning,
                profile = resolved.Profile is null ? null : ProfileDto.From(resolved.Profile, clock.UtcNow),
                overrides = resolved.Overrides is null ? null : ProfileDto.From(resolved.Overrides, clock.UtcNow)
            });
        });
    }

    /// <summary>
    /// Underscores are removed before a case-insensitive parse, so "receiving", "RECEIVING" and
    /// "RE_CEIVING" all give Receiving. IsDefined rejects numeric strings such as "42", which
    /// TryParse would otherwise accept. The error message lists the accepted names in API form.
    /// </summary>
    private static T ParseEnum<T>(string? value, T fallback, string errorCode) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        return Enum.TryParse<T>(value.Replace("_", ""), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new DomainException(errorCode, $"'{value}' is not one of {string.Join(", ", Enum.GetValues<T>().Select(v => ApiEnum.Name(v)))}.");
    }
}
