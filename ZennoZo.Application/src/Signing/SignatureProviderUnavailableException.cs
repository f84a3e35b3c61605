namespace ZennoZo.Application.Signing;

/// <summary>
/// Подписчик недоступен (не запущен, не отвечает, не установлен); <see cref="Code"/> — машинный код причины.
/// </summary>
public sealed class SignatureProviderUnavailableException(string code, string message) : Exception(message)
{
	/// <summary>Машинный код подписчика, например <c>SIGNER_UNAVAILABLE</c>.</summary>
	public string Code { get; } = code;
}
