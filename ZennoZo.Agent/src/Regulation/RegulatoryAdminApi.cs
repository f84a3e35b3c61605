/*
 * Registers the admin HTTP routes for regulatory integrations on a route group. These list each
 * adapter's configuration and capabilities, run connection tests, look up Chestny Znak codes,
 * products and submitted documents, plan an acceptance operation, and build a direct acceptance
 * document. A direct acceptance runs a fixed chain: settings gate, prepare, preview, dry-run
 * check, sign, submit. Each step stops on the first failed result. Adapter failures are turned
 * into JSON error responses through ErrorResult, whose status code comes from StatusFor, so a
 * Refused error becomes 502 and any other kind becomes 503.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using ZennoZo.Agent.Endpoints;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;

namespace ZennoZo.Agent.Regulation;

/// <summary>
/// Raw regulatory operations for Admin tooling and diagnostics. They validate inputs and
/// classify adapter results into HTTP responses.
/// </summary>
public static class RegulatoryAdminApi
{
    /// <summary>
    /// Extension on the admin group, so every path below is relative to that group's prefix and
    /// shares its filters. The planner routes and the two setup mappers are attached to the same
    /// group.
    /// </summary>
    public static void MapRegulatoryAdminApi(this RouteGroupBuilder admin)
    {
        // Process-planning endpoints.
        admin.MapRegulatoryPlannerApi();

        // Adapter-backed diagnostics (Chestny Znak + ETRN + Mercury).
        admin.MapGet("/integrations", (IChestnyZnakAdapter cz, IEtrnOperatorAdapter etrn, IMercuryAdapter mercury) =>
            Results.Ok(new IRegulatoryIntegration[] { cz, etrn, mercury }
                .Select(i => new { i.System, i.Provider, i.IsConfigured, i.Capabilities })));
        ChestnyZnakSetupApi.MapChestnyZnakSetupApi(admin);
        SigningOwnersAndRulePacksApi.MapSigningOwnersAndRulePacksApi(admin);
        // Each test route wraps whatever TestConnectionAsync returns in a 200, so a failed
        // connection is reported in the body rather than through the status code.
        admin.MapPost("/integrations/chestny-znak/test", async (IChestnyZnakAdapter cz, CancellationToken ct) =>
            Results.Ok(await cz.TestConnectionAsync(ct)));
        admin.MapPost("/integrations/etrn/test", async (IEtrnOperatorAdapter etrn, CancellationToken ct) =>
            Results.Ok(await etrn.TestConnectionAsync(ct)));
        admin.MapPost("/integrations/mercury/test", async (IMercuryAdapter mercury, CancellationToken ct) =>
            Results.Ok(await mercury.TestConnectionAsync(ct)));

        admin.MapGet("/integrations/chestny-znak/codes",
            async (string code, IChestnyZnakAdapter cz, CancellationToken ct) =>
            {
                // A blank or whitespace-only code is rejected with a 400 problem response before
                // the adapter is called.
                if (string.IsNullOrWhiteSpace(code)) return Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "Query parameter 'code' is required.");
                var result = await cz.GetCodeStatusAsync(code, ct);
                return result.Succeeded ? Results.Ok(result.Value) : ErrorResult(result.Error!);
            });

        admin.MapGet("/integrations/chestny-znak/products/{gtin}",
            async (string gtin, IChestnyZnakAdapter cz, CancellationToken ct) =>
            {
                // The gtin route value is passed to the adapter without local validation; an
                // adapter failure goes through ErrorResult.
                var result = await cz.GetProductAsync(gtin, ct);
                return result.Succeeded ? Results.Ok(result.Value) : ErrorResult(result.Error!);
            });

        // Plan a per-operation acceptance.
        admin.MapPost("/integrations/chestny-znak/acceptances",
            async (PlanAcceptanceRequest r, ChestnyZnakAcceptanceService acceptance, ITaskRepository tasks,
                RegulatoryPlanningService planner, CancellationToken ct) =>
            {
                // A null shipment document id or sender INN becomes an empty string. A missing
                // transfer date throws ArgumentException, which this handler does not turn into a
                // problem response. The fixed string "admin@local" is passed along with the plan.
                var result = await acceptance.PlanAsync(new ChestnyZnakAcceptancePlan(
                    r.TaskId, r.ShipmentDocumentId ?? "", r.SenderInn ?? "",
                    r.TransferDate ?? throw new ArgumentException("transferDate is required."),
                    r.ProductGroup, r.DocumentNumber, r.DocumentDate,
                    r.TurnoverType, RegulatoryPlanningService.ParseEnum<ZennoZo.Domain.Regulation.Planning.BusinessTransaction>(r.Transaction),
                    r.SenderCountry), "admin@local", ct);
                // The planned Честный ЗНАК action is linked to the operation made for it.
                await planner.LinkSubjectAsync(result.Operation.TaskId, ct);
                // The task is looked up only to get its number; if it is not found, the DTO
                // receives a null number.
                var taskNumber = (await tasks.FindByIdAsync(result.Operation.TaskId, ct))?.Number;
                return Results.Ok(new { created = result.Created, skipped = result.Skipped, item = OperationDto.From(result.Operation, taskNumber) });
            });

        // Regulatory transport — direct acceptance document.
        admin.MapPost("/integrations/chestny-znak/documents/acceptance",
            async (DirectAcceptanceRequest r, IChestnyZnakAdapter cz, IOptionsMonitor<ChestnyZnakSubmissionSettings> settings, CancellationToken ct) =>
            {
                // The setting is read through CurrentValue on every request, so a reloaded
                // configuration applies without a restart. The gate comes before the dry-run
                // check, so when submission is off even a preview is refused, with the
                // NotConfigured error mapped to 503.
                if (!settings.CurrentValue.SubmitAcceptance)
                    return ErrorResult(RegulatoryError.NotConfigured(cz.System, "Submitting acceptance is off (ChestnyZnak:SubmitAcceptance)."));

                // A new Guid is generated for each call. Null code lists become empty arrays. The
                // turnover type is sent as metadata only when it is non-empty, otherwise the
                // metadata is null. A missing acceptance date falls back to the current UTC time.
                var request = new RegulatoryDocumentRequest(
                    Guid.NewGuid(), RegulatoryOperationKind.Acceptance,
                    r.ProductGroup ?? "", r.AcceptedCodes ?? Array.Empty<string>(),
                    new RegulatoryParty(r.SenderInn, ""),
                    r.DocumentNumber, r.DocumentDate,
                    r.TurnoverType is { Length: > 0 } tt ? new Dictionary<string, string> { ["turnoverType"] = tt } : null,
                    r.RejectedCodes ?? Array.Empty<string>(), RelatedDocumentId: r.ShipmentDocumentId,
                    TransferDate: r.TransferDate, OccurredAt: r.AcceptanceDate ?? DateTimeOffset.UtcNow);

                var prepared = cz.PrepareDocument(request);
                if (!prepared.Succeeded) return ErrorResult(prepared.Error!);
                var document = prepared.Value!;
                // The preview holds the hex SHA-256 of the exact body bytes and the body decoded
                // as UTF-8. It is included in the dry-run response and in both submit outcomes.
                var preview = new { documentType = document.DocumentType, documentFormat = document.DocumentFormat, productGroup = document.ProductGroup,
                    bodySha256 = Convert.ToHexString(SHA256.HashData(document.Body)), body = Encoding.UTF8.GetString(document.Body) };

                // dryRun defaults to true — never transmit unless explicitly asked, even when submission is enabled.
                if (r.DryRun ?? true) return Results.Ok(new { dryRun = true, preview });

                // Signing happens only after the dry-run check, so a dry run never calls the
                // signer.
                var signed = await cz.SignDocumentAsync(document, ct);
                if (!signed.Succeeded) return ErrorResult(signed.Error!);

                // A failed submit is built here rather than through ErrorResult so that
                // MayHaveBeenApplied and the preview reach the caller. They can then judge whether
                // a retry could apply the document twice.
                var submitted = await cz.SubmitPreparedAsync(document, signed.Value!, request.IdempotencyKey, ct);
                return submitted.Succeeded
                    ? Results.Ok(new { dryRun = false, preview, operationId = submitted.Value!.OperationId })
                    : Results.Json(new { error = submitted.Error, mayHaveBeenApplied = submitted.Error!.MayHaveBeenApplied, preview },
                        statusCode: StatusFor(submitted.Error.Kind));
            });

        admin.MapGet("/integrations/chestny-znak/documents/{id}",
            async (string id, string pg, IChestnyZnakAdapter cz, CancellationToken ct) =>
            {
                // The pg query value is passed to the adapter as the product group for the status
                // lookup.
                var result = await cz.GetOperationStatusAsync(id, pg, ct);
                return result.Succeeded ? Results.Ok(result.Value) : ErrorResult(result.Error!);
            });

        admin.MapGet("/integrations/chestny-znak/documents",
            async (string pg, string relatedDocId, DateTimeOffset? since, IChestnyZnakAdapter cz, CancellationToken ct) =>
            {
                // The lookup kind is fixed to Acceptance. Null pg or relatedDocId become empty
                // strings, and a missing since defaults to seven days before the current UTC time.
                var result = await cz.FindSubmittedAsync(new RegulatoryDocumentLookup(
                    RegulatoryOperationKind.Acceptance, pg ?? "", relatedDocId ?? "",
                    since ?? DateTimeOffset.UtcNow.AddDays(-7)), ct);
                // No match still returns 200, with found set to false and a null operation, rather
                // than a 404.
                return result.Succeeded
                    ? Results.Ok(new { found = result.Value is not null, operation = result.Value })
                    : ErrorResult(result.Error!);
            });
    }

    /// <summary>
    /// Refused maps to 502 because the upstream system refused the document; every unmapped kind,
    /// such as NotConfigured, becomes 503.
    /// </summary>
    private static int StatusFor(RegulatoryErrorKind kind) => kind switch
    {
        RegulatoryErrorKind.Refused => StatusCodes.Status502BadGateway,
        _ => StatusCodes.Status503ServiceUnavailable,
    };

    /// <summary>Maps a structured <see cref="RegulatoryError"/> to its <see cref="StatusFor"/> status (503 when unmapped).</summary>
    internal static IResult ErrorResult(RegulatoryError error) => Results.Json(new { error }, statusCode: StatusFor(error.Kind));

    /// <summary>
    /// Body for planning an acceptance. TransferDate is nullable in the record, but the handler
    /// throws when it is absent. Transaction is passed to ParseEnum for BusinessTransaction.
    /// </summary>
    public sealed record PlanAcceptanceRequest(
        Guid TaskId,
        string? ShipmentDocumentId,
        string? SenderInn,
        DateTimeOffset? TransferDate,
        string? ProductGroup,
        string? DocumentNumber,
        DateTimeOffset? DocumentDate,
        string? TurnoverType,
        string? Transaction = null,   // BusinessTransaction enum name
        string? SenderCountry = null);

    /// <summary>
    /// Body for a direct acceptance document. A null DryRun counts as true, so a real submission
    /// needs DryRun set to false explicitly.
    /// </summary>
    public sealed record DirectAcceptanceRequest(
        string ProductGroup,
        string ShipmentDocumentId,
        string SenderInn,
        DateTimeOffset? TransferDate,
        string DocumentNumber,
        DateTimeOffset? DocumentDate,
        DateTimeOffset? AcceptanceDate,
        string TurnoverType,
        IReadOnlyList<string>? AcceptedCodes,
        IReadOnlyList<string>? RejectedCodes,
        bool? DryRun);
}
