using System.Text.Json;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Приёмка в Честном ЗНАКе по завершённой приёмке склада: документ строится из замороженных фактов
/// приёмки (принятые и отклонённые коды) и ставится в очередь внешних операций как дочерняя
/// операция приёмки.
/// </summary>
public sealed class ChestnyZnakAcceptanceService(
    IOperationRepository operations,
    IChestnyZnakProductCheckRepository checks,
    ExternalOperationCoordinator coordinator)
{
    /// <summary>Настройки JSON замороженного документа.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Планирует документ приёмки одной товарной группы. Строки другой группы и строки без кодов
    /// возвращаются списком пропущенного.
    /// </summary>
    public async Task<ChestnyZnakAcceptancePlanResult> PlanAsync(ChestnyZnakAcceptancePlan plan, string actor,
        CancellationToken ct = default)
    {
        // The acceptance operation must already exist for this task. Without it the receipt is not
        // completed, and nothing can be planned.
        var acceptance = await operations.FindByTaskAsync(plan.TaskId, OperationKind.ReceiptAcceptance, ct)
            ?? throw new DomainException("cz.acceptance_not_found",
                "Приёмка ещё не завершена: нет зафиксированных фактов приёмки.");
        // Facts come from the payload of the 1С step, so the document reflects what was frozen at
        // acceptance, not the task's current state.
        var facts = FrozenAcceptanceFacts.Parse(acceptance.Step(ExternalSystem.OneC).Payload);

        var skipped = new List<string>();
        // A blank group in the plan leaves the choice to the first line whose GTIN has a card. A
        // given group is trimmed and then fixed for all lines.
        string? group = string.IsNullOrWhiteSpace(plan.ProductGroup) ? null : plan.ProductGroup.Trim();
        var accepted = new List<string>();
        var rejected = new List<string>();
        // Lines are walked in line-number order, so when the plan names no group, the
        // lowest-numbered line with a card decides it.
        foreach (var line in facts.Lines.OrderBy(l => l.LineNo))
        {
            // A line without codes is skipped before its card is looked up, so it can never decide
            // the group.
            if (line.Codes.Count == 0)
            {
                skipped.Add($"строка {line.LineNo}: нет кодов маркировки");
                continue;
            }
            // Группа строки — из карточки Честного ЗНАКа по GTIN; без карточки строка относится к
            // группе плана.
            var lineGroup = line.Gtin is { } gtin && Gtin.TryNormalize(gtin, out var gtin14)
                ? (await checks.FindAsync(gtin14, ct))?.ProductGroup
                : null;
            group ??= lineGroup;
            // The comparison ignores case. A line whose group is unknown is never rejected here,
            // and its codes count toward the chosen group.
            if (lineGroup is not null && group is not null && !lineGroup.Equals(group, StringComparison.OrdinalIgnoreCase))
            {
                skipped.Add($"строка {line.LineNo}: товарная группа {lineGroup}, а не {group}");
                continue;
            }
            // Any state other than exactly "REJECTED" counts as accepted. The raw code strings are
            // what go into the document.
            accepted.AddRange(line.Codes.Where(c => c.State != "REJECTED").Select(c => c.Raw));
            rejected.AddRange(line.Codes.Where(c => c.State == "REJECTED").Select(c => c.Raw));
        }
        // Group can still be null only when the plan gave none and no line with codes had a card.
        if (group is null)
            throw new DomainException("cz.group_required", "Укажите товарную группу Честного ЗНАКа.");
        // Skipped lines do not count, so a receipt whose coded lines all belong to another group
        // fails here.
        if (accepted.Count + rejected.Count == 0)
            throw new DomainException("cz.no_codes", "В приёмке нет кодов маркировки этой товарной группы.");

        // The id is generated once, so the request and the operation input carry the same id.
        var operationId = Guid.NewGuid();
        var request = new RegulatoryDocumentRequest(
            operationId, RegulatoryOperationKind.Acceptance, group, accepted,
            new RegulatoryParty(plan.SenderInn, ""),
            plan.DocumentNumber, plan.DocumentDate,
            plan.TurnoverType is { Length: > 0 } turnover
                ? new Dictionary<string, string> { ["turnoverType"] = turnover }
                : null,
            rejected,
            RelatedDocumentId: plan.ShipmentDocumentId,
            TransferDate: plan.TransferDate,
            OccurredAt: facts.OccurredAt);
        // The cast requires the handler registered under this key to accept
        // ChestnyZnakOperationInput; otherwise it throws InvalidCastException.
        var handler = (IExternalOperationHandler<ChestnyZnakOperationInput>)coordinator.Handler(ChestnyZnakOperation.HandlerKey);
        // The acceptance id ties the new operation to its parent. The anonymous object keeps the
        // shipment document, transaction, sender country and skipped lines alongside the request.
        var frozen = await coordinator.FreezeAsync(handler, new ChestnyZnakOperationInput(
            operationId, plan.TaskId, acceptance.Id, group, request, accepted.Count, rejected.Count,
            new { plan.ShipmentDocumentId, transaction = plan.Transaction.ToString(), plan.SenderCountry, skipped }),
            actor, ct);
        // A failed freeze is rethrown as DomainException with the coordinator's error code and
        // message.
        if (!frozen.Succeeded)
            throw new DomainException(frozen.Error!.Code, frozen.Error.Message);
        // The caller gets the frozen operation, whether it was newly created, and the skipped
        // lines.
        return new ChestnyZnakAcceptancePlanResult(frozen.Value!.Operation, frozen.Value.Created, skipped);
    }

    /// <summary>
    /// Замороженный документ Честного ЗНАКа — содержимое шага операции: точные байты, их SHA-256 и
    /// то, по чему отправленный документ ищется после сбоя.
    /// </summary>
    public sealed record FrozenDocument(
        string Format,
        Guid OperationId,
        Guid TaskId,
        Guid ParentOperationId,
        RegulatoryOperationKind OperationKind,
        string ProductGroup,
        string DocumentType,
        string DocumentFormat,
        DateTimeOffset DocumentDate,
        byte[] Body,
        string BodySha256,
        string? RelatedDocumentId,
        int AcceptedCodes,
        int RejectedCodes)
    {
        /// <summary>Метка формата, по которой обработчик узнаёт свои операции.</summary>
        public const string FormatMarker = "zennozo.chestny-znak.v1";

        /// <summary>
        /// The hash is computed here from the body bytes, so BodySha256 matches Body as frozen. The
        /// document date comes from the caller, not from the prepared document.
        /// </summary>
        public static FrozenDocument From(PreparedRegulatoryDocument document, Guid operationId, Guid taskId,
            Guid parentOperationId, DateTimeOffset documentDate, int accepted, int rejected) =>
            new(FormatMarker, operationId, taskId, parentOperationId, document.Kind, document.ProductGroup,
                document.DocumentType, document.DocumentFormat, documentDate, document.Body,
                ExternalHash.Sha256(document.Body), document.RelatedDocumentId, accepted, rejected);

        /// <summary>
        /// A JSON null payload yields InvalidOperationException instead of a null record.
        /// </summary>
        public static FrozenDocument Parse(string payload) =>
            JsonSerializer.Deserialize<FrozenDocument>(payload, JsonOptions)
            ?? throw new InvalidOperationException("Empty Честный ЗНАК document.");

        /// <summary>
        /// Only the prepared-document fields are restored; ids, hash and code counts stay in the
        /// frozen record.
        /// </summary>
        public PreparedRegulatoryDocument ToDocument() =>
            new(OperationKind, ProductGroup, DocumentType, DocumentFormat, Body, RelatedDocumentId);
    }
}
