namespace ZennoZo.Application.Signing;

/// <summary>
/// Способ подписи, общий для адаптеров подписчиков и провайдеров.
/// </summary>
public interface ISignatureProvider
{
	/// <summary>
	/// Вид подписчика (<see cref="SignatureKinds"/>), например <see cref="SignatureKinds.CryptoPro"/>.
	/// </summary>
	public string Kind { get; }

	/// <summary>
	/// Сертификаты, видимые подписчику. Для внешнего подписчика, который не дал список, —
	/// пустой список: узнать вид ключа заранее нельзя, он определится при подписи.
	/// </summary>
	public Task<IReadOnlyList<SigningCertificate>> ListCertificatesAsync(CancellationToken ct = default);

	/// <summary>
	/// Найти сертификат по отпечатку; <c>null</c>, если подписчик его не видит.
	/// </summary>
	public Task<SigningCertificate?> GetCertificateAsync(string thumbprint, CancellationToken ct = default);

	/// <summary>
	/// Проверить ключ: сертификат, пригодность для подписи, срок, предупреждения.
	/// </summary>
	public Task<SignatureTestReport> TestAsync(string thumbprint, CancellationToken ct = default);

	/// <summary>
	/// Подписать содержимое CMS-контейнером (PKCS#7). Содержимое и CMS не выходят за контур подписчика.
	/// </summary>
	/// <param name="thumbprint">Отпечаток сертификата для подписи.</param>
	/// <param name="content">Содержимое (сырые байты).</param>
	/// <param name="detached">
	/// <c>true</c> — открепленная подпись (в CMS только подпись, содержимое передаётся отдельно);
	/// <c>false</c> — присоединенная (в CMS входит содержимое).
	/// </param>
	public Task<SignatureResult> SignCmsAsync(
		string thumbprint,
		byte[] content,
		bool detached,
		CancellationToken ct = default);

	/// <summary>
	/// Проверить ключ; <paramref name="includeTestSignature"/> — выполнить ли пробную подпись.
	/// По умолчанию выполняется обычная проверка.
	/// </summary>
	public Task<SignatureTestReport> TestAsync(
		string thumbprint,
		bool includeTestSignature,
		CancellationToken ct = default) =>
		TestAsync(thumbprint, ct);
}
