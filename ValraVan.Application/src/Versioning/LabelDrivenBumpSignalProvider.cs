/*
 * Turns a pull request's labels into a version rule. Each non-blank label is trimmed, lowercased
 * and mapped to a level, and the highest level across all labels picks the rule. 'Highest' follows
 * the member order of LabelLevel, so the labels 'bug' and 'enhancement' together give the
 * 'label:minor' rule. When there are no labels, or none are recognized, the result is null.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>label-driven</c> <see cref="IBumpSignalProvider"/>. Classifies the PR's labels —
/// <c>breaking</c>/<c>breaking-change</c>/<c>semver-major</c>/<c>major</c> → <c>minor</c> (as a
/// <c>label:breaking</c> rule), <c>minor</c>/<c>feature</c>/<c>enhancement</c> → <c>minor</c>,
/// <c>patch</c>/<c>bug</c>/<c>fix</c>/<c>bugfix</c> → <c>patch</c>; the strongest label wins.
/// No labels (or none recognized) → <c>null</c>.
/// </summary>
public sealed class LabelDrivenBumpSignalProvider : IBumpSignalProvider
{
    /// <inheritdoc />
    public string Mode => "label-driven";

    /// <inheritdoc />
    public Task<VersionRule?> ResolveAsync(VersionBumpContext context, CancellationToken ct = default)
    {
        IReadOnlyList<string>? labels = context.PullRequestLabels;
        if (labels is null || labels.Count == 0)
        {
            return Task.FromResult<VersionRule?>(null);
        }

        // Starting at None means that a list of only unrecognized or blank labels stays at None,
        // which ToRule turns into null.
        LabelLevel worst = LabelLevel.None;
        foreach (string label in labels)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            LabelLevel level = Classify(label.Trim());
            // Duplicate or weaker labels never lower the level, so the order of the labels does
            // not matter.
            if (level > worst)
            {
                worst = level;
            }
        }

        return Task.FromResult(ToRule(worst));
    }

    private static LabelLevel Classify(string label) => label.ToLowerInvariant() switch
    {
        "breaking" or "breaking-change" or "semver-major" or "major" => LabelLevel.Breaking,
        "minor" or "feature" or "enhancement" => LabelLevel.Minor,
        "patch" or "bug" or "fix" or "bugfix" => LabelLevel.Patch,
        _ => LabelLevel.None,
    };

    /// <summary>
    /// Breaking and Minor both produce the bump level 'minor' and differ only in the rule name;
    /// every rule here has a null third argument and LineSpawn false.
    /// </summary>
    private static VersionRule? ToRule(LabelLevel level) => level switch
    {
        LabelLevel.Minor => new VersionRule("label:minor", "minor", null, LineSpawn: false),
        // breaking still bumps the MINOR line
        LabelLevel.Breaking => new VersionRule("label:breaking", "minor", null, LineSpawn: false),
        LabelLevel.Patch => new VersionRule("label:patch", "patch", null, LineSpawn: false),
        _ => null,
    };

    /// <summary>
    /// The member order matters: ResolveAsync compares levels with '&gt;', so reordering these
    /// members would change which label wins.
    /// </summary>
    private enum LabelLevel
    {
        None, // no recognized label
        Patch,
        Minor,
        Breaking,
    }
}
