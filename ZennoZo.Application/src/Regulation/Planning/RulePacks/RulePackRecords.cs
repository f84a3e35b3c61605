using System;
using System.Collections.Generic;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>Сохранённый пак планирования вместе с подписью и атрибуцией установки.</summary>
public sealed record StoredRulePack(
    string Version,
    string RulesSha256,
    string KeyId,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset InstalledAt,
    string InstalledBy,
    byte[] Pack);

/// <summary>Представление пака планирования для офисного экрана;
/// <see cref="Problem"/> содержит причину непригодности пака, если она есть.</summary>
public sealed record RulePackView(
    string Version,
    string Sha256,
    string Source,
    string Status,
    string KeyId,
    DateTimeOffset? EffectiveFrom,
    IReadOnlyList<string> Sources,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? InstalledAt,
    string? InstalledBy,
    string? Problem,
    int RuleCount);

/// <summary>
/// Результат установки пака правил: признак <see cref="Installed"/> и представление пака.
/// </summary>
public sealed record RulePackInstallResult(bool Installed, RulePackView Pack);
