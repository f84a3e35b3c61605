using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>An ordered set of regulatory rules, tagged with the version of the pack they came from.</summary>
public sealed class RegulatoryRuleSet
{
    public RegulatoryRuleSet(string version, IEnumerable<RegulatoryRule> rules, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new DomainException("planner.rule_invalid", "A rule set needs a version.");
        }

        // The version is stored trimmed, so " 2.1 " becomes "2.1".
        Version = version.Trim();
        Description = description;
        // The sequence is copied into a list once, so it is enumerated a single time and keeps its
        // given order.
        Rules = rules.ToList();

        foreach (var rule in Rules)
        {
            rule.Validate();
        }

        // Rules are grouped by the (Id, Version) pair, so the same Id may appear under different
        // versions; only an exact repeat fails, and the error names the first such pair.
        var dupe = Rules.GroupBy(r => (r.Id, r.Version)).FirstOrDefault(g => g.Count() > 1);
        if (dupe is not null)
        {
            throw new DomainException("planner.rule_invalid", $"Rule {dupe.Key.Id} v{dupe.Key.Version} appears twice.");
        }
    }

    public string Version { get; }

    public string? Description { get; }

    public IReadOnlyList<RegulatoryRule> Rules { get; }

    /// <summary>SHA-256 of the underlying rules pack file.</summary>
    public string? PackSha256 { get; init; }

    /// <summary>Where the rules came from, e.g. a path on disk.</summary>
    public string? PackSource { get; init; }
}
