/*
 * Turns the conventional-commit text of a bump context into a version rule. Each line is
 * classified on its own, the strongest level across all lines wins, and that level maps to a rule
 * name and bump kind. Levels are compared by their enum order.
 */
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>conventional-commits</c> <see cref="IBumpSignalProvider"/>. Reads the commit text line by
/// line: a <c>type!:</c> subject or a <c>BREAKING CHANGE:</c> footer → <c>minor</c> (as a
/// <c>cc:breaking</c> rule, like the label-driven provider), <c>feat:</c> → <c>minor</c>,
/// <c>fix:</c>/<c>perf:</c> → <c>patch</c>; the strongest wins. Nothing recognized → <c>null</c>.
/// </summary>
public sealed partial class ConventionalCommitsBumpSignalProvider : IBumpSignalProvider
{
    /// <summary>
    /// Anchored at the line start: a letters-only type, an optional parenthesized scope, an
    /// optional bang, then a colon. For example, "feat(api)!: x" gives type feat plus bang.
    /// </summary>
    [GeneratedRegex(@"^(?<type>[a-zA-Z]+)(?:\([^)]*\))?(?<bang>!)?:", RegexOptions.CultureInvariant)]
    private static partial Regex SubjectRegex();

    /// <inheritdoc />
    public string Mode => "conventional-commits";

    /// <inheritdoc />
    public Task<VersionRule?> ResolveAsync(VersionBumpContext context, CancellationToken ct = default)
    {
        var text = context.ConventionalCommitText;
        // With no usable text there is nothing to classify, so no rule is returned.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult<VersionRule?>(null);
        }

        var strongest = Level.None;
        // Splitting on '\n' and then trimming also handles "\r\n" endings and indented footers.
        foreach (var raw in text.Split('\n'))
        {
            var level = Classify(raw.Trim());
            // For example, "fix: a" and "feat: b" together yield Feature.
            if (level > strongest) strongest = level;
        }

        // Breaking and Feature both bump minor and differ only in the rule name.
        return Task.FromResult(strongest switch
        {
            Level.Breaking => new VersionRule("cc:breaking", "minor", null, LineSpawn: false),
            Level.Feature => new VersionRule("cc:feat", "minor", null, LineSpawn: false),
            Level.Fix => new VersionRule("cc:fix", "patch", null, LineSpawn: false),
            _ => (VersionRule?)null,
        });
    }

    private static Level Classify(string line)
    {
        // Footers are matched case-sensitively. Neither prefix fits the subject regex, because its
        // type allows letters only.
        if (line.StartsWith("BREAKING CHANGE:", StringComparison.Ordinal) || line.StartsWith("BREAKING-CHANGE:", StringComparison.Ordinal))
        {
            return Level.Breaking;
        }

        var m = SubjectRegex().Match(line);
        if (!m.Success) return Level.None;
        // The bang counts whatever the type is, so "chore!:" is Breaking.
        if (m.Groups["bang"].Success) return Level.Breaking;
        return m.Groups["type"].Value.ToLowerInvariant() switch
        {
            "feat" => Level.Feature,
            "fix" or "perf" => Level.Fix,
            _ => Level.None,
        };
    }

    /// <summary>
    /// Declaration order is the strength order that the comparison in ResolveAsync relies on.
    /// </summary>
    private enum Level
    {
        None,
        Fix,
        Feature,
        Breaking,
    }
}
