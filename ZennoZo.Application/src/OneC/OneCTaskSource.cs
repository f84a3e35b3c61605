/*
 * Connects the 1С adapter to the scanner: one class supplies open tasks and the other sends
 * finished operations back. Both read capabilities through OneCIntegration's cache before calling
 * the adapter. When those capabilities are null, as after a failed check, they skip the checks and
 * still call the adapter. The task source throws TaskSourceUnavailableException when 1С is
 * unsupported or lacks receiving. The write-back instead returns a NotSupported result, after
 * first classifying the payload by its JSON "type" field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Setup;

namespace ZennoZo.Application.OneC;

/// <summary>
/// Источник заданий сканера из 1С. Если возможности 1С неизвестны (1С недоступна), задания все равно запрашиваются;
/// неподдерживаемая 1С или 1С без приемки — отказ, а не тихий пустой список.
/// </summary>
public sealed class OneCAdapterTaskSource : IWarehouseTaskSource
{
    private readonly OneCIntegration _oneC;
    private readonly IWarehouseScope? _scope;

    /// <summary>
    /// <paramref name="scope"/> = обслуживаемые склады: задания остальных складов отбрасываются.
    /// <c>null</c> — без фильтра.
    /// </summary>
    public OneCAdapterTaskSource(OneCIntegration oneC, IWarehouseScope? scope = null)
    {
        _oneC = oneC;
        _scope = scope;
    }

    public async Task<IReadOnlyList<SourceTask>> GetOpenTasksAsync(CancellationToken ct = default)
    {
        // The status may be cached: a reachable answer lasts up to five minutes and a failure
        // thirty seconds, so a capability change in 1С can show up late here.
        var capabilities = await _oneC.CapabilitiesAsync(ct);
        if (capabilities is not null)
        {
            if (!capabilities.Supported)
            {
                throw new TaskSourceUnavailableException("1С не поддерживается: " + capabilities.Report);
            }

            // Receiving is the only feature checked for reading tasks; other feature flags do not
            // block this path.
            if (!capabilities.Features.Receiving)
            {
                throw new TaskSourceUnavailableException("1С не отдает задания: " + capabilities.Report);
            }
        }

        var all = await _oneC.Adapter.GetTasksAsync(ct);
        // Without a scope the adapter's list is returned unchanged; with one, a new list keeps
        // only tasks whose warehouse the scope serves.
        return _scope is null ? all : all.Where(t => _scope.Serves(t.Warehouse)).ToList();
    }
}

/// <summary>
/// Запись операций сканера в 1С через адаптер. Перед отправкой проверяется, что 1С поддерживается
/// и принимает этот тип операции; иначе возвращается отказ без отправки.
/// </summary>
public sealed class OneCAdapterWriteBack : IOneCWriteBack
{
    private readonly OneCIntegration _oneC;

    public OneCAdapterWriteBack(OneCIntegration oneC)
    {
        _oneC = oneC;
    }

    public async Task<WriteBackResult> SendAsync(string taskSourceId, string payload, CancellationToken ct = default)
    {
        // Classifying before any 1С call means a payload with a missing or unknown type is refused
        // without using the cache or the adapter.
        var kind = KindOf(payload);
        if (kind is null)
        {
            return OneCSubmissionResult.NotSupported("Неизвестный тип операции в теле запроса").ToWriteBackResult();
        }

        // As in the task source, a null here means no known capabilities, so the checks are
        // skipped and the submission is attempted anyway.
        var capabilities = await _oneC.CapabilitiesAsync(ct);
        if (capabilities is not null)
        {
            if (!capabilities.Supported)
            {
                return OneCSubmissionResult.NotSupported("1С не поддерживается: " + capabilities.Report).ToWriteBackResult();
            }

            if (!Offers(capabilities.Features, kind.Value))
            {
                return OneCSubmissionResult
                    .NotSupported($"1С ({capabilities.Adapter}) не принимает {Describe(kind.Value)}: {capabilities.Report}")
                    .ToWriteBackResult();
            }
        }

        var submission = new OneCSubmission(taskSourceId, payload);
        // Any kind other than the first three goes to the shipment call, which matches the default
        // arm of Offers and Describe.
        var result = kind.Value switch
        {
            OneCSubmissionKind.Acceptance => await _oneC.Adapter.SubmitAcceptanceAsync(submission, ct),
            OneCSubmissionKind.Placement => await _oneC.Adapter.SubmitPlacementAsync(submission, ct),
            OneCSubmissionKind.Picking => await _oneC.Adapter.SubmitPickingAsync(submission, ct),
            _ => await _oneC.Adapter.SubmitShipmentAsync(submission, ct),
        };
        return result.ToWriteBackResult();
    }

    /// <summary>Тип операции из поля <c>type</c> тела запроса; <c>null</c>, если тело не разобрать или тип неизвестен.</summary>
    public static OneCSubmissionKind? KindOf(string payload)
    {
        try
        {
            // Text that is not valid JSON throws JsonException, which is caught below and turned
            // into null.
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            // A JSON array or a plain value at the root, or an object without "type", gives null.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("type", out var type))
            {
                return null;
            }

            // Matching is exact and case-sensitive: "ACCEPTANCE" gives Acceptance, while
            // "acceptance" gives null.
            return type.GetString() switch
            {
                "ACCEPTANCE" => OneCSubmissionKind.Acceptance,
                "PLACEMENT" => OneCSubmissionKind.Placement,
                "PICKING" => OneCSubmissionKind.Picking,
                "SHIPMENT" => OneCSubmissionKind.Shipment,
                _ => null,
            };
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Acceptance is checked against Features.Acceptance, the flag that Format prints as
    /// "Write-back".
    /// </summary>
    private static bool Offers(OneCFeatures f, OneCSubmissionKind kind) => kind switch
    {
        OneCSubmissionKind.Acceptance => f.Acceptance,
        OneCSubmissionKind.Placement => f.Placement,
        OneCSubmissionKind.Picking => f.Picking,
        _ => f.Shipping,
    };

    private static string Describe(OneCSubmissionKind kind) => kind switch
    {
        OneCSubmissionKind.Acceptance => "итоги приемки",
        OneCSubmissionKind.Placement => "размещение",
        OneCSubmissionKind.Picking => "отбор",
        _ => "отгрузку",
    };
}
