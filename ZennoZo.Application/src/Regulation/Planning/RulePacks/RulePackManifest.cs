using System;
using System.Collections.Generic;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Everything about a rule pack except the rules themselves.
/// </summary>
public sealed record RulePackManifest(
    string Format,
    string Version,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> Sources,
    string RulesSha256,
    int RulesLength,
    string KeyId,
    string? Notes = null);
