/*
 * Translates scanned codes and Честный ЗНАК JSON responses into the application's model.
 * NormalizeCode and NormalizeGtin put codes and GTINs into a comparable form. Status, PackageKind
 * and DocumentState map provider strings onto enums, and anything unlisted or null maps to
 * Unknown. CisesInfo, Product, DocumentInfo and FindRelatedDocument parse response bodies into
 * records, and Evaluate compares a parsed code with what the document expects. Each parser
 * disposes its own JsonDocument, while Participant works on a document the caller owns.
 */
using System.Globalization;
using System.Text.Json;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Adapters.ChestnyZnak.TrueApi;

/// <summary>
/// Разбор ответов Честного ЗНАКа в общую модель: статусы кода,
/// статус документа, данные карточки товара.
/// </summary>
internal static class TrueApiMapping
{
    /// <summary>
    /// ASCII group separator (0x1D), which splits variable-length fields inside a GS1 Data Matrix
    /// string.
    /// </summary>
    private const char GroupSeparator = '\u001D';

    /// <summary>
    /// Приводит отсканированный код к виду, в котором его знает Честный ЗНАК: идентификационная
    /// часть Data Matrix, SSCC с префиксом AI 00, иначе строка до первого разделителя групп.
    /// </summary>
    public static string NormalizeCode(string raw)
    {
        var code = ScanCodeParser.Parse(raw);
        if (code.Kind == CodeKind.MarkingCode && code.IdentityKey != null)
            return code.IdentityKey;

        if (code.Kind == CodeKind.Sscc && code.Sscc != null)
            return "00" + code.Sscc;

        // This is the fallback when the parser gives neither a marking code nor an SSCC. The value
        // is trimmed and cut at the first group separator. A separator at index 0, or no
        // separator, leaves the whole trimmed string, so a leading separator does not empty the
        // code.
        var trimmed = raw.Trim();
        var separator = trimmed.IndexOf(GroupSeparator);
        return separator <= 0 ? trimmed : trimmed[..separator];
    }

    public static string? NormalizeGtin(string raw)
    {
        var value = raw.Trim();
        // Accepts 8 to 14 ASCII digits after trimming and left-pads them to 14, so "12345678"
        // becomes "00000012345678". Anything else returns null.
        if (value.Length is < 8 or > 14 || !value.All(char.IsAsciiDigit))
            return null;
        return value.PadLeft(14, '0');
    }

    /// <summary>
    /// Matching is case-insensitive because the input is upper-cased first, and null falls through
    /// to Unknown.
    /// </summary>
    public static MarkingCodeStatus Status(string? status) => status?.ToUpperInvariant() switch
    {
        "EMITTED" => MarkingCodeStatus.Emitted,
        "APPLIED" => MarkingCodeStatus.Applied,
        "INTRODUCED" => MarkingCodeStatus.Introduced,
        "WRITTEN_OFF" => MarkingCodeStatus.WrittenOff,
        "RETIRED" or "WITHDRAWN" => MarkingCodeStatus.Retired,
        "DISAGGREGATION" or "DISAGGREGATED" => MarkingCodeStatus.Disaggregated,
        "APPLIED_NOT_PAID" => MarkingCodeStatus.NotPaid,
        _ => MarkingCodeStatus.Unknown,
    };

    /// <summary>Уровень упаковки по значению packageType.</summary>
    public static MarkingPackageKind PackageKind(string? type) => type?.ToUpperInvariant() switch
    {
        "UNIT" => MarkingPackageKind.Unit,
        "GROUP" or "BUNDLE" => MarkingPackageKind.Group,
        "SET" or "KIT" => MarkingPackageKind.Set,
        "LEVEL1" or "LEVEL2" or "LEVEL3" or "LEVEL4" or "LEVEL5" or "BOX" or "ATK" => MarkingPackageKind.Transport,
        _ => MarkingPackageKind.Unknown,
    };

    public static RegulatoryOperationState DocumentState(string? status) => status?.ToUpperInvariant() switch
    {
        "IN_PROGRESS" or "WAIT_FOR_CONTINUATION" => RegulatoryOperationState.Processing,
        "CHECKED_OK" or "ACCEPTED" => RegulatoryOperationState.Completed,
        "PARSE_ERROR" or "CHECKED_NOT_OK" => RegulatoryOperationState.Rejected,
        "PROCESSING_ERROR" => RegulatoryOperationState.TechnicalError,
        "WAIT_ACCEPTANCE" or "WAIT_PARTICIPANT_REGISTRATION" => RegulatoryOperationState.AwaitingCounterparty,
        "CANCELLED" => RegulatoryOperationState.Cancelled,
        _ => RegulatoryOperationState.Unknown,
    };

