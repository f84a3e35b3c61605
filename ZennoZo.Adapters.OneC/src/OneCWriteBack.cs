/*
 * Sends one prepared JSON body per task to the OneC service and turns the reply into an
 * OneCSubmissionResult with one of three outcomes. Recorded means a 2xx reply with a readable
 * body, including replies marked duplicate. Unavailable covers transport failures, unreadable
 * success bodies and retryable statuses. Rejected covers every other error status. Caller
 * cancellation is not converted and propagates.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;

namespace ZennoZo.Adapters.OneC;

/// <summary>
/// Обратная запись в HTTP-сервис 1С: тело операции (<c>OneCContract</c>, поле <c>type</c>) уходит
/// <c>POST tasks/{id}/documents</c>; 1С отвечает документом, который записала, или тем, что уже стоит
/// по заданию (<c>duplicate</c>).
/// </summary>
internal sealed class OneCWriteBack(HttpClient http)
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public async Task<OneCSubmissionResult> PostAsync(OneCSubmission submission, CancellationToken ct = default)
    {
        // The task id is escaped as a single path segment, so an id such as "a/b" becomes
        // "tasks/a%2Fb/documents" instead of adding a segment.
        var path = "tasks/" + Uri.EscapeDataString(submission.TaskSourceId) + "/documents";
        HttpResponseMessage response;
        try
        {
            // The body is sent exactly as the submission holds it; it is not parsed or checked
            // here.
            using var content = new StringContent(submission.Body, Encoding.UTF8, "application/json");
            response = await http.PostAsync(path, content, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return new OneCSubmissionResult(WriteBackOutcome.Unavailable, Message: $"1С недоступна: {e.Message}");
        }

        using (response)
        {
            // The body is read as text before parsing so the raw text can still serve as the error
            // explanation when it is not JSON. An empty or whitespace body, or a JsonException,
            // leaves answer null.
            var text = await response.Content.ReadAsStringAsync(ct);
            AnswerDto? answer;
            try { answer = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<AnswerDto>(text, Json); }
            catch (JsonException) { answer = null; }

            if (response.IsSuccessStatusCode)
            {
                // Ответ не прочитан — исход записи неизвестен; повтор 1С узнает как дубль.
                return answer is null
                    ? new OneCSubmissionResult(WriteBackOutcome.Unavailable, Message: $"1С вернула не JSON на /{path}")
                    : new OneCSubmissionResult(WriteBackOutcome.Recorded, answer.DocumentType, answer.DocumentId,
                        answer.DocumentNumber, answer.Posted, answer.Duplicate, answer.Reason, answer.Message);
            }

            // The explanation prefers the JSON message, then the JSON error, then the trimmed raw
            // body.
            var why = answer?.Message ?? answer?.Error ?? (string.IsNullOrWhiteSpace(text) ? null : text.Trim());
            // For example, 503, 408, 429, 401 or 403 give Unavailable. 501, 400, 404 or 409 give
            // Rejected, with Reason taken from the error field, not the reason field.
            var status = (int)response.StatusCode;
            // Сбой 1С, таймаут, перегрузка и не принятый логин проходят повтором; прочие отказы 1С окончательны.
            return status >= 500 && response.StatusCode != HttpStatusCode.NotImplemented
                   || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                       or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? new OneCSubmissionResult(WriteBackOutcome.Unavailable, Message: $"1С ответила {status} на /{path}" + (why is null ? "" : ": " + why))
                : new OneCSubmissionResult(WriteBackOutcome.Rejected, Reason: answer?.Error,
                    Message: $"1С отклонила запись ({status})" + (why is null ? "" : ": " + why));
        }
    }

    /// <summary>
    /// Reply shape shared by success and error bodies; Duplicate is false when absent.
    /// </summary>
    private sealed class AnswerDto
    {
        [JsonPropertyName("documentType")] public string? DocumentType { get; set; }
        [JsonPropertyName("documentId")] public string? DocumentId { get; set; }
        [JsonPropertyName("documentNumber")] public string? DocumentNumber { get; set; }
        [JsonPropertyName("posted")] public bool? Posted { get; set; }
        [JsonPropertyName("duplicate")] public bool Duplicate { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
