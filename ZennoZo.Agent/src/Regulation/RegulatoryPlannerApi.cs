using ZennoZo.Agent.Endpoints;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Regulation;

/// <summary>
/// Регуляторный план субъекта (приёмки, рейса) с состоянием каждого внешнего действия и
/// документы, отложенные без лицензии: выпустить или отказаться от них.
/// </summary>
public static class RegulatoryPlannerApi
{
    public sealed record BacklogDecision(IReadOnlyList<Guid>? OperationIds, string? Reason);

    public static void MapRegulatoryPlannerApi(this RouteGroupBuilder admin)
    {
        admin.MapGet("/regulatory-plans/{subjectId:guid}", async (Guid subjectId, RegulatoryPlanningService planner,
            CancellationToken ct) => Results.Ok(View(await planner.ViewSubjectAsync(subjectId, ct))));

        // Спланировать подтверждённую приёмку (или возврат), если плана ещё нет, и показать его.
        admin.MapPost("/regulatory-plans/tasks/{taskId:guid}", async (Guid taskId, RegulatoryPlanningService planner,
            CancellationToken ct) =>
        {
            await planner.EnsurePlannedForTaskAsync(taskId, ct);
            return Results.Ok(View(await planner.ViewSubjectAsync(taskId, ct)));
        });

        admin.MapPost("/regulatory-plans/shipments/{shipmentId:guid}", async (Guid shipmentId,
            RegulatoryPlanningService planner, CancellationToken ct) =>
        {
            await planner.EnsurePlannedForShipmentAsync(shipmentId, ct);
            return Results.Ok(View(await planner.ViewSubjectAsync(shipmentId, ct)));
        });

        admin.MapGet("/license-backlog", async (string? module, ExternalOperationCoordinator coordinator,
            CancellationToken ct) =>
        {
            LicenseFeature? feature = null;
            if (!string.IsNullOrWhiteSpace(module))
            {
                if (!LicenseFeatures.TryParse(module, out var parsed))
                    return Results.Problem(title: $"Модуля «{module}» нет.", statusCode: StatusCodes.Status400BadRequest);
                feature = parsed;
            }
            return Results.Ok(new
            {
                items = (await coordinator.BacklogAsync(feature, ct)).Select(i => new
                {
                    i.OperationId, module = LicenseFeatures.Code(i.Module), reason = ApiEnum.Name(i.Reason),
                    i.EventAt, i.HeldAt, status = ApiEnum.Name(i.Status), i.DecidedAt, i.DecidedBy, i.DecisionReason,
                }),
                periods = (await coordinator.LicencePeriodsAsync(ct)).Select(p => new
                {
                    module = LicenseFeatures.Code(p.Module), p.Licensed, p.From, p.Until,
                }),
            });
        });

        admin.MapPost("/license-backlog/release", async (BacklogDecision body, ExternalOperationCoordinator coordinator,
            CancellationToken ct) => Results.Ok(new
        {
            released = await coordinator.ReleaseHeldAsync(body.OperationIds ?? [], body.Reason ?? "", "admin@local", ct),
        }));

        admin.MapPost("/license-backlog/dismiss", async (BacklogDecision body, ExternalOperationCoordinator coordinator,
            CancellationToken ct) => Results.Ok(new
        {
            dismissed = await coordinator.DismissHeldAsync(body.OperationIds ?? [], body.Reason ?? "", "admin@local", ct),
        }));
    }

    private static object View(IReadOnlyList<RegulatoryPlanView> plans) => plans.Select(p => new
    {
        p.Plan.EventKey, p.Plan.Revision, eventType = ApiEnum.Name(p.Plan.EventType), p.Plan.SubjectKind,
        p.Plan.SubjectId, p.Plan.SubjectNumber, p.Plan.OccurredAt, p.Plan.RuleSetVersion, p.Plan.RulePackSha256,
        p.Plan.Summary, p.Plan.PlannedAt, p.Plan.PlannedBy,
        actions = p.Actions.Select(a => new
        {
            a.Action.Id, a.Action.ActionKey, system = ApiEnum.Name(a.Action.System), a.Action.Operation,
            outcome = ApiEnum.Name(a.Action.Outcome), a.Action.Title, a.Action.Consignment, a.Action.ProductGroup,
            a.Action.RuleId, a.Action.RuleVersion, a.Action.Lines, a.Action.CodeCount, a.Action.Reason,
            a.Action.OperationId, state = ApiEnum.Name(a.State), note = a.StateNote,
        }),
    }).ToList();
}
