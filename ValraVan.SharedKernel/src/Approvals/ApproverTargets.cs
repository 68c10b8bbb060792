using System.Text.Json;

namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// Approver targets as a workflow <b>effect</b> can express them — the JSON-array text that travels
/// in an effect parameter named <c>approvers</c>, and the parse, validation and normalisation that
/// interpret it.
/// </summary>
public static class ApproverTargets
{
    /// <summary>
    /// The effect-parameter name.
    /// </summary>
    public const string ParameterName = "approvers";

    /// <summary>
    /// How long an approval request an authored effect raises stays answerable when no
    /// <c>validitySeconds</c> is given — 30 minutes.
    /// This is the default for a role- or group-addressed request; a request that NAMES a
    /// reviewer gets <see cref="DefaultTargetedValiditySeconds"/> instead.
    /// </summary>
    public const int DefaultValiditySeconds = 1800;

    /// <summary>
    /// The <c>validitySeconds</c> used when an authored effect addresses the request to a specific
    /// reviewer and names no window of its own. 7 days.
    /// </summary>
    /// <remarks>
    /// Why it is longer than <see cref="DefaultValiditySeconds"/>: a reviewer who is out of office
    /// picks a request up when they return, which over a weekend or a holiday is longer
    /// than half an hour. A role-addressed request can be answered by whoever is in the role; a
    /// targeted request has no such standby, so it would simply lapse.
    /// </remarks>
    public const int DefaultTargetedValiditySeconds = 604800;

    /// <summary>
    /// The effect-parameter name of the requester's-own-approval opt-in. <c>bool</c>, default
    /// <c>false</c>: ordinarily nobody may approve their own transition.
    /// </summary>
    public const string SelfApprovalParameterName = "selfApproval";

    /// <summary>
    /// Near-miss parameter name — likely misspellings of <c>approvers</c> or <c>selfApproval</c> on a
    /// definition save. See <see cref="ParameterProblems"/>.
    /// </summary>
    public const string MisspelledCode = "approvers-misspelled";

    /// <summary>
    /// Well-formed <c>approvers</c> value naming no target the engine can use — such an approval
    /// falls back to the requester. Separate from <see cref="MisspelledCode"/>: a wrong name is a
    /// much stronger signal.
    /// </summary>
    public const string UnusableCode = "approvers-unusable";

    /// <summary>
    /// <c>selfApproval</c> set without an <c>approvers</c> list. Loud rather than <c>"true"</c>
    /// accepted silently, because <c>selfApproval</c> without approvers governs nothing —
    /// without an approver list the requester decides on every path anyway.
    /// </summary>
    public const string SelfApprovalWithoutApproversCode = "self-approval-without-approvers";

    /// <summary>
    /// A substitution token <c>{{path}}</c> inside the <c>approvers</c> value. Effect parameters are
    /// expanded from the inbound event's own properties, so a templated value ties the
    /// <i>approver set</i> to data the workflow author does not own — and because the expansion is
    /// plain text into a JSON string, a crafted value can also add targets the author never wrote.
    /// </summary>
    public const string TemplatedCode = "approvers-templated";

