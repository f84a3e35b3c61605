/*
 * Validates an acceptance request and serialises it into the JSON body of an LP_ACCEPT_GOODS
 * document. Build checks each requisite in turn and throws a ChestnyZnakDocumentException with a
 * machine-readable code at the first failure. It then normalizes the codes as
 * options.DocumentCodeForm directs, rejects empty or repeated codes, and writes the header fields
 * and the product list with a Utf8JsonWriter. Every date goes through Date, which writes it in UTC
 * with milliseconds.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZennoZo.Adapters.ChestnyZnak.TrueApi;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Adapters.ChestnyZnak.Documents;

/// <summary>
/// Приёмка товаров получателем по документу отгрузки (LP_ACCEPT_GOODS).
/// Принятые коды уходят как <c>accepted = true</c>, отказанные — как <c>accepted = false</c>.
/// </summary>
public sealed partial class LpAcceptGoodsDocumentBuilder : IChestnyZnakDocumentBuilder
{
    public const string Type = "LP_ACCEPT_GOODS";
    public const string Format = "MANUAL";
    public RegulatoryOperationKind Kind => RegulatoryOperationKind.Acceptance;
    public string DocumentType => Type;

    /// <summary>
    /// Allowed turnover_type values. The requested value is trimmed and upper-cased before lookup,
    /// so " commission " passes as COMMISSION.
    /// </summary>
    private static readonly string[] TurnoverTypes = ["SELLING", "COMMISSION", "AGENT"];

    public ChestnyZnakDocument Build(RegulatoryDocumentRequest request, ChestnyZnakOptions options)
    {
        // Our own ИНН comes from options, not from the request, and is checked first, so a
        // misconfigured adapter fails before any request field is examined.
        var recipient = options.Inn?.Trim();
        // After trimming, an ИНН must be exactly 10 or 12 digits, so an 11-digit value fails here.
        if (recipient is null || !Inn().IsMatch(recipient))
            throw Invalid("RECIPIENT_INN_REQUIRED", "ChestnyZnak:Inn (our ИНН, the recipient) is not set.");

        var sender = request.Counterparty?.Inn?.Trim();
        if (sender is null || !Inn().IsMatch(sender))
            throw Invalid("SENDER_INN_REQUIRED", "The sender's ИНН (10 or 12 digits) is required.");

        if (string.IsNullOrWhiteSpace(request.RelatedDocumentId))
            throw Invalid("SHIPMENT_DOCUMENT_REQUIRED", "The id of the shipment document in Честный ЗНАК (release_order_number) is required.");

        if (string.IsNullOrWhiteSpace(request.SourceDocumentNumber) || request.SourceDocumentDate is null)
            throw Invalid("PRIMARY_DOCUMENT_REQUIRED", "The primary document's number and date are required.");

        if (request.TransferDate is null)
            throw Invalid("TRANSFER_DATE_REQUIRED", "The shipment date (transfer_date of the shipment document) is required.");

        if (request.OccurredAt is null)
            throw Invalid("ACCEPTANCE_DATE_REQUIRED", "The acceptance date is required.");

        // SELLING unless the request says otherwise.
        var turnover = (request.Attributes?.GetValueOrDefault("turnoverType") ?? "SELLING").Trim().ToUpperInvariant();
        if (Array.IndexOf(TurnoverTypes, turnover) < 0)
            throw Invalid("INVALID_TURNOVER_TYPE", "turnover_type must be one of " + string.Join(", ", TurnoverTypes) + ".");

        // Codes go into the document as scanned or reduced to their identity part, as configured.
        var identity = string.Equals(options.DocumentCodeForm, "Identity", StringComparison.OrdinalIgnoreCase);
        // Codes go through TrueApiMapping.NormalizeCode only in Identity mode. Any other
        // DocumentCodeForm value, including null, keeps codes exactly as scanned.
        string Normalize(string raw) => identity ? TrueApiMapping.NormalizeCode(raw) : raw;
        var accepted = request.Codes.Select(Normalize).ToList();
        // A null RejectedCodes counts as an empty list, but Codes is enumerated without a null
        // check.
        var rejected = (request.RejectedCodes ?? []).Select(Normalize).ToList();
        if (accepted.Count + rejected.Count == 0)
            throw Invalid("NO_CODES", "An acceptance lists at least one code.");

        // These checks run on normalized values, so empty and duplicate detection sees exactly
        // what will be written.
        if (accepted.Concat(rejected).Any(string.IsNullOrWhiteSpace))
            throw Invalid("INVALID_CODE", "A code is empty.");

        var listed = accepted.Concat(rejected).ToList();
        // The comparison is ordinal across both lists. The same code both accepted and rejected,
        // or two raw scans that normalize to the same string, triggers DUPLICATE_CODE.
        if (listed.Distinct(StringComparer.Ordinal).Count() != listed.Count)
            throw Invalid("DUPLICATE_CODE", "A code is listed twice (or both accepted and rejected).");

        using var stream = new MemoryStream();
        // The writer is disposed, which flushes it, before stream.ToArray runs. Reading the stream
        // inside this block could return incomplete JSON.
        using (var json = new Utf8JsonWriter(stream, Writer))
        {
            json.WriteStartObject();
            json.WriteString("release_order_number", request.RelatedDocumentId.Trim());
            json.WriteString("trade_sender_inn", sender);
            json.WriteString("trade_recipient_inn", recipient);
            json.WriteString("document_number", request.SourceDocumentNumber.Trim());
            json.WriteString("document_date", Date(request.SourceDocumentDate.Value));
            json.WriteString("transfer_date", Date(request.TransferDate.Value));
            json.WriteString("acceptance_date", Date(request.OccurredAt.Value));
            json.WriteString("turnover_type", turnover);
            json.WriteStartArray("products");
            // Accepted codes are written first, then rejected ones, each as an object holding
            // uit_code and an accepted flag.
            foreach (var code in accepted)
            {
                json.WriteStartObject();
                json.WriteString("uit_code", code);
                json.WriteBoolean("accepted", true);
                json.WriteEndObject();
            }
            foreach (var code in rejected)
            {
                json.WriteStartObject();
                json.WriteString("uit_code", code);
                json.WriteBoolean("accepted", false);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return new ChestnyZnakDocument(Type, Format, stream.ToArray());
    }

    /// <summary>
    /// Converts the value to UTC and adds milliseconds and a literal Z. For example, 15:30:00 at
    /// +03:00 becomes T12:30:00.000Z.
    /// </summary>
    internal static string Date(DateTimeOffset value) => value.UtcDateTime
        .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static readonly JsonWriterOptions Writer = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    [GeneratedRegex(@"^(\d{10}|\d{12})$")]
    private static partial Regex Inn();

    private static ChestnyZnakDocumentException Invalid(string code, string message) => new(code, message);
}
