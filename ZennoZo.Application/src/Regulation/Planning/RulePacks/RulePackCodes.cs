namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Коды исходов приёма и активации пакета правил.
/// </summary>
public static class RulePackCodes
{
    /// <summary>
    /// Codes are stable strings with the rule_pack prefix and may be stored or shown, so they are
    /// kept as they are.
    /// </summary>
    public const string Malformed = "rule_pack.malformed";
    public const string TooLarge = "rule_pack.too_large";
    /// <summary>
    /// The pack's format is not supported.
    /// </summary>
    public const string FormatUnsupported = "rule_pack.format";
    /// <summary>
    /// The pack carries no signature.
    /// </summary>
    public const string Unsigned = "rule_pack.unsigned";
    /// <summary>
    /// The signing key is not known.
    /// </summary>
    public const string UnknownKey = "rule_pack.unknown_key";
    /// <summary>
    /// The signing key has been revoked.
    /// </summary>
    public const string KeyRevoked = "rule_pack.key_revoked";
    /// <summary>
    /// The signature algorithm is not supported.
    /// </summary>
    public const string AlgorithmUnsupported = "rule_pack.algorithm";
    /// <summary>
    /// The signature does not verify.
    /// </summary>
    public const string BadSignature = "rule_pack.bad_signature";
    /// <summary>
    /// The computed hash differs from the declared one.
    /// </summary>
    public const string HashMismatch = "rule_pack.hash_mismatch";
    /// <summary>
    /// The rules do not pass validation.
    /// </summary>
    public const string InvalidRules = "rule_pack.invalid_rules";
    /// <summary>Заявленная версия не совпала с версией в правилах.</summary>
    public const string VersionMismatch = "rule_pack.version_mismatch";
    /// <summary>Заявленная версия имеет неверный формат.</summary>
    public const string VersionFormat = "rule_pack.version_format";
    /// <summary>Не указан ни один источник.</summary>
    public const string NoSources = "rule_pack.no_sources";
    /// <summary>Версия не новее принятой.</summary>
    public const string NotNewer = "rule_pack.not_newer";
}
