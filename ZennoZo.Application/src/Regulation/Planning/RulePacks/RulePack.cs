/*
 * Turns a signed rule-pack file into a verified rule set by checking one layer at a time: the
 * envelope fields, the trusted key, the signature over the manifest text, the manifest fields, the
 * rules' length and hash, and last the rules themselves. Each layer is read only after the layer
 * that vouches for it has passed. Nothing in the manifest or the rules is used before the
 * signature holds. Every JSON read goes through Read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Regulation.Planning;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Файл пакета правил: конверт с манифестом, правилами (base64) и подписью ECDSA P-256 над
/// строкой манифеста. <see cref="Verify"/> проверяет подпись ключом из <see cref="RulePackTrust"/>,
/// хеш и версию и отдаёт набор правил; любая неудача — <see cref="RulePackException"/>.
/// </summary>
public static class RulePack
{
    /// <summary>Формат конверта и манифеста.</summary>
    public const string Format = "zennozo.rule-pack/1";

    /// <summary>Единственный алгоритм подписи: ECDSA P-256, SHA-256, подпись r‖s.</summary>
    public const string Algorithm = "ES256";

    /// <summary>camelCase, перечисления строками.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>SHA-256 в нижнем регистре hex.</summary>
    public static string Sha256(byte[] pack) => Convert.ToHexStringLower(SHA256.HashData(pack));

    /// <summary>Проверяет пакет и собирает из него набор правил.</summary>
    public static VerifiedRulePack Verify(byte[] pack, RulePackTrust trust)
    {
        var envelope = Read<RulePackEnvelope>(pack, "конверт");
        if (envelope.Format != Format)
            throw new RulePackException(RulePackCodes.FormatUnsupported, $"Формат пакета «{envelope.Format}» не поддерживается.");
        // A missing signature object and a blank value both count as unsigned, so a
        // whitespace-only value fails here and not at base64 decoding.
        if (envelope.Signature is null || string.IsNullOrWhiteSpace(envelope.Signature.Value))
            throw new RulePackException(RulePackCodes.Unsigned, "Пакет не подписан.");

        var signature = envelope.Signature;
        // The key is chosen by the KeyId the envelope claims; the manifest's own KeyId is compared
        // with it only after the signature has been verified.
        var key = trust.Find(signature.KeyId)
                  ?? throw new RulePackException(RulePackCodes.UnknownKey, $"Ключ «{signature.KeyId}» неизвестен.");
        if (key.Revoked)
            throw new RulePackException(RulePackCodes.KeyRevoked, $"Ключ «{key.KeyId}» отозван.");
        // Both the envelope and the stored key must name ES256, so a key stored under another
        // algorithm is refused even when the envelope says ES256.
        if (signature.Algorithm != Algorithm || key.Algorithm != Algorithm)
            throw new RulePackException(RulePackCodes.AlgorithmUnsupported, $"Алгоритм «{signature.Algorithm}» не поддерживается.");

        using (var verifier = key.CreateVerifier())
        {
            byte[] value;
            try { value = Convert.FromBase64String(signature.Value); }
            catch (FormatException) { throw new RulePackException(RulePackCodes.BadSignature, "Подпись не в base64."); }
            // The signature covers the manifest string's UTF-8 bytes exactly as they stand in the
            // envelope, so the manifest is verified as text and parsed only afterwards.
            if (!verifier.VerifyData(Encoding.UTF8.GetBytes(envelope.Manifest), value, HashAlgorithmName.SHA256))
                throw new RulePackException(RulePackCodes.BadSignature, "Подпись пакета не сходится.");
        }

        var manifest = Read<RulePackManifest>(Encoding.UTF8.GetBytes(envelope.Manifest), "манифест");
        // The KeyId sits inside the signed text, so a manifest naming one key cannot be passed off
        // under another key's id.
        if (manifest.KeyId != signature.KeyId)
            throw new RulePackException(RulePackCodes.BadSignature, "Манифест подписан другим ключом.");
        // System.Version needs two to four dot-separated numbers, so "1.2" passes and "1" or "1.x"
        // fail.
        if (!System.Version.TryParse(manifest.Version, out _))
            throw new RulePackException(RulePackCodes.VersionFormat, $"Версия «{manifest.Version}» — не вида 2026.1.");
        if (manifest.Sources is not { Count: > 0 })
            throw new RulePackException(RulePackCodes.NoSources, "В манифесте не указан ни один источник.");

        byte[] rules;
        try { rules = Convert.FromBase64String(envelope.Rules); }
        catch (FormatException) { throw new RulePackException(RulePackCodes.Malformed, "Правила не в base64."); }
        // The length is compared first and the hash only when the lengths agree; the comparison
        // ignores case, so upper-case hex in the manifest still matches Sha256's lower-case
        // output.
        if (rules.Length != manifest.RulesLength
            || !string.Equals(Sha256(rules), manifest.RulesSha256, StringComparison.OrdinalIgnoreCase))
            throw new RulePackException(RulePackCodes.HashMismatch, "Хеш правил не совпал с манифестом.");

        var file = Read<RulesFile>(rules, "правила");
        // This is an exact text comparison, so "1.2" and "1.02" differ here even though both parse
        // as versions.
        if (file.Version != manifest.Version)
            throw new RulePackException(RulePackCodes.VersionMismatch,
                $"В манифесте версия {manifest.Version}, в правилах — {file.Version}.");
        RegulatoryRuleSet set;
        try
        {
            // A missing Rules list becomes an empty set; PackSha256 hashes the whole pack,
            // envelope included, not just the rules checked above.
            set = new RegulatoryRuleSet(file.Version, file.Rules ?? [], file.Description)
            {
                PackSha256 = Sha256(pack),
                PackSource = $"пакет {manifest.Version} ({manifest.KeyId})",
            };
        }
        catch (DomainException e)
        {
            throw new RulePackException(RulePackCodes.InvalidRules, e.Message);
        }

        return new VerifiedRulePack(manifest, pack, rules, set, key.KeyId);
    }

    private static T Read<T>(byte[] json, string what) where T : class
    {
        try
        {
            // A JSON null literal deserialises to null and is reported as an empty part; a
            // JsonException from bad syntax or a wrong shape is reported as unreadable, with the
            // serializer's message kept.
            return JsonSerializer.Deserialize<T>(json, Json)
                   ?? throw new RulePackException(RulePackCodes.Malformed, $"Пустой {what}.");
        }
        catch (JsonException e)
        {
            throw new RulePackException(RulePackCodes.Malformed, $"Не читается {what}: {e.Message}");
        }
    }

    /// <summary>Файл правил внутри пакета.</summary>
    private sealed record RulesFile(string Version, string? Description, IReadOnlyList<RegulatoryRule>? Rules);
}
