using System.Text.Json;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// Замороженные факты приёмки — тело записи приёмки в 1С (<c>OneCContract.Acceptance</c>):
/// когда принято и что по каждой строке, с кодами и их состоянием. Из них, а не из живого
/// задания, строятся титул покупателя УПД, ЭТрН приёмки и гашение ВСД.
/// </summary>
/// <param name="OccurredAt">Момент подтверждения приёмки.</param>
/// <param name="Lines">Строки приёмки.</param>
public sealed record FrozenAcceptanceFacts(DateTimeOffset OccurredAt, IReadOnlyList<FrozenAcceptanceFacts.Line> Lines)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Строка приёмки.</summary>
    public sealed record Line(
        int LineNo, Guid ProductId, string? Gtin, string? ProductName,
        decimal Accepted, decimal Damaged, decimal Rejected, IReadOnlyList<Code> Codes);

    /// <summary>Код строки; <paramref name="State"/> — ACCEPTED, QUARANTINED, DAMAGED или REJECTED.</summary>
    public sealed record Code(string Raw, string? Identity, string State);

    /// <summary>Разбирает замороженное тело; пустое или битое — ошибка, а не пустые факты.</summary>
    public static FrozenAcceptanceFacts Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            throw new InvalidOperationException("Нет зафиксированных фактов приёмки.");
        var facts = JsonSerializer.Deserialize<FrozenAcceptanceFacts>(payload, Json)
                    ?? throw new InvalidOperationException("Нет зафиксированных фактов приёмки.");
        return facts with
        {
            Lines = (facts.Lines ?? []).Select(l => l with { Codes = l.Codes ?? [] }).ToList(),
        };
    }
}
