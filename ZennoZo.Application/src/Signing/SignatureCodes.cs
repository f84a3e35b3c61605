namespace ZennoZo.Application.Signing;

/// <summary>
/// Машинные коды подписчика, по которым решается, что делать с отказом.
/// </summary>
public static class SignatureCodes
{
	/// <summary>
	/// Сертификат не действует (истёк, отозван, ещё не начал действовать): помогает только замена сертификата.
	/// </summary>
	public static bool IsCertificateInvalid(string? code) =>
		code is "CERTIFICATE_EXPIRED" or "CERTIFICATE_REVOKED" or "CERTIFICATE_NOT_YET_VALID";

	/// <summary>
	/// Подписчик не настроен: нет КриптоПро, сертификат не выбран, не найден или принадлежит нескольким владельцам.
	/// </summary>
	public static bool IsConfigurationProblem(string? code) =>
		code is "CSP_NOT_INSTALLED" or "CERTIFICATE_NOT_SET" or "CERTIFICATE_NOT_FOUND"
			or "CERTIFICATE_STORE" or "CERTIFICATE_OWNER_AMBIGUOUS";
}
