/*
 * Applies a Mercury application outcome to local records. ApplyAsync first logs the application
 * for every outcome, then acts further only on completed ones, branching on the operation kind.
 * Incoming processing stores the returned stock entries, creates or links a lot and marks the
 * incoming document extinguished. Outgoing preparation stores entries and issued documents and
 * marks the outbound plan done. Withdrawal discards the shipment snapshot once every other issued
 * document is withdrawn, and any other kind closes the consumed source entries. Each branch writes
 * an audit record.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;
using System.Text.Json;

namespace ZennoZo.Application.Mercury;

public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    public async Task ApplyAsync(OperationExecution operation, MercuryOperationMeta meta, MercuryApplicationOutcome outcome, CancellationToken ct)
    {
        // One timestamp is taken up front so the application record, stock entries, lot, link and
        // document updates written below all carry the same time.
        var at = _clock.UtcNow;

        // The application is logged before the status check, so failed outcomes are kept too.
        // Result JSON is built only for completed outcomes. Errors are joined as "Code: Message"
        // with "; ", e.g. two errors give "E1: a; E2: b", and the field is null when the list is
        // empty.
        await _repository.RecordApplicationAsync(new MercuryApplicationRecord(
            outcome.ApplicationId, operation.Id, meta.Kind.ToString(), outcome.Status.ToString(),
            outcome.Status == MercuryApplicationStatus.Completed
                ? JsonSerializer.Serialize(new
                {
                    stockEntries = outcome.StockEntries.Select(e => new { e.StockEntryGuid, e.StockEntryUuid, e.Quantity, e.Unit }),
                    vetDocuments = outcome.VetDocuments.Select(v => new { v.Uuid, v.Number, v.Type, v.Status })
                })
                : null,
            outcome.Errors.Count > 0 ? string.Join("; ", outcome.Errors.Select(e => $"{e.Code}: {e.Message}")) : null, at), ct);

        // Any status other than Completed stops here, so no stock entry, lot, document or audit is
        // written for it.
        if (outcome.Status != MercuryApplicationStatus.Completed)
        {
            return;
        }

        // This label is attached to every stock-entry record written below, including the
        // zero-quantity closures in the default branch.
        var entrySource = $"application {outcome.ApplicationId}";
        switch (meta.Kind)
        {
            case MercuryApplicationKind.ProcessIncomingConsignment:
            {
                // With no incoming document id, or none found, the branch breaks before anything
                // else. The returned stock entries are then not recorded and no audit is written.
                var document = meta.IncomingDocumentId is { } documentId ? await _repository.FindIncomingAsync(documentId, ct) : null;
                if (document is null)
                {
                    break;
                }

                // Prefer the stock entry made from the extinguished certificate and fall
                // back to the first one. With no stock entries, entry is null and no lot is
                // created or linked.
                var entry = outcome.StockEntries.FirstOrDefault(e => e.SourceVetDocumentUuid == meta.VetDocumentUuid)
                            ?? outcome.StockEntries.FirstOrDefault();
                // Every returned stock entry is stored, not only the one chosen for the lot.
                foreach (var stockEntry in outcome.StockEntries)
                {
                    await _repository.RecordStockEntryAsync(Normalized(stockEntry, meta), entrySource, ct);
                }

                // Starting from the document's existing lot means an already linked document
                // reuses it and no second lot is created.
                Guid? lotId = document.LotId;
                if (entry is not null)
                {
                    // The incoming document must carry a task id here, because reading Value on a
                    // null Guid? throws InvalidOperationException.
                    var task = await _tasks.FindByIdAsync(document.TaskId!.Value, ct);
                    // If the task or its matching line is missing, no lot is created, but an
                    // existing lot id is still linked below.
                    var line = task?.Lines.FirstOrDefault(l => l.LineNo == document.LineNo);
                    if (lotId is null && line is not null)
                    {
                        // каждая единица — отдельный эВСД со своим номером и серией; иначе две
                        // единицы одной позиции слились бы в одну партию с одним номером в печати
                        var vet = document.Document;
                        var lot = new ZennoZoLot(
                            Id: Guid.NewGuid(),
                            ProductId: line.ProductId,
                            LotNumber: vet.BatchId ?? entry.BatchId
                                     ?? $"{task!.Number}/{line.LineNo}/{vet.Number ?? vet.Uuid[..8]}",
                            ProductionDate: entry.ProductionDate ?? vet.ProductionDate,
                            ExpiryDate: entry.ExpiryDate ?? vet.ExpiryDate,
                            ReceivedAt: at,
                            TaskId: task.Id,
                            LineNo: line.LineNo,
                            Unit: entry.Unit);
                        // The lot is inserted before the link is written, so the link refers to a
                        // stored lot.
                        await _repository.InsertLotAsync(lot, ct);
                        lotId = lot.Id;
                    }

                    // Linking happens for a newly created lot and for one already on the document
                    // alike.
                    if (lotId is { } linkedLotId)
                    {
                        await _repository.LinkAsync(new MercuryLotLink(
                            entry.StockEntryGuid, linkedLotId,
                            Source: $"гашение эВСД {document.Document.Number ?? document.Document.Uuid}",
                            LinkedAt: at, LinkedBy: SystemActor), ct);
                    }
                }

                // The document is marked extinguished even when no stock entry came back. In that case
                // the result stock-entry fields and possibly the lot stay null.
                await _repository.UpdateIncomingAsync(document with
                {
                    Document = document.Document with { Status = MercuryVetDocumentStatus.Utilized },
                    MatchState = IncomingVsdMatchState.Extinguished,
                    ResultStockEntryGuid = entry?.StockEntryGuid,
                    ResultStockEntryUuid = entry?.StockEntryUuid,
                    LotId = lotId,
                    UpdatedAt = at
                }, ct);

                // Entry fields are null in this audit when no stock entry came back.
                await AuditAsync("mercury.incoming.extinguished", new
                {
                    vsd = meta.VetDocumentUuid,
                    StockEntryGuid = entry?.StockEntryGuid,
                    StockEntryUuid = entry?.StockEntryUuid,
                    lotId
                });
                break;
            }
            case MercuryApplicationKind.PrepareOutgoingConsignment:
            {
                // Stock entries are stored before the documents that reference them through
                // SourceStockEntryGuid.
                foreach (var stockEntry in outcome.StockEntries)
                {
                    await _repository.RecordStockEntryAsync(Normalized(stockEntry, meta), entrySource, ct);
                }

                // Only outgoing and transport certificates become outgoing documents; other
                // returned types are ignored. A null subject becomes "", and the status is stored
                // as its upper-case enum name.
                foreach (var document in outcome.VetDocuments
                             .Where(v => v.Type is MercuryVetDocumentType.Outgoing or MercuryVetDocumentType.Transport))
                {
                    await _repository.InsertOutgoingAsync(new MercuryOutgoingDocument(
                        document.Uuid, operation.TaskId, operation.Subject ?? "", operation.Id, outcome.ApplicationId,
                        document.Number, document.SourceStockEntryGuid, document.Volume, document.Unit,
                        document.Status.ToString().ToUpperInvariant(), at), ct);
                }

                // The plan is looked up with the same "" subject fallback used for the documents
                // above. A missing plan is skipped without error.
                var plan = await _repository.FindOutboundPlanAsync(operation.TaskId, operation.Subject ?? "", ct);
                if (plan is not null)
                {
                    await _repository.SaveOutboundPlanAsync(plan with { State = "DONE", UpdatedAt = at }, ct);
                }

                await AuditAsync("mercury.outgoing.issued", new
                {
                    task = operation.TaskId,
                    subject = operation.Subject,
                    vetDocuments = outcome.VetDocuments.Select(v => v.Uuid),
                    stockEntries = outcome.StockEntries.Select(e => new { e.StockEntryGuid, e.StockEntryUuid, e.Quantity })
                });
                break;
            }
            case MercuryApplicationKind.WithdrawVetDocument:
            {
                // Entries created by the withdrawal, such as restored stock, are recorded before
                // the snapshot check.
                foreach (var stockEntry in outcome.StockEntries)
                {
                    await _repository.RecordStockEntryAsync(Normalized(stockEntry, meta), entrySource, ct);
                }

                await AuditAsync("mercury.outgoing.withdrawn", new
                {
                    task = operation.TaskId,
                    vetDocument = meta.VetDocumentUuid,
                    entries = meta.Title,
                    created = outcome.StockEntries.Select(e => new { e.StockEntryGuid, e.StockEntryUuid, e.Quantity })
                });

                // With no current snapshot, only the entries and the audit record are kept.
                var snapshot = await CurrentSnapshotAsync(operation.TaskId, ct);
                if (snapshot is not null)
                {
                    var allWithdrawn = true;
                    foreach (var document in await IssuedDocumentsAsync(snapshot, ct))
                    {
                        // The document withdrawn by this outcome is skipped, since this completed
                        // outcome is its withdrawal.
                        if (document.Uuid == meta.VetDocumentUuid)
                        {
                            continue;
                        }

                        var withdrawn = await WithdrawalOfAsync(snapshot.ShipmentId, document.Uuid, ct);
                        // A missing withdrawal or a Mercury step in any state other than Succeeded
                        // keeps the snapshot. The loop does not stop early. With no other issued
                        // documents, the flag stays true and the snapshot is discarded.
                        if (withdrawn?.Step(ExternalSystem.Mercury).Status != ExternalStepStatus.Succeeded)
                        {
                            allWithdrawn = false;
                        }
                    }

                    if (allWithdrawn)
                    {
                        // The meta title is used as the reason, with a fixed text when it is null.
                        await DiscardAsync(snapshot, "ANNULLED", meta.Title ?? "эВСД аннулированы", AuditActor, ct);
                    }
                }

                break;
            }
            default:
            {
                foreach (var stockEntry in outcome.StockEntries)
                {
                    await _repository.RecordStockEntryAsync(Normalized(stockEntry, meta), entrySource, ct);
                }

                // A source is closed only while its current record still has the expected UUID. If
                // the GUID now points to a different UUID, that record is left untouched.
                foreach (var source in meta.SourceList)
                {
                    var current = await _repository.CurrentStockEntryAsync(source.Guid, ct);
                    if (current is not null && current.StockEntryUuid == source.Uuid)
                    {
                        // Closing writes a new record with quantity 0 and status Consumed, under the
                        // same application id as the newly created entries.
                        await _repository.RecordStockEntryAsync(current with
                        {
                            Quantity = 0,
                            Status = MercuryStockEntryStatus.Consumed,
                            UpdatedAt = at
                        }, entrySource, ct);
                    }
                }

                // The audit lists the source GUIDs whether or not each one was actually closed
                // above.
                await AuditAsync("mercury.inventory.applied", new
                {
                    disposition = meta.DispositionId,
                    sources = meta.SourceList.Select(x => x.Guid)
                });
                break;
            }
        }
    }
}
