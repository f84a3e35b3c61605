/*
 * Carries the outcome of the ETrN operation step over into the state of one title of an ETrN
 * document. It returns whether the document changed, together with audit notes to record.
 * ApplyAsync reads the step and the metadata frozen in its payload, and first attaches a locally
 * stored signature if one exists. Unless reading the step was refused, it then switches on the
 * step status and calls the matching document transition. The local ApplyReference helper serves
 * the Submitted, Succeeded and Rejected branches. Most branches compare the title with the step
 * and skip when nothing differs, so applying the same step again usually yields changed = false.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Etrn;

// Переносит состояние шага ЭТрН в состояние титула.
//
// Решение о повторе принимает единственный движок шагов: титул входит в тот
// же список операций, что и каждая внешняя операция. Этот класс только
// читает результат движка (исход, ссылку оператора, ошибку) и записывает его
// в документ.
internal sealed class EtrnTitleSync(IOperationRepository operations, IClock clock)
{
    /// <summary>
    /// Returns whether any document transition ran and the audit notes it produced. The thumbprint
    /// is used only when a locally stored signature is attached.
    /// </summary>
    public async Task<(bool changed, IReadOnlyList<EtrnAuditNote> notes)> ApplyAsync(
        EtrnDocument doc, EtrnTitle title, OperationExecution operation,
        ExternalOperationTiming timing, string thumbprint, CancellationToken ct)
    {
        var notes = new List<EtrnAuditNote>();
        var changed = false;
        var step = operation.Step(ExternalSystem.Etrn);
        // The title metadata comes from the step's frozen payload. Its LocalSigning flag decides
        // who signs: the local signer, or the operator (see ApplyReference).
        var meta = FrozenEnvelope.Parse(step.Payload).Meta<EtrnTitleMeta>();
        var kind = title.Kind;
        var provider = doc.Provider;
        var now = clock.UtcNow;
        // Event times such as signing, submission and the retry base use the last attempt time. If
        // the step has no attempt yet, they fall back to now. State stamps use now.
        var at = step.LastAttemptAt ?? now;
        var pollAt = now + timing.PollFirst;

        // Локальная подпись: если вложение с подписью уже сохранено,
        // титул получает её.
        if (title.Signature == null && meta.LocalSigning &&
            title.Status is EtrnTitleStatus.Queued or EtrnTitleStatus.WaitingForSignature
                or EtrnTitleStatus.FailedRetryable or EtrnTitleStatus.AuthRequired)
        {
            // The signature attachment is looked up by operation id and stored as Base64. A value
            // that is not valid Base64 makes the decode below throw.
            var storedSignature = await operations.FindAttachmentAsync(operation.Id, ExternalSystem.Etrn, "signature", ct);
            if (storedSignature != null)
            {
                doc.Signed(kind, Convert.FromBase64String(storedSignature), thumbprint, at);
                notes.Add(new EtrnAuditNote("signer", "title_signed",
                    $"{doc.Number}: {(kind)} подписан (сертификат {thumbprint})"));
                changed = true;
            }
        }
        // This check runs after the signature block. A signature found above is kept and reported
        // even when reading the step was refused.
        if (step.ReadRefused) return (changed, notes);

        switch (step.Status)
        {
            case ExternalStepStatus.Pending:
                // A pending step means the engine will send again. A Rejected or AuthRequired
                // title is requested for resubmission under the fixed requester label. Only an
                // Uncertain title is marked absent at the operator; other states stay unchanged.
                if (title.Status is EtrnTitleStatus.Rejected or EtrnTitleStatus.AuthRequired)
                {
                    doc.RequestSubmit(kind, provider, "СкладСкан", now);
                    changed = true;
                    break;
                }
                if (title.Status != EtrnTitleStatus.Uncertain) break;
                doc.AbsentAtOperator(kind, provider, now, now);
                notes.Add(new EtrnAuditNote(provider, "lookup_absent",
                    $"{doc.Number}: {(kind)} у оператора нет — повтор с теми же байтами (XML SHA-256 {title.XmlSha256})"));
                changed = true;
                break;
            case ExternalStepStatus.AuthRequired:
            case ExternalStepStatus.CredentialInvalid:
                // The same auth error on an already AuthRequired title changes nothing, and the
                // note is written only on entry. The last argument is true when the engine made
                // more attempts than the title records: for example, title 2 and step 3 give true.
                if (title.Status == EtrnTitleStatus.AuthRequired && title.LastError == step.LastError) break;
                if (title.Status != EtrnTitleStatus.AuthRequired)
                    notes.Add(new EtrnAuditNote(provider, "title_auth_required", $"{doc.Number}: {(kind)}: {step.LastError}"));
                doc.AuthRequired(kind, step.LastError ?? "Нужен вход: проверьте ключ API оператора", now,
                    title.Attempts < step.Attempts);
                changed = true;
                break;
            case ExternalStepStatus.Forbidden:
                // An already rejected title is not rejected again, so the forbidden note appears
                // once.
                if (title.Status == EtrnTitleStatus.Rejected) break;
                doc.Rejected(kind, step.LastError ?? "Нет прав у ключа API оператора", step.ProviderStatus, now);
                notes.Add(new EtrnAuditNote(provider, "title_forbidden", $"{doc.Number}: {(kind)}: {step.LastError}"));
                changed = true;
                break;
            case ExternalStepStatus.WaitingForSignature:
                // Move into waiting only from Queued or FailedRetryable, or refresh it when the
                // signer's message changed. The note is written only on entry.
                if (title.Status is EtrnTitleStatus.Queued or EtrnTitleStatus.FailedRetryable ||
                    (title.Status == EtrnTitleStatus.WaitingForSignature && title.LastError != step.LastError))
                {
                    if (title.Status != EtrnTitleStatus.WaitingForSignature)
                        notes.Add(new EtrnAuditNote("signer", "waiting_for_signature",
                            $"{doc.Number}: {(kind)}: {step.LastError}"));
                    doc.WaitingForSignature(kind, step.LastError ?? "Ожидает подписи", now,
                        at + timing.WaitingForSignatureRetry);
                    changed = true;
                }
                break;
            case ExternalStepStatus.Submitted:
                // The reference is applied first. The title then moves to Processing when the
                // operator reports a status and either the title is Submitted, or it is Processing
                // with a different operator status.
                ApplyReference(ref changed);
                var providerStatus = step.ProviderStatus;
                if (providerStatus is not null && (title.Status == EtrnTitleStatus.Submitted ||
                    (title.Status == EtrnTitleStatus.Processing && title.ProviderStatus != providerStatus)))
                {
                    doc.Processing(kind, providerStatus, now, pollAt);
                    changed = true;
                }
                break;
            case ExternalStepStatus.Succeeded:
                // Success is applied once. ApplyReference records identifiers only if the title
                // never reached Submitted or Processing.
                if (title.Status == EtrnTitleStatus.Succeeded) break;
                ApplyReference(ref changed);
                doc.Succeeded(kind, step.ProviderStatus, now);
                notes.Add(new EtrnAuditNote(provider, "title_accepted",
                    $"{doc.Number}: {(kind)} {(title.Status)} ({title.ProviderStatus})"));
                changed = true;
                break;
            case ExternalStepStatus.Rejected:
                if (title.Status == EtrnTitleStatus.Rejected) break;
                // Если последняя попытка вернула ссылку оператора, она
                // принадлежит этой отправке: сохраняем её для сверки.
                if (step.History.Count > 0 && step.History[^1].ExternalReference != null) ApplyReference(ref changed);
                doc.Rejected(kind, step.LastError ?? "Отклонено", step.ProviderStatus, now);
                notes.Add(new EtrnAuditNote(provider, "title_rejected",
                    $"{doc.Number}: {(kind)} {(title.Status)} ({title.ProviderStatus}): {title.LastError}"));
                changed = true;
                break;
            case ExternalStepStatus.Failed:
                // Повтор по расписанию: задержка по числу попыток,
                // но не раньше срока, названного движком.
                var retryAt = at + timing.RetryDelay(step.Attempts);
                if (step.NotBefore is { } notBefore && notBefore > retryAt)
                    retryAt = notBefore;
                // Nothing changes when the same retry time is already set and the title already
                // counts at least the engine's attempts.
                if (title.Status == EtrnTitleStatus.FailedRetryable &&
                    title.NextAttemptAt == retryAt && title.Attempts >= step.Attempts) break;
                doc.FailedRetryable(kind, step.LastError ?? "", now, retryAt,
                    title.Attempts < step.Attempts);
                notes.Add(new EtrnAuditNote(provider, "title_failed",
                    $"{doc.Number}: {(kind)}: {step.LastError}"));
                changed = true;
                break;
            case ExternalStepStatus.Uncertain:
                // Человеческий поиск не заводит очередь: автоповтор только
                // после явного «дошёл/не дошёл». Авторежим ждёт короткую задержку
                // и выполняет lookup.
                DateTimeOffset? nextAttemptAt = step.AwaitsPerson ? null : at + timing.UncertainLookupDelay;

                // A title that was Submitted or Processing first passes through FailedRetryable at
                // now, without counting an attempt, before it becomes Uncertain.
                if (title.Status is EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing)
                    doc.FailedRetryable(kind, step.LastError ?? "", now, now, false);

                if (title.Status != EtrnTitleStatus.Uncertain)
                {
                    doc.Uncertain(kind, "Неизвестно, дошёл ли титул до оператора: сначала проверка у оператора, без повтора. " + step.LastError,
                        now, nextAttemptAt);
                    notes.Add(new EtrnAuditNote(provider, "title_uncertain",
                        $"{doc.Number}: {(kind)}: {step.LastError}"));
                    changed = true;
                }
                else if (step.AwaitsPerson != (title.NextAttemptAt == null))
                {
                    // This is reached only for a title that is already Uncertain when its schedule
                    // disagrees with the step's mode. Either a person is awaited but a next
                    // attempt is still set, or auto mode has none. The step's error is taken only
                    // in person mode, and only that case writes a note.
                    doc.LookupInconclusive(kind,
                        step.AwaitsPerson ? step.LastError ?? "" : title.LastError ?? "",
                        now, nextAttemptAt);
                    if (step.AwaitsPerson)
                        notes.Add(new EtrnAuditNote(provider, "lookup_inconclusive",
                            $"{doc.Number}: {(kind)}: {step.LastError}"));
                    changed = true;
                }
                break;
        }
        return (changed, notes);

        // Документ создаётся у оператора первым принятым титулом: идентификатор
        // приходит со ссылкой шага — строкой «документ/титул».
        void ApplyReference(ref bool changed)
        {
            // This skips titles already Submitted, Processing or Succeeded, and steps without a
            // reference. It makes the operator identifiers be recorded once per submission. The
            // reference is parsed into the operator's document and title parts.
            if (title.Status is EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing or EtrnTitleStatus.Succeeded ||
                step.ExternalReference is null) return;
            var (providerDocument, providerTitle) = EtrnOperationReference.Parse(step.ExternalReference);
            if (title.Status == EtrnTitleStatus.Uncertain)
            {
                // An uncertain title found at the operator is marked found and scheduled for
                // polling, with no resend.
                doc.FoundAtOperator(kind, providerDocument, providerTitle, provider, now, pollAt);
                notes.Add(new EtrnAuditNote(provider, "lookup_found",
                    $"{doc.Number}: {(kind)} найден у оператора ({doc.ProviderDocumentId}); повтора не было"));
            }
            else
            {
                // Без локальной подписи титул подписывает оператор:
                // вместо УКЭП сохраняется отметка оператора.
                if (!meta.LocalSigning && title.Signature == null)
                    doc.Signed(kind, System.Text.Encoding.UTF8.GetBytes($"operator:{provider}:{providerTitle}"), "operator", at);
                // This is captured before AssignProviderDocument so the note can tell whether this
                // title created the operator document.
                var createdNow = doc.ProviderDocumentId == null;
                doc.AssignProviderDocument(providerDocument, at);
                doc.Submitted(kind, providerTitle, at, pollAt);
                notes.Add(new EtrnAuditNote(provider, "title_submitted",
                    createdNow
                        ? $"{doc.Number}: документ создан у оператора ({doc.ProviderDocumentId}), {(kind)} отправлен (XML SHA-256 {title.XmlSha256})"
                        : $"{doc.Number}: {(kind)} принят оператором (документ {doc.ProviderDocumentId}, титул {providerTitle ?? "-"}, XML SHA-256 {title.XmlSha256})"));
            }
            // This sets the caller's flag through the ref parameter. It runs for both the found
            // and the submitted path.
            changed = true;
        }
    }
}
