/*
 * Keeps certificate owners in a process-local concurrent dictionary keyed by thumbprint, so find,
 * list, save and remove touch no external storage and complete synchronously.
 */
using System.Collections.Concurrent;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Application.Signing;

/// <summary>
/// In-memory реализация хранилища ответственных — до подключения репозитория.
/// </summary>
public sealed class InMemoryCertificateOwnerStore : ICertificateOwnerStore
{
	/// <summary>
	/// Keys ignore letter case, so "AB12" and "ab12" address the same owner.
	/// </summary>
	private readonly ConcurrentDictionary<string, CertificateOwner> _owners =
		new(StringComparer.OrdinalIgnoreCase);

	public Task<CertificateOwner?> FindAsync(string thumbprint, CancellationToken ct = default) =>
		Task.FromResult(_owners.TryGetValue(thumbprint, out var owner) ? owner : null);

	/// <summary>
	/// Orders by thumbprint with ordinal comparison and returns a new list built from the values.
	/// </summary>
	public Task<IReadOnlyList<CertificateOwner>> ListAsync(CancellationToken ct = default) =>
		Task.FromResult<IReadOnlyList<CertificateOwner>>(
			_owners.Values.OrderBy(o => o.Thumbprint, StringComparer.Ordinal).ToList());

	public Task SaveAsync(CertificateOwner owner, CancellationToken ct = default)
	{
		// Overwrites any owner already stored under the same thumbprint.
		_owners[owner.Thumbprint] = owner;

		return Task.CompletedTask;
	}

	/// <summary>
	/// Yields false when no owner was stored under the thumbprint.
	/// </summary>
	public Task<bool> RemoveAsync(string thumbprint, CancellationToken ct = default) =>
		Task.FromResult(_owners.TryRemove(thumbprint, out _));
}
