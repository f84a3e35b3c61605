using ZennoZo.Application.Regulation;

namespace ZennoZo.Application.Signing;

/// <summary>
/// Перевод результата подписи в <see cref="RegulatoryError"/>.
/// </summary>
public static class SignatureErrors
{
	public static RegulatoryError? ToRegulatoryError(this SignatureResult result, string? system)
	{
		if (result.Outcome == SignatureOutcome.Signed)
		{
			return null;
		}

		if (result.Outcome == SignatureOutcome.WaitingForSignature)
		{
			// Машинный код подписчика — в начале сообщения.
			return new RegulatoryError(
				RegulatoryErrorKind.Unavailable,
				"WAITING_FOR_SIGNATURE",
				$"[{result.Code ?? "SIGNER_UNAVAILABLE"}] " + (result.Message ?? "Подпись сейчас недоступна."))
			{
				System = system,
			};
		}

		// A wrong PIN is checked before certificate codes so it is reported as a PIN error.
		if (result.Code == "PIN_WRONG")
		{
			return RegulatoryError.PinInvalid(system, result.Message);
		}

		if (SignatureCodes.IsCertificateInvalid(result.Code))
		{
			return RegulatoryError.CertificateInvalid(system, result.Code, result.Message);
		}

		// Anything not recognised falls back to Refused, with a generic code when the signer gave
		// none.
		var kind = SignatureCodes.IsConfigurationProblem(result.Code)
			? RegulatoryErrorKind.NotConfigured
			: RegulatoryErrorKind.Refused;

		return new RegulatoryError(kind, result.Code ?? "SIGNING_FAILED",
			result.Message ?? "Подпись не получилась.")
		{
			System = system,
		};
	}

	/// <summary>
	/// Машинный код подписчика, если в ошибке есть маркер <c>[код]</c> в начале сообщения; иначе <c>null</c>.
	/// </summary>
	public static string? SignerCode(RegulatoryError error)
	{
		// Only waiting errors carry the signer code marker; other errors hold it in Code or
		// nowhere.
		if (error.Code != "WAITING_FOR_SIGNATURE" || !error.Message.StartsWith('['))
		{
			return null;
		}

		var end = error.Message.IndexOf(']');

		// A marker with nothing between the brackets, or no closing bracket, gives null;
		// "[PIN_LOCKED] text" gives "PIN_LOCKED".
		return end > 1 ? error.Message.Substring(1, end - 1) : null;
	}
}
