using System;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// A rule pack could not be created or verified. <see cref="Code"/> names the
/// failure.
/// </summary>
public sealed class RulePackException : Exception
{
    public RulePackException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Dotted failure code such as "rule_pack.algorithm"; the message carries the human-readable
    /// detail.
    /// </summary>
    public string Code { get; }
}
