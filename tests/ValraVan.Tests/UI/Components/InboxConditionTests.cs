/*
 * Tests InboxCondition, which turns condition rows into expression text and parses such text back
 * into rows, returning null for text the rows cannot express. Fields supplies the known paths, and
 * overAggregates switches a field to its aggregate path.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Pages;

namespace ValraVan.Tests.UI.Components;

public class InboxConditionTests
{
    private static readonly UiInboxField[] Fields =
    [
        new("github", "source", "Source", "Choice", [], []),
        new("github", "content_type", "Type", "Choice", [], []),
        new("github", "pull_request.state", "PR state", "EnumIn", ["open", "closed"], ["github.pr"], AggregatePath: "pr_state"),
    ];

    private static InboxConditionRow Row(string path, string op, string value) => new() { Path = path, Operator = op, Value = value };

    [Fact]
    public void Rows_compose_to_expression_text_and_recover_unchanged()
    {
        // Each row exercises one rule: the embedded quote is escaped, an empty value is written as
        // null, !StartsWith becomes a negated method call, and a row with no path is left out.
        InboxConditionRow[] rows =
        [
            Row("source", "==", "git\"hub"),
            Row("pull_request.state", "!=", ""),
            Row("content_type", "!StartsWith", "webui."),
            Row("", "==", "ignored"),
        ];

        var text = InboxCondition.Compose(rows, Fields, overAggregates: false);
        var back = InboxCondition.Recover(text, Fields, overAggregates: false);

        Assert.Equal("source == \"git\\\"hub\" && pull_request.state != null && !content_type.StartsWith(\"webui.\")", text);
        // Recovery gives back exactly the first three rows; the pathless row is gone.
        Assert.Equal(rows[..3].Select(r => (r.Path, r.Operator, r.Value)), back!.Select(r => (r.Path, r.Operator, r.Value)));
    }

    [Fact]
    public void Over_aggregates_a_field_is_written_under_its_aggregate_path()
    {
        var text = InboxCondition.Compose([Row("pull_request.state", "==", "open")], Fields, overAggregates: true);

        Assert.Equal("pr_state == \"open\"", text);
        Assert.Equal("pull_request.state", Assert.Single(InboxCondition.Recover(text, Fields, true)!).Path);
        // Aggregate-path text only parses back when overAggregates matches the way it was written.
        Assert.Null(InboxCondition.Recover(text, Fields, overAggregates: false));
    }

    [Theory]
    [InlineData("source == \"a\" || source == \"b\"")]
    [InlineData("assignee == \"me\"")]
    [InlineData("!source.EndsWith(\"x\")")]
    public void Text_the_rows_cannot_say_is_left_hand_written(string expression) =>
        Assert.Null(InboxCondition.Recover(expression, Fields, overAggregates: false));

    [Fact]
    public void Stored_dimensions_become_conditions_except_those_kept_on_the_filter()
    {
        // Source and kind become equalities and the excluded prefix becomes a negated StartsWith.
        // The test expects status, content type and canonical tag to stay on the filter instead of
        // being composed.
        var (composed, kept) = InboxCondition.FromDimensions("github", "Process", "Open*", null, "ApprovalRequest", "Approver", ["webui.view"]);

        Assert.Equal("source == \"github\" && kind == \"Process\" && !content_type.StartsWith(\"webui.view\")", composed);
        Assert.Equal(["Status", "ContentType", "CanonicalTag"], kept);
    }
}
