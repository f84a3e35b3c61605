/*
 * Pulls reference data from 1С into local storage in one pass. It first checks 1С through
 * OneCIntegration. Then, for each feature the reported capabilities allow, it reads the adapter's
 * list and writes it through the master-data repository. Counterparties are written as they come,
 * while product measures are written only for items the product repository can match by their 1С
 * id. Every feature 1С does not offer and every unmatched item becomes a readable line in the
 * skipped list, which is returned together with the two counts.
 */
using ZennoZo.Application.Abstractions;

namespace ZennoZo.Application.OneC;

/// <summary>
/// Подтягивает из 1С справочники: контрагентов и весогабариты товаров, уже известных каталогу.
/// Что 1С не отдаёт или чему нет пары в каталоге, перечисляется в <see cref="OneCMasterDataSyncResult.Skipped"/>.
/// </summary>
public sealed class OneCMasterDataService
{
    private readonly OneCIntegration _oneC;
    private readonly IOneCMasterDataRepository _masterData;
    private readonly IProductRepository _products;

    public OneCMasterDataService(OneCIntegration oneC, IOneCMasterDataRepository masterData, IProductRepository products)
    {
        _oneC = oneC;
        _masterData = masterData;
        _products = products;
    }

    /// <summary>
    /// Недоступная 1С — <see cref="OneCUnavailableException"/>, неподдерживаемая —
    /// <see cref="OneCNotSupportedException"/>.
    /// </summary>
    public async Task<OneCMasterDataSyncResult> SyncAsync(CancellationToken ct = default)
    {
        // The check must come first, because the adapter is consulted only after capabilities are
        // known. A null Capabilities becomes OneCUnavailableException carrying the status error or
        // a default message.
        var status = await _oneC.CheckAsync(ct: ct);
        var caps = status.Capabilities
                   ?? throw new OneCUnavailableException(status.Error ?? "1С недоступна.");
        if (!caps.Supported)
            throw new OneCNotSupportedException("1С не поддерживается: " + caps.Report);

        var skipped = new List<string>();
        var counterparties = 0;
        if (caps.Features.Counterparties)
        {
            foreach (var counterparty in await _oneC.Adapter.GetCounterpartiesAsync(ct))
            {
                // The counter grows for every record passed to the upsert, whether it was new or
                // already stored.
                await _masterData.UpsertCounterpartyAsync(counterparty, ct);
                counterparties++;
            }
        }
        else
        {
            skipped.Add("контрагенты: 1С их не отдаёт");
        }

        var measures = 0;
        if (caps.Features.ProductMeasures)
        {
            foreach (var item in await _oneC.Adapter.GetProductsAsync(ct))
            {
                // Items without measures are dropped silently: they are neither counted nor listed
                // as skipped.
                if (item.Measures is null) continue;
                // Matching uses the item's 1С SourceId, so a product the catalog holds under
                // another 1С id is reported as missing.
                var product = await _products.FindByOneCIdAsync(item.SourceId, ct);
                if (product is null)
                {
                    skipped.Add($"{item.Name}: товара нет в каталоге");
                    continue;
                }

                // Measures are stored against the catalog product id, not the 1С id, and tagged
                // with the source "1c".
                await _masterData.SetProductMeasuresAsync(product.Id, item.Measures, "1c", ct);
                measures++;
            }
        }
        else
        {
            skipped.Add("весогабариты: 1С их не отдаёт");
        }

        return new OneCMasterDataSyncResult(counterparties, measures, skipped);
    }
}
