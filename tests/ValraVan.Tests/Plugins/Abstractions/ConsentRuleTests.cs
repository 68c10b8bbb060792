/*
 * Pins how a ConsentRule matches a plugin, capability and operation, how it reports specificity
 * and expiry, and how operation strings map to and from PluginOperation values and compare against
 * category patterns.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Operations;

namespace ValraVan.Tests.Plugins.Abstractions;

public class ConsentRuleTests
{
    [Fact]
    public void Null_selectors_match_anything_and_set_selectors_match_ignoring_case()
    {
        // With no selectors set the rule matches any call and scores specificity 0, while the rule
        // below with three selectors scores 7.
        var wildcard = new ConsentRule { Level = ConsentLevel.Allow };
        var scoped = new ConsentRule { PluginName = "ValraVan.Plugin.Pcf", Capability = "load-content", Operation = PluginOperation.Read };

        Assert.True(wildcard.Matches("any", "thing", PluginOperation.Delete));
        // Plugin name and capability compare without regard to case, but the operation must be
        // equal.
        Assert.True(scoped.Matches("valravan.plugin.pcf", "LOAD-CONTENT", PluginOperation.Read));
        Assert.False(scoped.Matches("valravan.plugin.pcf", "load-content", PluginOperation.Write));
        Assert.False(scoped.Matches("other", "load-content", PluginOperation.Read));
        Assert.Equal(0, wildcard.Specificity);
        Assert.Equal(7, scoped.Specificity);
    }

    [Fact]
    public void Operation_string_rules_match_by_category_only_when_the_caller_supplies_a_string()
    {
        // Only an operation string is set, holding a wildcard over the crud category.
        var rule = new ConsentRule { PluginName = "github", OperationString = "crud:*" };

        // The underscore form crud_get still falls under crud:* because both separators are
        // treated alike.
        Assert.True(rule.Matches("github", "x", PluginOperation.None, "crud_get"));
        Assert.False(rule.Matches("github", "x", PluginOperation.None, "custom:exec"));
        // The three-argument form passes no operation string, so a string-only rule never matches.
        Assert.False(rule.Matches("github", "x", PluginOperation.None));
        Assert.True(rule.NamesOp);
    }

    [Fact]
    public void Expiry_is_reported_but_left_to_callers_to_filter()
    {
        var expired = new ConsentRule { ExpiresAt = DateTime.UtcNow.AddMinutes(-1) };

        Assert.True(expired.IsExpired);
        // Matches ignores expiry, so code that picks rules must check IsExpired itself.
        Assert.True(expired.Matches("p", "c", PluginOperation.List));
        // A rule without ExpiresAt is not expired.
        Assert.False(new ConsentRule().IsExpired);
    }

    [Theory]
    [InlineData("crud:get", "crud:*", true)]
    [InlineData("CRUD:get", "crud_*", true)]
    [InlineData("crud_get", "crud:get", true)]
    [InlineData("crudx", "crud_*", false)]
    [InlineData("crud:get", "*", false)]
    [InlineData("", "crud:*", false)]
    [InlineData("crud:get", "", false)]
    public void Category_match_treats_colon_and_underscore_alike(string operation, string category, bool expected)
        => Assert.Equal(expected, OperationStringMapper.MatchesCategory(operation, category));

    [Theory]
    [InlineData(PluginOperation.ById, "crud:get")]
    [InlineData(PluginOperation.Exec, "custom:exec")]
    [InlineData(PluginOperation.Hydrate, "cache:hydrate")]
    public void Operation_strings_round_trip(PluginOperation op, string text)
    {
        Assert.Equal(text, OperationStringMapper.ToOperationString(op));
        Assert.Equal(op, OperationStringMapper.FromOperationString(text));
    }

    [Fact]
    public void Unmapped_operations_yield_unknown_and_do_not_parse_back()
    {
        // An operation with no mapping renders as unknown: plus the enum name, and that text
        // parses back to null instead of to the operation.
        Assert.Equal("unknown:Search", OperationStringMapper.ToOperationString(PluginOperation.Search));
        Assert.Null(OperationStringMapper.FromOperationString("unknown:Search"));
    }
}
