using ZennoZo.Adapters.Etrn.Fns;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Adapters.Etrn.Astral;

public sealed partial class AstralEtrnAdapter
{
    /// <summary>
    /// Титулы 1–4 с откреплённой подписью на этом компьютере; подписи на стороне оператора и
    /// аннулирования нет (<see cref="SignAndSubmitTitleAsync"/> и <see cref="CancelAsync"/> отказывают).
    /// </summary>
    public Task<RegulatoryResult<EtrnOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default)
    {
        var notReady = NotReady();
        return Task.FromResult(notReady is not null
            ? RegulatoryResult<EtrnOperatorCapabilities>.Fail(notReady)
            : RegulatoryResult<EtrnOperatorCapabilities>.Ok(new EtrnOperatorCapabilities(
                Provider, [EtrnTitleKind.T1, EtrnTitleKind.T2, EtrnTitleKind.T3, EtrnTitleKind.T4],
                LocalSigning: true, OperatorSigning: false, Incoming: true, Cancel: false, Events: true,
                FnsEtrnTitleBuilder.Version)));
    }

    /// <summary>
    /// Ошибка по титулу документооборота <paramref name="docflow"/>: событие <c>*.error</c> с этим
    /// документооборотом и известным типом документа (титул, к которому она относится).
    /// </summary>
    private static bool IsDocflowError(AstralEvent e, string docflow) =>
        e.Code.EndsWith(".error", StringComparison.Ordinal)
        && e.Str("Документооборот") == docflow
        && TitleOf(DocumentType(e)) is not null;
}
