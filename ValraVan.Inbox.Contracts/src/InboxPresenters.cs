/*
 * Turns a JSON payload into a view of chips, labelled lines and a clamped body, using a table of
 * declarative presenter specs built once by the static constructor. Present resolves a content
 * type through Find, which tries an exact case-insensitive lookup, then a timeline family prefix
 * that builds an event spec on demand, and otherwise falls back to Generic, which reads the
 * payload's top-level properties directly. Render applies a spec in three passes: chips in
 * declared order, then fields, then the first non-empty body path. Chips are filtered by
 * conditions and group precedence, draw their value from one source and look up a tone. Every path
 * read steps only through objects and yields null on any gap, so a missing fact removes its chip,
 * line or body instead of raising. The static fields are set only during type initialisation and
 * are only read afterwards.
 */
using System.Text.Json;

namespace ValraVan.Inbox.Contracts;

/// <summary>
/// The catalogue of built-in presenters: one record per content_type, plus the timeline
/// event family, plus the generic fallback. A presenter names which facts earn a chip,
/// which facts appear as plain lines, and where the body lives in <i>that</i> payload
/// shape; it never decides presentation mechanics or inspects a client.
///
/// Facts are read by declared path, never by traversing a subtree, so an upstream
/// schema drifting is invisible here rather than a breakage: a fact that has moved
/// simply stops rendering. The one value that is followed — a link — is offered only
/// for an absolute http(s) address.
///
/// A payload that omits optional sections renders with them absent rather than failing.
/// </summary>
public static class InboxPresenters
{
    /// <summary>
    /// The presenter version of the generic fallback, and of any content_type that
    /// resolves to no presenter.
    /// </summary>
    public const int GenericVersion = 2;

    /// <summary>Facts a generic payload surfaces before the rest are dropped.</summary>
    private const int GenericFieldLimit = 12;

    /// <summary>Upper bound on body text, in characters; a longer body is clamped.</summary>
    private const int BodyLimit = 16000;

    /// <summary>The timeline event types that each get a presenter of their own.</summary>
    private static readonly string[] TimelineEventTypes =
    {
        "github.push",
        "github.pr_comment",
        "github.issue_comment",
        "github.workflow_run",
        "github.check_suite",
        "github.issue",
        "github.issue.closed",
        "github.issue.labeled",
        "github.pull_request.closed",
        "github.pull_request.edited",
        "github.pull_request.labeled",
    };

    /// <summary>The built-in presenters.</summary>
    public static readonly IReadOnlyList<PresenterSpec> Specs;

    /// <summary>
    /// Case-insensitive lookup from content type to spec, filled from Specs in the static
    /// constructor, so each listed timeline type resolves here directly and never reaches the
    /// prefix scan in Find.
    /// </summary>
    private static readonly Dictionary<string, PresenterSpec> ByContentType;

    /// <summary>Prefixes of content_types that are read as a timeline event.</summary>
    private static readonly string[] TimelineEventFamilies;

    /// <summary>The spec of one timeline event, by its stored type.</summary>
    private static PresenterSpec TimelineEvent(string contentType) => new(
        contentType,
        5,
        new[]
        {
            new ChipSpec(new[] { "sender", "login" }, "accent", Prefix: "@", Group: "actor"),
            new ChipSpec(new[] { "user", "login" }, "accent", Prefix: "@", Group: "actor"),
            new ChipSpec(new[] { "pusher", "name" }, "accent", Prefix: "@", Group: "actor"),
            new ChipSpec(new[] { "action" }, Tone: "neutral", Group: "what"),
            new ChipSpec(new[] { "ref" }, "info", Group: "what"),
        },
        new[]
        {
            new FieldSpec("When", new[] { "created_at" }, FieldKind.Date),
            new FieldSpec("When", new[] { "head_commit", "timestamp" }, FieldKind.Date),
            new FieldSpec("Link", new[] { "html_url" }, UrlPath: new[] { "html_url" }),
            new FieldSpec("Link", new[] { "compare" }, UrlPath: new[] { "compare" }),
        },
        new[]
        {
            new[] { "body" },
            new[] { "comment", "body" },
            new[] { "review", "body" },
            new[] { "head_commit", "message" },
            new[] { "release", "body" },
            new[] { "issue", "body" },
            new[] { "pull_request", "body" },
            new[] { "worklog", "comment" },
            new[] { "event", "text" },
            new[] { "data", "body" },
        });