    /// <summary>Сведения о КМ из ответа cises/info: каждый код разбирается отдельно, не весь ответ целиком.</summary>
    public static Dictionary<string, MarkingCodeInfo> CisesInfo(string body)
    {
        // Keys are compared ordinally, and a later record with the same key overwrites an earlier
        // one.
        var result = new Dictionary<string, MarkingCodeInfo>(StringComparer.Ordinal);
        using var document = JsonDocument.Parse(body);
        // A single object is treated as a one-record list, and a root of any other kind yields an
        // empty dictionary. Malformed JSON still throws from Parse.
        IEnumerable<JsonElement> records = document.RootElement.ValueKind == JsonValueKind.Object ? [document.RootElement]
            : document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
        foreach (var record in records)
        {
            if (!record.TryGetProperty("cisInfo", out var info) || info.ValueKind != JsonValueKind.Object)
                continue;
            // The key is the code as it was requested, falling back to cis, so callers can look up
            // by the string they sent. Records with neither are skipped.
            var key = TrueApiClient.Text(info, "requestedCis") ?? TrueApiClient.Text(info, "cis");
            if (key == null) continue;

            // Несуществующий код ЧЗ отмечает errorCode 404.
            var errorCode = TrueApiClient.Text(record, "errorCode");
            var providerMessage = TrueApiClient.Text(record, "errorMessage");
            var rawStatus = TrueApiClient.Text(info, "status");
            // An errorCode of 404 overrides whatever status the record carries.
            var status = errorCode == "404" ? MarkingCodeStatus.NotFound : Status(rawStatus);
            var statusEx = TrueApiClient.Text(info, "statusEx");
            // A statusEx of EMPTY is stored as null. The production date is read from
            // producedDate, or from productionDate when that is missing.
            result[key] = new MarkingCodeInfo(
                key,
                TrueApiClient.Text(info, "cis"),
                status,
                TrueApiClient.Text(info, "gtin"),
                TrueApiClient.Text(info, "productName"),
                TrueApiClient.Text(info, "productGroup"),
                PackageKind(TrueApiClient.Text(info, "packageType")),
                TrueApiClient.Text(info, "ownerInn"),
                TrueApiClient.Text(info, "ownerName"),
                TrueApiClient.Text(info, "producerInn"),
                TrueApiClient.Text(info, "producerName"),
                Date(TrueApiClient.Text(info, "emissionDate")),
                Date(TrueApiClient.Text(info, "producedDate") ?? TrueApiClient.Text(info, "productionDate")),
                statusEx is null or "EMPTY" ? null : statusEx,
                rawStatus,
                providerMessage);
        }
        return result;
    }

