namespace ZennoZo.Application.Signing;

/// <summary>
/// Итог операции подписи. <see cref="SignatureOutcome.WaitingForSignature"/> — нормальная
/// пауза, а не ошибка.
/// </summary>
public enum SignatureOutcome
{
    /// <summary>Документ подписан.</summary>
    Signed,
    /// <summary>Процедура стартовала, завершится позже.</summary>
    WaitingForSignature,
    /// <summary>
    /// Signing did not happen; unlike WaitingForSignature, no completion follows.
    /// </summary>
    Failed,
}