    /// <summary>The spec for a content_type, or null when it is unknown.</summary>
    public static PresenterSpec? Find(string? contentType)
    {
        // A null content type resolves to no spec, which Present turns into the generic view and
        // VersionFor into GenericVersion.
        if (contentType is null) return null;
        // Exact match comes first and ignores case, so "GitHub.Aggregate.PR" finds the same spec
        // as "github.aggregate.pr".
        if (ByContentType.TryGetValue(contentType, out var direct)) return direct;

        // Otherwise any family prefix, compared ignoring case, yields a timeline spec stamped with
        // the caller's own content type; "github.pull_request.opened" matches the
        // "github.pull_request." family. Such a spec is built afresh on each call rather than
        // cached.
        return TimelineEventFamilies.Any(f => contentType.StartsWith(f, StringComparison.OrdinalIgnoreCase))
            ? TimelineEvent(contentType)
            : null;
    }

    /// <summary>The presenter version a content_type resolves to; generic for unknown.</summary>
    public static int VersionFor(string? contentType) =>
        Find(contentType)?.Version ?? GenericVersion;

    /// <summary>
    /// Builds the view for one payload. Use this from producing code: the version is
    /// stamped, and an unknown content_type lands on the generic view rather than
    /// unreadable JSON.
    /// </summary>
    public static PresentedView Present(
        string? contentType,
        JsonElement content,
        IReadOnlyList<string>? tags = null)
    {
        var spec = Find(contentType);
        // A null content type is labelled "generic" in the fallback view, so the view always
        // carries a non-null type.
        return spec is not null ? Render(spec, content, tags) : Generic(contentType ?? "generic", content);
    }

    /// <summary>Reads one payload through one spec.</summary>
    public static PresentedView Render(
        PresenterSpec spec,
        JsonElement content,
        IReadOnlyList<string>? tags = null)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Capacity is the spec's chip count, the most this loop can emit.
        var chips = new List<PresentedChip>(spec.Chips.Count);
        // Group names already claimed by an emitted chip; within a group only the first chip that
        // produces a value appears, so spec order sets precedence.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chip in spec.Chips)
        {
            // Example for the pull request spec: merged true emits "merged" and claims "state", so
            // the draft and state chips are skipped; with merged and draft both false, the state
            // chip shows the raw state.
            if (chip.Group is { } group && taken.Contains(group)) continue;
            // Conditions are checked before any value is read, and a failing condition does not
            // claim the group, so a later chip in the same group still gets its turn.
            if (!Holds(content, chip.When)) continue;

            string? value;
            // Value sources are tried in a fixed order: a template wins over a tag prefix, which
            // wins over the path or literal.
            if (chip.Template is { } template)
            {
                value = Compose(content, template);
            }
            else if (chip.TagPrefix is { } prefix)
            {
                // Tag-sourced chips read the caller's tags, not the payload, so rendering without
                // tags drops them.
                value = Tag(tags, prefix);
            }
            else
            {
                // An empty path means a fixed label such as "merged"; an empty path with a null
                // literal yields no chip.
                value = chip.Path.Length == 0 ? chip.Literal : Scalar(content, chip.Path);
            }

            // A missing value drops the chip and leaves its group unclaimed, so the next candidate
            // for that group, such as user.login after a missing sender.login, is tried.
            if (value is null) continue;

            if (chip.Group is { } name) taken.Add(name);

            // The tone is looked up with the value before its prefix is added, ignoring case as
            // the Tones maps do; a value absent from the map keeps the chip's default tone, so
            // "Closed" under IssueState reads neutral.
            var tone = chip.ToneWhen is not null && chip.ToneWhen.TryGetValue(value, out var resolved)
                ? resolved
                : chip.Tone;
            // A null prefix concatenates as empty, so the chip text is the bare value; with "@" a
            // login "octo" becomes "@octo".
            chips.Add(new PresentedChip(chip.Prefix + value, tone));
        }

        var fields = new List<PresentedField>(spec.Fields.Count);
        // Fields have no grouping, so two lines with the same label, such as the two "When" lines
        // of a timeline event, both appear when both paths are present.
        foreach (var field in spec.Fields)
        {
            var value = Value(content, field);
            if (value is not null)
            {
                // The link is read from its own path and vetted by SafeUrl; a link that fails
                // leaves the line in place without one, while an empty value removes the line even
                // when a link exists.
                fields.Add(new PresentedField(
                    field.Label,
                    value,
                    field.UrlPath is null ? null : SafeUrl(Scalar(content, field.UrlPath))));
            }
        }