    /// <summary>Несовпадения отсканированного кода с ожидаемым в документе, по реквизитам.</summary>
    public static IReadOnlyList<CodeProblem> Evaluate(MarkingCodeInfo info, CodeExpectation expectation)
    {
        // A null expectation is replaced with a default one, so the checks below always have an
        // object to read.
        expectation ??= new CodeExpectation(null, null, true);
        var problems = new List<CodeProblem>();

        // NotFound returns at once, so no other problem is reported for a missing code.
        if (info.Status == MarkingCodeStatus.NotFound)
            return [CodeProblem.NotFound];

        // Статус не распознан, а ЧЗ прислал сообщение — сведения о коде неполны.
        if (info.Status == MarkingCodeStatus.Unknown && info.ProviderMessage != null)
            problems.Add(CodeProblem.ProviderError);

        // When circulation is required, any status other than Introduced counts, including
        // Unknown. An unknown status that comes with a provider message therefore yields both
        // ProviderError and NotInCirculation.
        if (expectation.RequireInCirculation && info.Status != MarkingCodeStatus.Introduced)
            problems.Add(CodeProblem.NotInCirculation);

        var ownerInn = expectation.OwnerInn;
        // This runs only when both INNs are non-empty. Only the expected value is trimmed, and the
        // comparison is ordinal.
        if (ownerInn is { Length: > 0 } && info.OwnerInn is { Length: > 0 }
            && !string.Equals(ownerInn.Trim(), info.OwnerInn, StringComparison.Ordinal))
        {
            problems.Add(CodeProblem.WrongOwner);
        }

        // Both GTINs are compared in padded 14-digit form, so an expected "12345678" matches
        // "00000012345678".
        if (expectation.Gtin is { Length: > 0 } expectedGtin && info.Gtin is { Length: > 0 }
            && NormalizeGtin(expectedGtin) != NormalizeGtin(info.Gtin))
        {
            problems.Add(CodeProblem.WrongGtin);
        }

        return problems;
    }
    public static RegulatedProduct Product(string gtin, string body)
    {
        using var document = JsonDocument.Parse(body);
        // A body without a results array yields a not-found product rather than an error.
        if (!document.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            return new RegulatedProduct(gtin, false, null, null, null, null, MarkingPackageKind.Unknown, null, false);

        foreach (var result in results.EnumerateArray())
        {
            // Only an exact match on the requested GTIN counts, and the first matching entry wins.
            if (TrueApiClient.Text(result, "gtin") != gtin) continue;
            var count = result.TryGetProperty("innerUnitCount", out var c) && c.TryGetInt32(out var n) ? n : (int?)null;
            // The final flag is true only when both goodMarkFlag and goodTurnFlag are the JSON
            // literal true. A missing innerUnitCount, or one that is not an Int32, gives a null
            // count.
            return new RegulatedProduct(
                gtin,
                true,
                TrueApiClient.Text(result, "name"),
                TrueApiClient.Text(result, "brand"),
                TrueApiClient.Text(result, "productGroup"),
                TrueApiClient.Text(result, "inn"),
                PackageKind(TrueApiClient.Text(result, "packageType")),
                count,
                Flag(result, "goodMarkFlag") && Flag(result, "goodTurnFlag"));
        }
        return new RegulatedProduct(gtin, false, null, null, null, null, MarkingPackageKind.Unknown, null, false);
    }

    public static RegulatoryOperationStatus? DocumentInfo(string operationId, string body)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // The record may come alone or as the first element of an array — same shape either way.
        if (root.ValueKind == JsonValueKind.Array)
        {
            // An empty array or a non-object root returns null instead of a status.
            if (root.GetArrayLength() == 0) return null;
            root = root[0];
        }
        if (root.ValueKind != JsonValueKind.Object) return null;

        var errors = new List<string>();
        // String errors are kept as text, and any other element is kept as its raw JSON.
        if (root.TryGetProperty("errors", out var list) && list.ValueKind == JsonValueKind.Array)
            errors.AddRange(list.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.GetRawText()));
        if (root.TryGetProperty("commonErrors", out var common) && common.ValueKind == JsonValueKind.Array)
        {
            foreach (var error in common.EnumerateArray())
            {
                var msg = TrueApiClient.Text(error, "errorMessage");
                // A commonErrors message is added only if no identical text has been collected
                // already.
                if (msg is not null && !errors.Contains(msg)) errors.Add(msg);
            }
        }

        var status = TrueApiClient.Text(root, "status");
        // The provider's number is preferred over the given operationId. If receivedAt cannot be
        // parsed, it becomes null.
        return new RegulatoryOperationStatus(
            TrueApiClient.Text(root, "number") ?? operationId,
            DocumentState(status),
            errors,
            Date(TrueApiClient.Text(root, "receivedAt")),
            ProviderStatus: status,
            ProviderDocumentType: TrueApiClient.Text(root, "type"));
    }

    /// <summary>The latest numbered operation of the given type related to the given document; null if there is none.</summary>
    public static RegulatoryOperationStatus? FindRelatedDocument(string body, string type, string relatedDocumentId)
    {
        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            return null;

        // Keep the most recently received one that already has a number.
        var latest = results.EnumerateArray()
            .Where(r => TrueApiClient.Text(r, "type") == type
                     && TrueApiClient.Text(r, "relatedDocId") == relatedDocumentId
                     && TrueApiClient.Text(r, "number") is { Length: > 0 })
            .OrderByDescending(r => Date(TrueApiClient.Text(r, "receivedAt")) ?? DateTimeOffset.MinValue)
            .Select(r => r.GetRawText())
            .FirstOrDefault();
        // The chosen record is passed on as raw text and parsed again, because its JsonElement
        // belongs to the document disposed when this method returns. Records with a missing or
        // unparseable receivedAt sort as MinValue, after all dated ones. Ties keep response order
        // because OrderByDescending is stable.
        return latest is null ? null : DocumentInfo("", latest);
    }

    public static JsonElement? Participant(JsonDocument doc, string inn)
    {
        var root = doc.RootElement;
        // An object root is returned as it is, without checking its inn. From an array, the first
        // entry with a matching inn is returned. The element stays valid only while the caller
        // keeps doc undisposed.
        if (root.ValueKind == JsonValueKind.Object) return root;
        if (root.ValueKind == JsonValueKind.Array)
            foreach (var entry in root.EnumerateArray())
                if (TrueApiClient.Text(entry, "inn") == inn) return entry;
        return null;
    }

    /// <summary>
    /// Non-string items are skipped. A non-object element, or a property that is missing or not an
    /// array, gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Strings(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : [];

    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Because of AssumeUniversal, a string without an offset is read as UTC. Null or unparseable
    /// input gives null.
    /// </summary>
    private static DateTimeOffset? Date(string? s) =>
        s is not null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