    /// <summary>
    /// Parse an <c>approvers</c> value. <c>null</c> means the parameter was not written and yields
    /// <see cref="ApproverTargetParse.Absent"/>; any other value is
    /// <see cref="ApproverTargetParse.Present"/>, so the caller knows the authored list governs
    /// (typically replacing a card default) and `[]` is an answer.
    /// </summary>
    /// <remarks>
    /// Per the <see cref="ApproverTargetParse"/> contract, malformed input comes back as rejected
    /// lines and never as an exception; unknown token types are rejected the same way. A parameter
    /// reader that throws inside the dispatcher turns the effect into a runtime failure instead of a
    /// definition error.
    /// </remarks>
    public static ApproverTargetParse Parse(string authored)
    {
        // Null and blank are kept apart: null means the parameter was never written, while a blank
        // string was written and must surface as a rejected line.
        if (authored is null)
        {
            return ApproverTargetParse.Absent;
        }

        if (string.IsNullOrWhiteSpace(authored))
        {
            // A blank value is reported as present with no targets, so it cannot silently fall
            // back to a card default.
            return new ApproverTargetParse(
                Present: true,
                Targets: Array.Empty<ApproverTarget>(),
                Rejected: new[] { "the value is blank — write a JSON array such as [\"Role:reviewer\"], or omit the parameter" });
        }

        List<string> tokens;
        try
        {
            // System.Text.Json throws JsonException for non-array input or non-string elements
            // such as numbers or objects, so all of these end up in the catch below.
            tokens = JsonSerializer.Deserialize<List<string>>(authored);
        }
        catch (JsonException ex)
        {
            return new ApproverTargetParse(
                Present: true,
                Targets: Array.Empty<ApproverTarget>(),
                Rejected: new[] { "the value is not a JSON array of strings (" + ex.Message + ")" });
        }

        // The literal JSON text "null" deserializes without throwing and yields a null list, so it
        // needs its own check.
        if (tokens is null)
        {
            return new ApproverTargetParse(
                Present: true,
                Targets: Array.Empty<ApproverTarget>(),
                Rejected: new[] { "the value is not a JSON array of strings (it deserialized to null)" });
        }

        // Duplicates are dropped while first-seen order is kept; ApproverTarget is a record, so
        // Contains compares type and value.
        var targets = new List<ApproverTarget>(tokens.Count);
        var rejected = new List<string>();
        foreach (var token in tokens)
        {
            if (TryParseToken(token, out var target, out var reason))
            {
                // This runs after Group normalisation, so "Group:/ops" and "Group:ops" collapse
                // into one target.
                if (!targets.Contains(target))
                {
                    targets.Add(target);
                }
            }
            else
            {
                // Bad tokens are collected rather than aborting, so one malformed entry does not
                // hide the good ones or the other faults.
                rejected.Add($"'{token}' — {reason}");
            }
        }

        // Targets can be empty while Present is true, for example "[]" or only rejected tokens;
        // IsUsable is what tells the two cases apart.
        return new ApproverTargetParse(Present: true, Targets: targets, Rejected: rejected);
    }

    /// <summary>Serialise targets back to the canonical <c>approvers</c> text.</summary>
    public static string Encode(IEnumerable<ApproverTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Each target is written as Type:Value and then wrapped in a JSON array, so the output
        // parses back with Parse.
        return JsonSerializer.Serialize(targets.Select(t => t.ToString()).ToArray());
    }

