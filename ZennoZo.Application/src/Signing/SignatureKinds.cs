namespace ZennoZo.Application.Signing;

/// <summary>
/// Виды подписчиков (<see cref="ISignatureProvider.Kind"/>).
/// </summary>
public static class SignatureKinds
{
	/// <summary>КриптоПро CSP на этой машине.</summary>
	public const string CryptoPro = "cryptopro";

	/// <summary>Подписчик в трее пользователя, через именованный канал.</summary>
	public const string Tray = "tray";
}
