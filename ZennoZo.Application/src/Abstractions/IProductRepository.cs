/*
 * Storage port for products: find one by OneC identifier or by 14-digit GTIN, list all, or upsert
 * one.
 */
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Application.Abstractions;

public interface IProductRepository
{
    Task<Product?> FindByOneCIdAsync(string oneCId, CancellationToken ct = default);
    Task<Product?> FindByGtinAsync(string gtin14, CancellationToken ct = default);
    Task<IReadOnlyList<Product>> ListAsync(CancellationToken ct = default);
    Task UpsertAsync(Product product, CancellationToken ct = default);
}