    /// <summary>
    /// Near-miss and unusable approval-parameter issues, for the definition authoring seam.
    /// </summary>
    /// <remarks>
    /// Nothing validates plugin-op parameter names, so <c>"Apporvers"</c> saves cleanly and the
    /// approval engine never sees it — the approval falls back to whoever fired the transition.
    /// Reported rather than rejected: this is not certain enough an analysis to call a save an error.
    /// </remarks>
    public static IReadOnlyList<ApproverParameterProblem> ParameterProblems(
        IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var issues = new List<ApproverParameterProblem>();

        // Every key is checked, not only the known ones, because a misspelled key is exactly a key
        // the code does not expect.
        foreach (var key in parameters.Keys)
        {
            var expected = NearMissOf(key);
            if (expected is null)
            {
                continue;
            }

            issues.Add(new ApproverParameterProblem(
                MisspelledCode,
                $"parameter '{key}' is one edit away from '{expected}'. Nothing validates plugin-op parameter " +
                $"names, so a misspelling here is ignored at runtime and the approval falls back to whoever " +
                $"triggered the transition"));
        }

        // A templated approver list ties the approver set to data the workflow author does not own —
        // see TemplatedCode. Reported because the invariant the token breaks is exactly "the author
        // names who may approve".
        string authored = parameters.GetValueOrDefault(ParameterName);
        // The check is an ordinal substring test for "{{", so any value that contains the opener
        // is reported, even if it has no closing braces.
        if (authored is not null && authored.Contains("{{", StringComparison.Ordinal))
        {
            issues.Add(new ApproverParameterProblem(
                TemplatedCode,
                $"'{ParameterName}' contains a substitution token. Effect parameters are expanded from the inbound " +
                $"event's own properties, so a templated approver list hands the choice of who may approve to " +
                $"whoever authored that payload — and because the expansion is plain text into a JSON string, a " +
                $"crafted value can add targets the author never wrote. Name the approvers literally"));
        }

        // A missing approvers key gives null here, and Parse returns Absent for it, so the
        // unusable check is skipped and the self-approval check below can fire.
        var parsed = Parse(authored);
        // This covers "[]", a blank value, malformed JSON, and lists whose every token was
        // rejected.
        if (parsed.Present && !parsed.IsUsable)
        {
            issues.Add(new ApproverParameterProblem(
                UnusableCode,
                $"it declares {ParameterName} that cannot be used. " +
                (parsed.Rejected.Count > 0
                    ? "Rejected: " + string.Join("; ", parsed.Rejected)
                    : "It names no approver at all.") +
                " An approval with no usable target would fall back to the requester"));
        }

        // selfApproval with no approvers is loud rather than silently accepted: without an approver
        // list the requester decides on every path anyway, so the knob says nothing and a stray
        // "true" left over from an experiment would read as deliberate.
        if (parameters.ContainsKey(SelfApprovalParameterName) && !parsed.Present)
        {
            issues.Add(new ApproverParameterProblem(
                SelfApprovalWithoutApproversCode,
                $"it sets '{SelfApprovalParameterName}' but names no '{ParameterName}'. Without an " +
                $"approver list the requester decides anyway, so the knob governs nothing"));
        }

        return issues;
    }

    /// <summary>The approval parameter this is one edit away from, <c>null</c> if none — including an exact hit.</summary>
    private static string NearMissOf(string key)
    {
        foreach (var target in new[] { ParameterName, SelfApprovalParameterName })
        {
            // Exact match: not a near miss. Only a name ONE EDIT AWAY from one of our parameters is
            // reported, because THAT is the silent failure — "approvrs" parses as its own valid
            // parameter and the approval quietly falls back to whoever fired.
            if (string.Equals(key, target, StringComparison.Ordinal))
            {
                return null;
            }

            if (IsNearMiss(key, target))
            {
                return target;
            }
        }

        return null;
    }

    /// <summary>
    /// One edit (a substitution, insertion or deletion) taking <paramref name="candidate"/> to
    /// <paramref name="target"/>, compared case-insensitively.
    /// </summary>
    /// <remarks>
    /// Deliberately not a general edit-distance library: a definition's effect parameters are short
    /// ASCII tokens where one edit is the only difference that matters. A difference in case alone
    /// counts as a near miss — parameter names are read ordinally, so "Approvers" is not
    /// "approvers" to any consumer.
    /// </remarks>
    private static bool IsNearMiss(string candidate, string target)
    {
        // A length gap of two or more can never be a single edit, so the scan is skipped. For
        // example, "approver" (8) against "approvers" (9) goes on to the scan.
        if (Math.Abs(candidate.Length - target.Length) > 1)
        {
            return false;
        }

        // Same word in a different case: ignored at runtime, so reported.
        if (string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase))
        {
            // Case differences alone count as a near miss, because readers match the name
            // ordinally.
            return true;
        }

        // Swapping the words so the shorter one comes first lets a deletion from the candidate be
        // treated as an insertion into the target.
        var (shorter, longer) = candidate.Length <= target.Length
            ? (candidate, target)
            : (target, candidate);

        var sameLength = shorter.Length == longer.Length;
        int i = 0, j = 0, mismatches = 0;

