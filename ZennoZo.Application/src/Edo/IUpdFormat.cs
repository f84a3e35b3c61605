/*
 * Builds seller and buyer title files and parses a seller title from XML bytes. The buyer title is
 * built from the seller document plus a reference to the seller file.
 */
using ZennoZo.Domain.Edo;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Application.Edo;

/// <summary>
/// Сборка и разбор титулов УПД.
/// </summary>
public interface IUpdFormat
{
    string FormatVersion { get; }

    UpdFile BuildSellerTitle(UpdDocument document, UpdTitleContext context);

    UpdFile BuildBuyerTitle(
        UpdDocument sellerDocument,
        UpdSellerFileRef sellerFile,
        UpdAcceptance acceptance,
        UpdTitleContext context);

    RegulatoryResult<UpdParsedSellerTitle> ParseSellerTitle(byte[] xml);
}