        // Body paths are tried in order and the first non-empty one wins.
        var body = Body(content, spec.BodyPaths);
        // The last argument is the unclamped length, so a 20000-character body arrives as 16000
        // characters alongside 20000, letting a reader tell it was cut; it is null when there is
        // no body.
        return new PresentedView(spec.ContentType, spec.Version, chips, fields, Clamp(body), body?.Length);
    }

    /// <summary>
    /// The fallback view: the first string named body, description, text or message
    /// becomes the body; every other non-empty scalar field, in payload order, up to
    /// twelve, becomes a line.
    /// </summary>
    private static PresentedView Generic(string contentType, JsonElement content)
    {
        // Arrays, scalars and null payloads have no named properties to read, so they get an empty
        // view with the generic version.
        if (content.ValueKind != JsonValueKind.Object) return PresentedView.Empty(contentType, GenericVersion);

        var fields = new List<PresentedField>();
        string? body = null;
        // Properties are taken in payload order, which fixes both which body-like key wins and
        // which twelve lines survive.
        foreach (var property in content.EnumerateObject())
        {
            // Only the first string under one of the four names becomes the body; a later one, or
            // one whose value is a number or object, falls through to be a line like any other
            // property.
            if (body is null
                && property.Value.ValueKind == JsonValueKind.String
                && property.Name is "body" or "description" or "text" or "message")
            {
                // An empty string still fills the slot, so later body-like keys become lines and
                // the view carries an empty body of length 0.
                body = property.Value.GetString();
            }
            else if (fields.Count < GenericFieldLimit)
            {
                // Display returns null for objects, arrays, null and empty strings, and such
                // properties do not count toward the limit. Once twelve lines exist further
                // properties are skipped, but a body-like key arriving later can still become the
                // body because its test comes first.
                var display = Display(property.Value);
                // Keys are humanised, so "open_issues_count" becomes "Open issues count".
                if (display is not null) fields.Add(new PresentedField(Humanise(property.Name), display));
            }
        }

        // No chips: without a spec nothing says which facts deserve one.
        return new PresentedView(contentType, GenericVersion, Array.Empty<PresentedChip>(), fields, Clamp(body), body?.Length);
    }

    /// <summary>
    /// Whether every condition holds. Unlike <see cref="Scalar"/>, the value is compared
    /// as the payload states it: a boolean reads as true or false, and a numeral is its
    /// own text.
    /// </summary>
    private static bool Holds(JsonElement content, IReadOnlyList<ConditionSpec>? conditions)
    {
        // No conditions means the chip is unconditional.
        if (conditions is null || conditions.Count == 0) return true;

        foreach (var condition in conditions)
        {
            // Conditions are joined by AND and checked in order, stopping at the first that fails.
            var value = Comparable(content, condition.Path);
            // A missing path or non-scalar value never matches; comparison ignores case, so a
            // string "True" also matches "true".
            var matches = value is not null
                && string.Equals(value, condition.EqualTo, StringComparison.OrdinalIgnoreCase);
            // Negate inverts the test: a plain condition fails on no match, a negated one fails on
            // a match, so a negated condition holds when its path is absent. For the conflicts
            // chip, mergeable "false" and state "open" must both match; a JSON null for mergeable
            // reads as no match and drops the chip.
            if (matches == condition.Negate) return false;
        }

        return true;
    }

    /// <summary>
    /// Same walk as Scalar, but booleans read "true" or "false" rather than "yes" or "no" and an
    /// empty string stays empty, so conditions compare against the payload's literal spelling.
    /// </summary>
    private static string? Comparable(JsonElement root, string[] path)
    {
        var node = root;
        foreach (var segment in path)
        {
            // Stepping into anything other than an object, or a missing key, ends the walk with
            // null.
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out var next))
                return null;

            node = next;
        }

        // Numbers keep their raw JSON text: priority 1 reads "1" and matches the condition "1",
        // while 1.0 reads "1.0" and does not.
        return node.ValueKind switch
        {
            JsonValueKind.String => node.GetString(),
            JsonValueKind.Number => node.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// Joins scalar slots into a sentence, or null when any slot asks into a subtree
    /// or the payload does not carry it — a half-built sentence reads as a bug, so the
    /// chip is dropped instead, exactly as for a missing path.
    /// </summary>
    private static string? Compose(JsonElement content, string template)
    {
        // Capacity starts at the template length as an estimate; slot values may make the result
        // longer or shorter.
        var result = new System.Text.StringBuilder(template.Length);
        var index = 0;
        // Each pass copies text up to the next "{", resolves the slot up to the next "}", and
        // resumes just after it.
        while (index < template.Length)
        {
            var open = template.IndexOf('{', index);
            if (open < 0)
            {
                result.Append(template, index, template.Length - index);
                break;
            }

            // The closing brace is sought from the opening one, so "{a{b}" reads its slot name as
            // "a{b".
            var close = template.IndexOf('}', open);
            if (close < 0)
            {
                // No closing brace: the rest of the template is text, not a slot.
                result.Append(template, index, template.Length - index);
                break;
            }

            // Literal text before a slot is copied only after its closing brace is confirmed, so
            // an unclosed "{" leaves the whole tail as plain text.
            result.Append(template, index, open - index);
            // Dots split the slot into a path and empty segments are dropped, so "{head..ref}"
            // reads head.ref and "{}" reads the payload root, which for an object is not scalar
            // and drops the chip.
            var path = template[(open + 1)..close].Split('.', StringSplitOptions.RemoveEmptyEntries);
            var value = Scalar(content, path);
            // Any unresolved slot aborts the sentence: with head.ref "feature" and base.ref "main"
            // the pull request template gives "feature → main", but without base.ref the chip
            // disappears.
            if (value is null) return null;

            result.Append(value);
            index = close + 1;
        }

        return result.ToString();
    }

    /// <summary>
    /// The first tag that starts with a prefix, without it, or null when none of them
    /// carries one.
    /// </summary>
    private static string? Tag(IReadOnlyList<string>? tags, string prefix)
    {
        // Without tags, tag-sourced chips never appear.
        if (tags is null) return null;

        foreach (var tag in tags)
        {
            // Ordinal, case-sensitive match scanned in tag order; "state:success" yields
            // "success", while a bare "state:" with nothing after it is skipped so the chip never
            // shows an empty value.
            if (tag.StartsWith(prefix, StringComparison.Ordinal) && tag.Length > prefix.Length)
                return tag[prefix.Length..];
        }

        return null;
    }

    /// <summary>The link, or null unless it is an absolute https or http address.</summary>
    private static string? SafeUrl(string? candidate) =>
        Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? candidate
            : null;

    /// <summary>The first non-empty scalar among the body paths, or null.</summary>
    private static string? Body(JsonElement content, string[][]? paths)
    {
        // A spec without body paths yields no body.
        if (paths is null) return null;

        foreach (var path in paths)
        {
            var value = Scalar(content, path);
            // The first path that resolves wins, so for a timeline event a top-level body beats
            // comment.body.
            if (value is { Length: > 0 }) return value;
        }

        return null;
    }

    /// <summary>
    /// The value at a path as display text, or null when a step is missing or the
    /// value is not scalar.
    /// </summary>
    private static string? Scalar(JsonElement root, string[] path)
    {
        var node = root;
        foreach (var segment in path)
        {
            // The path steps only through objects; an array or scalar along the way, or a missing
            // key, yields null, so a moved fact stops rendering rather than throwing.
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out var next))
                return null;

            node = next;
        }

        // An empty path reads the root itself.
        return Display(node);
    }

    /// <summary>
    /// One declared slot reduced to text, or null when it is absent or empty: the
    /// labelled forms only ever appear beside stated facts, so an absent slot must not
    /// strand a bare "Last push" with no value.
    /// </summary>
    private static string? Value(JsonElement root, FieldSpec field) => field.Kind switch
    {
        FieldKind.List => List(root, field),
        FieldKind.Date => Scalar(root, field.Path) is { } date ? Date(date) : null,
        _ => Scalar(root, field.Path) is { } scalar ? field.Prefix + scalar : null,
    };

    /// <summary>
    /// Reads an array at the field's path and joins its items with ", "; each item is the element
    /// itself, or its named child when ChildPath is set, passed through Display and given the
    /// field's prefix.
    /// </summary>
    private static string? List(JsonElement root, FieldSpec field)
    {
        var node = root;
        foreach (var segment in field.Path)
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out var next))
                return null;

            node = next;
        }

        // A scalar or object where an array is expected gives no line.
        if (node.ValueKind != JsonValueKind.Array) return null;

        var items = new List<string>();
        foreach (var element in node.EnumerateArray())
        {
            string? value = null;
            if (field.ChildPath is null)
            {
                // Without a child name the elements are read as scalars, as for lists of plain
                // addresses; objects and arrays among them are skipped.
                value = Display(element);
            }
            else if (element.ValueKind == JsonValueKind.Object
                     && element.TryGetProperty(field.ChildPath, out var child))
            {
                // With a child name, elements that are not objects or lack the child are skipped:
                // assignees [{"login":"a"},{"login":"b"}] with prefix "@" give "@a, @b".
                value = Display(child);
            }

            if (value is not null) items.Add(field.Prefix + value);
        }

        // An array with nothing displayable, including an empty one, gives null, so no label
        // stands without a value.
        return items.Count == 0 ? null : string.Join(", ", items);
    }

    /// <summary>One scalar as display text, or null when it is not scalar.</summary>
    private static string? Display(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() is { Length: > 0 } text ? text : null,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "yes",
        JsonValueKind.False => "no",
        _ => null,
    };

    /// <summary>
    /// A provider date as a UTC line. Falls back to the payload's own string when it
    /// does not parse.
    /// </summary>
    private static string Date(string raw) => DateTimeOffset.TryParse(
        raw,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
        out var when)
        ? when.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture)
        : raw;

    /// <summary>
    /// Clamps a body to <see cref="BodyLimit"/> characters. Where the cut would split a
    /// surrogate pair, one unit short is taken instead, so the copy ends in valid UTF-16.
    /// </summary>
    private static string? Clamp(string? body)
    {
        // Null passes through, and a body of exactly BodyLimit characters is kept whole.
        if (body is null || body.Length <= BodyLimit) return body;

        var cut = BodyLimit;
        // If the last kept unit is a high surrogate, its low partner sits just past the cut, so
        // the high one is dropped too and the copy is 15999 characters.
        if (char.IsHighSurrogate(body[cut - 1])) cut--;

        return body[..cut];
    }

    /// <summary>
    /// Turns a payload key into a line label by making underscores and hyphens spaces and
    /// upper-casing the first character; the rest keeps its case, so "createdAt" becomes
    /// "CreatedAt".
    /// </summary>
    private static string Humanise(string key)
    {
        var spaced = key.Replace('_', ' ').Replace('-', ' ');
        // An empty key is returned as is, which also keeps the first-character index in range.
        return spaced.Length == 0
            ? key
            : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }

    /// <summary>
    /// Runs once before any member is used; field initialisers such as TimelineEventTypes have
    /// already run, which the timeline step below relies on.
    /// </summary>
    static InboxPresenters()
    {
        // Spec order here becomes Specs order. These content types and those in TimelineEventTypes
        // must be distinct ignoring case, because the dictionary build throws on a duplicate key
        // and the class would then fail to initialise.
        var specs = new List<PresenterSpec>
        {
            new(
                "github.aggregate.repo", 5,
                new[]
                {
                    new ChipSpec(new[] { "language" }, "info"),
                    new ChipSpec(Array.Empty<string>(), "warning", Literal: "private", When: new[] { new ConditionSpec(new[] { "private" }, "true") }),
                    new ChipSpec(Array.Empty<string>(), "neutral", Literal: "archived", When: new[] { new ConditionSpec(new[] { "archived" }, "true") }),
                },
                new[]
                {
                    new FieldSpec("Open pull requests", new[] { "openPullRequestCount" }, FieldKind.Scalar, UrlPath: new[] { "openPullRequestsUrl" }),
                    new FieldSpec("Open issues", new[] { "openIssueCount" }, FieldKind.Scalar, UrlPath: new[] { "openIssuesUrl" }),
                    new FieldSpec("Awaiting review", new[] { "openPullRequests" }, FieldKind.List, "title"),
                    new FieldSpec("Open issues and PRs (GitHub total)", new[] { "open_issues_count" }),
                    new FieldSpec("Default branch", new[] { "default_branch" }),
                    new FieldSpec("Last push", new[] { "pushed_at" }, FieldKind.Date),
                },
                new[] { new[] { "description" } }),

            new(
                "github.aggregate.issue", 4,
                new[]
                {
                    new ChipSpec(new[] { "number" }, "accent", Prefix: "#"),
                    new ChipSpec(new[] { "state" }, "neutral", ToneWhen: Tones.IssueState),
                    new ChipSpec(new[] { "user", "login" }, "neutral", Prefix: "@"),
                    new ChipSpec(new[] { "milestone", "title" }, "info"),
                },
                new[]
                {
                    new FieldSpec("Assignees", new[] { "assignees" }, FieldKind.List, "login", "@"),
                    new FieldSpec("Labels", new[] { "labels" }, FieldKind.List, "name"),
                    new FieldSpec("Comments", new[] { "comments" }),
                    new FieldSpec("Created", new[] { "created_at" }, FieldKind.Date),
                    new FieldSpec("Updated", new[] { "updated_at" }, FieldKind.Date),
                    new FieldSpec("Closed", new[] { "closed_at" }, FieldKind.Date),
                },
                new[] { new[] { "body" } }),

            new(
                "github.aggregate.pr", 4,
                new[]
                {
                    new ChipSpec(new[] { "number" }, "accent", Prefix: "#"),
                    new ChipSpec(Array.Empty<string>(), "positive", Literal: "merged", When: new[] { new ConditionSpec(new[] { "merged" }, "true") }, Group: "state"),
                    new ChipSpec(Array.Empty<string>(), "neutral", Literal: "draft", When: new[] { new ConditionSpec(new[] { "draft" }, "true") }, Group: "state"),
                    new ChipSpec(new[] { "state" }, "neutral", ToneWhen: Tones.IssueState, Group: "state"),
                    new ChipSpec(new[] { "user", "login" }, "neutral", Prefix: "@"),
                    new ChipSpec(Array.Empty<string>(), "info", Template: "{head.ref} → {base.ref}"),
                    new ChipSpec(
                        Array.Empty<string>(),
                        "negative",
                        Literal: "conflicts",
                        When: new[] { new ConditionSpec(new[] { "mergeable" }, "false"), new ConditionSpec(new[] { "state" }, "open") }),
                    new ChipSpec(new[] { "milestone", "title" }, "info"),
                },
                new[]
                {
                    new FieldSpec("Into", new[] { "base", "ref" }),
                    new FieldSpec("Files changed", new[] { "changed_files" }),
                    new FieldSpec("Additions", new[] { "additions" }),
                    new FieldSpec("Deletions", new[] { "deletions" }),
                    new FieldSpec("Commits", new[] { "commits" }),
                    new FieldSpec("Comments", new[] { "comments" }),
                    new FieldSpec("Labels", new[] { "labels" }, FieldKind.List, "name"),
                    new FieldSpec("Created", new[] { "created_at" }, FieldKind.Date),
                    new FieldSpec("Updated", new[] { "updated_at" }, FieldKind.Date),
                },
                new[] { new[] { "body" } }),

            new(
                "github.aggregate.release", 3,
                new[] { new ChipSpec(new[] { "tag_name" }, "accent"), new ChipSpec(new[] { "author", "login" }, "neutral", Prefix: "@") },
                new[]
                {
                    new FieldSpec("Pre-release", new[] { "prerelease" }),
                    new FieldSpec("Published", new[] { "published_at" }, FieldKind.Date),
                },
                new[] { new[] { "body" } }),

            new(
                "jira.aggregate.issue", 4,
                new[]
                {
                    new ChipSpec(new[] { "key" }, "accent"),
                    new ChipSpec(new[] { "fields", "issuetype", "name" }, "neutral"),
                    new ChipSpec(new[] { "fields", "status", "name" }, "neutral", ToneWhen: Tones.WorkItemStatus),
                    new ChipSpec(new[] { "fields", "priority", "name" }, "neutral", ToneWhen: Tones.WorkItemPriority),
                    new ChipSpec(new[] { "fields", "resolution", "name" }, "positive"),
                },
                new[]
                {
                    new FieldSpec("Project", new[] { "fields", "project", "name" }),
                    new FieldSpec("Assignee", new[] { "fields", "assignee", "displayName" }),
                    new FieldSpec("Reporter", new[] { "fields", "reporter", "displayName" }),
                    new FieldSpec("Resolution", new[] { "fields", "resolution", "name" }),
                    new FieldSpec("Due", new[] { "fields", "duedate" }, FieldKind.Date),
                    new FieldSpec("Created", new[] { "fields", "created" }, FieldKind.Date),
                    new FieldSpec("Updated", new[] { "fields", "updated" }, FieldKind.Date),
                },
                new[] { new[] { "fields", "description" } }),

            new(
                "linear.aggregate.issue", 4,
                new[]
                {
                    new ChipSpec(new[] { "identifier" }, "accent"),
                    new ChipSpec(new[] { "team", "key" }, "neutral"),
                    new ChipSpec(new[] { "state", "name" }, "neutral", ToneWhen: Tones.WorkItemStatus),
                    new ChipSpec(new[] { "assignee", "name" }, "neutral", Prefix: "@"),
                    new ChipSpec(new[] { "priorityLabel" }, "negative", When: new[] { new ConditionSpec(new[] { "priority" }, "1") }, Group: "priority"),
                    new ChipSpec(new[] { "priorityLabel" }, "negative", When: new[] { new ConditionSpec(new[] { "priority" }, "2") }, Group: "priority"),
                    new ChipSpec(new[] { "priorityLabel" }, "info", Group: "priority"),
                },
                new[]
                {
                    new FieldSpec("Team", new[] { "team", "name" }),
                    new FieldSpec("Project", new[] { "project", "name" }),
                    new FieldSpec("Cycle", new[] { "cycle", "name" }),
                    new FieldSpec("Creator", new[] { "creator", "name" }),
                    new FieldSpec("Estimate", new[] { "estimate" }),
                    new FieldSpec("Due", new[] { "dueDate" }, FieldKind.Date),
                    new FieldSpec("Labels", new[] { "labels" }, FieldKind.List, "name"),
                    new FieldSpec("Created", new[] { "createdAt" }, FieldKind.Date),
                    new FieldSpec("Updated", new[] { "updatedAt" }, FieldKind.Date),
                    new FieldSpec("Completed", new[] { "completedAt" }, FieldKind.Date),
                },
                new[] { new[] { "description" } }),

            new(
                "github.aggregate.push", 3,
                new[] { new ChipSpec(Array.Empty<string>(), "accent", Literal: "push") },
                Array.Empty<FieldSpec>()),

            new(
                "github.aggregate.deployment", 3,
                new[]
                {
                    new ChipSpec(Array.Empty<string>(), "accent", Literal: "deployment"),
                    new ChipSpec(Array.Empty<string>(), "neutral", ToneWhen: Tones.IssueState, TagPrefix: "state:"),
                    new ChipSpec(Array.Empty<string>(), "info", TagPrefix: "environment:"),
                },
                Array.Empty<FieldSpec>()),

            new(
                "heartbeat.aggregate.health", 3,
                new[]
                {
                    new ChipSpec(Array.Empty<string>(), "accent", Literal: "health"),
                    new ChipSpec(Array.Empty<string>(), "neutral", ToneWhen: Tones.HealthTier, TagPrefix: "tier:"),
                    new ChipSpec(Array.Empty<string>(), "neutral", TagPrefix: "urgency:"),
                },
                Array.Empty<FieldSpec>()),

            new(
                "heartbeat.aggregate.escalation", 3,
                new[]
                {
                    new ChipSpec(Array.Empty<string>(), "negative", Literal: "escalation"),
                    new ChipSpec(new[] { "source" }, "info"),
                    new ChipSpec(Array.Empty<string>(), "neutral", ToneWhen: Tones.HealthTier, TagPrefix: "urgency:"),
                },
                new[]
                {
                    new FieldSpec("Event", new[] { "eventType" }),
                    new FieldSpec("About", new[] { "entityTitle" }),
                    new FieldSpec("Thread", new[] { "entityKey" }),
                    new FieldSpec("Why", new[] { "reason" }),
                }),

            new(
                "slack.aggregate.thread", 3,
                new[]
                {
                    new ChipSpec(Array.Empty<string>(), "accent", Literal: "thread"),
                    new ChipSpec(new[] { "channel" }, "info"),
                },
                new[] { new FieldSpec("Channel", new[] { "channel" }) }),

            new(
                "mail.message_received", 3,
                new[]
                {
                    new ChipSpec(new[] { "from", "emailAddress", "name" }, "accent"),
                    new ChipSpec(new[] { "from", "emailAddress", "address" }, "neutral"),
                },
                new[] { new FieldSpec("Received", new[] { "receivedDateTime" }, FieldKind.Date) },
                new[] { new[] { "bodyPreview" } }),

            new(
                "mail.aggregate.conversation", 6,
                new[]
                {
                    new ChipSpec(new[] { "mailbox" }, "info"),
                    new ChipSpec(new[] { "latestFrom" }, "accent", Group: "who"),
                    new ChipSpec(new[] { "startedBy" }, "accent", Group: "who"),
                },
                new[]
                {
                    new FieldSpec("Participants", new[] { "participants" }, FieldKind.List),
                    new FieldSpec("Messages", new[] { "messageCount" }),
                    new FieldSpec("Latest", new[] { "latestAt" }, FieldKind.Date),
                    new FieldSpec("Started", new[] { "startedAt" }, FieldKind.Date),
                },
                new[] { new[] { "latestBody" }, new[] { "preview" } }),

            new(
                "mail.message.addressed", 3,
                new[]
                {
                    new ChipSpec(new[] { "fromName" }, "accent"),
                    new ChipSpec(new[] { "from" }, "neutral"),
                    new ChipSpec(new[] { "mailbox" }, "info"),
                },
                new[]
                {
                    new FieldSpec("To", new[] { "to" }, FieldKind.List),
                    new FieldSpec("Cc", new[] { "cc" }, FieldKind.List),
                    new FieldSpec("Received", new[] { "receivedAt" }, FieldKind.Date),
                },
                new[] { new[] { "body" } }),

            new(
                "mail.message.copied", 3,
                new[]
                {
                    new ChipSpec(new[] { "fromName" }, "accent"),
                    new ChipSpec(new[] { "from" }, "neutral"),
                    new ChipSpec(Array.Empty<string>(), "neutral", Literal: "copied"),
                    new ChipSpec(new[] { "mailbox" }, "info"),
                },
                new[]
                {
                    new FieldSpec("To", new[] { "to" }, FieldKind.List),
                    new FieldSpec("Cc", new[] { "cc" }, FieldKind.List),
                    new FieldSpec("Received", new[] { "receivedAt" }, FieldKind.Date),
                },
                new[] { new[] { "body" } }),
        };

        // Each listed timeline type gets a stored spec, so Find returns it from the dictionary;
        // other event types reach a spec only through the family prefixes.
        specs.AddRange(TimelineEventTypes.Select(TimelineEvent));

        // Specs is a new collection holding the local list's specs in order, the listed content
        // types first and the timeline types after them.
        Specs = [.. specs];
        // Case-insensitive to agree with Find, which also compares family prefixes ignoring case.
        ByContentType = Specs.ToDictionary(s => s.ContentType, StringComparer.OrdinalIgnoreCase);
        // Prefixes ending in "." accept any subtype, while bare ones match any name that starts
        // with them. Several families, such as "github.pr_review", have no stored spec and are
        // served only by the prefix scan.
        TimelineEventFamilies = new[]
        {
            "github.pull_request.",
            "github.issue.",
            "github.issue_comment",
            "github.pr_comment",
            "github.pr_review",
            "github.push",
            "github.release",
            "github.workflow_run",
            "github.check_suite",
            "github.deployment_status",
            "jira.event.",
            "slack.message",
            "linear.comment",
        };
    }

    /// <summary>Tones by value, for chips whose tone follows what they show.</summary>
    private static class Tones
    {
        /// <summary>
        /// Shared by the issue and pull request state chips and the deployment state tag; an
        /// unlisted state keeps the chip's own tone.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> IssueState = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["open"] = "positive",
            ["closed"] = "neutral",
            ["merged"] = "positive",
            ["success"] = "positive",
            ["failure"] = "negative",
            ["error"] = "negative",
            ["cancelled"] = "neutral",
        };

        /// <summary>
        /// Status names for both work-item specs; "In Progress" matches "in progress", while a
        /// status outside the map stays neutral.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> WorkItemStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["in progress"] = "info",
            ["in review"] = "info",
            ["done"] = "positive",
            ["completed"] = "positive",
            ["closed"] = "positive",
            ["resolved"] = "positive",
            ["blocked"] = "negative",
            ["backlog"] = "warning",
            ["todo"] = "warning",
            ["triage"] = "warning",
        };

        /// <summary>
        /// Only the higher priorities are coloured; "Low" is absent and keeps the neutral default.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> WorkItemPriority = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["highest"] = "negative",
            ["blocker"] = "negative",
            ["critical"] = "negative",
            ["urgent"] = "negative",
            ["high"] = "warning",
            ["medium"] = "info",
        };

        /// <summary>
        /// Used for both the tier tag and the escalation urgency tag, so urgency values are read
        /// with the tier vocabulary.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> HealthTier = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["green"] = "positive",
            ["healthy"] = "positive",
            ["amber"] = "info",
            ["degraded"] = "info",
            ["red"] = "negative",
            ["down"] = "negative",
        };
    }
}