        while (i < shorter.Length && j < longer.Length)
        {
            if (char.ToUpperInvariant(shorter[i]) == char.ToUpperInvariant(longer[j]))
            {
                i++;
                j++;
                continue;
            }

            // A second mismatch means two edits, so it fails straight away.
            if (++mismatches > 1)
            {
                return false;
            }

            if (sameLength)
            {
                // Substitution: one character stands for the other.
                i++;
                // This is only reached when the words have equal length; a difference in length
                // cannot be fixed by substitution.
                j++;
            }
            else
            {
                // Insertion into the shorter word: one extra character, then realign.
                j++;
            }
        }

        // Whatever remains unmatched at the tail must fit the one permitted edit.
        return mismatches + (longer.Length - j) <= 1;
    }

    /// <summary>
    /// Normalise a <c>Group:</c> value onto the seam's only group convention: NO LEADING SLASH.
    /// </summary>
    /// <remarks>
    /// Group references may be written with or without a leading slash; normalising here means two
    /// writings of one group cannot become two different approver sets. Null and empty pass through
    /// so validation can still name "a Group target with no value".
    /// </remarks>
    public static string NormalizeGroup(string value) =>
        string.IsNullOrEmpty(value) || value[0] != '/' ? value : value[1..];

    /// <summary>Target types an effect may name. <c>DocumentOwner</c> resolves from a
    /// document and a process effect has none.</summary>
    private static readonly ApproverTargetType[] Authorable =
        { ApproverTargetType.Role, ApproverTargetType.Group, ApproverTargetType.UserId };

    /// <summary>
    /// The method never throws on user text: every failure comes back through reason, which keeps
    /// Parse free of exceptions.
    /// </summary>
    private static bool TryParseToken(string token, out ApproverTarget target, out string reason)
    {
        // target stays null on every failure path.
        target = null;

        if (string.IsNullOrWhiteSpace(token))
        {
            reason = "the token is blank";
            return false;
        }

        // The split is at the first colon only, so "UserId:a:b" keeps "a:b" as its value.
        var separator = token.IndexOf(':', StringComparison.Ordinal);
        if (separator < 0)
        {
            reason = $"it names no target type — write it as 'Type:Value', e.g. 'Role:{token.Trim()}'";
            return false;
        }

        var typeText = token[..separator].Trim();
        var value = token[(separator + 1)..].Trim();

        // Type names match case-insensitively, so "role:x" is accepted, and it is written back in
        // canonical case through ToString.
        var match = Enum.GetNames<ApproverTargetType>().FirstOrDefault(
            n => string.Equals(n, typeText, StringComparison.OrdinalIgnoreCase));

        // The list of expected types shows only the authorable types, even though DocumentOwner
        // would be matched here.
        if (match is null)
        {
            reason = $"'{typeText}' is not an approver target type (expected one of: " +
                     $"{string.Join(", ", Authorable.Select(t => t.ToString()))})";
            return false;
        }

        // Enum.Parse cannot fail here, because match comes from Enum.GetNames.
        var type = Enum.Parse<ApproverTargetType>(match);
        if (!Authorable.Contains(type))
        {
            reason = $"'{match}' cannot be written on an effect: it resolves from a document, and a " +
                     $"process effect has none. Name the approver directly (Role:, Group: or UserId:).";
            return false;
        }

        // A Group target is normalised at the SEAM, not at each reader: a slashed Group:/... stored in
        // the definition would otherwise never match the slashless group set it is compared against.
        if (type == ApproverTargetType.Group)
        {
            value = NormalizeGroup(value);
        }

        // The empty check runs after normalisation, so "Group:/" is rejected as a group with no
        // value.
        if (string.IsNullOrEmpty(value))
        {
            reason = $"it names a {type} but no value";
            return false;
        }

        target = new ApproverTarget(type, value);
        reason = string.Empty;
        return true;
    }
}
