/*
 * Tests for TaxonomyRegistry, which maps each plugin's own terms onto canonical names registered
 * from a manifest. They cover lookups by plugin key and term, listing the terms under a canonical
 * name, and replacing or clearing one plugin's registration without touching the others.
 */
using ValraVan.Taxonomy;

namespace ValraVan.Tests.Taxonomy;

public class TaxonomyRegistryTests
{
    [Fact]
    public void Plugin_terms_resolve_to_lower_cased_canonical_names_both_ways()
    {
        var registry = new TaxonomyRegistry();
        // The blank term is expected to be dropped and the key "Issue" stored as "issue", as the
        // later GetTerms assertion shows.
        registry.RegisterFromManifest("github", new() { ["Issue"] = ["ticket", "bug", " "], ["comment"] = ["note"] });

        Assert.Equal("issue", registry.Resolve("GitHub", "TICKET"));
        Assert.Equal("issue", registry.Resolve("github", "issue"));
        Assert.Null(registry.Resolve("linear", "ticket"));
        Assert.Equal(["ticket", "bug"], registry.GetTerms("ISSUE").Select(t => t.PluginTerm));
        Assert.Equal(["issue", "comment"], registry.GetCanonicalNames().Order().Reverse());
    }

    [Fact]
    public void Re_registering_replaces_terms_and_clear_drops_only_that_plugin()
    {
        var registry = new TaxonomyRegistry();
        registry.RegisterFromManifest("ab", new() { ["task"] = ["todo"] });
        registry.RegisterFromManifest("abc", new() { ["task"] = ["card"] });
        registry.RegisterFromManifest("ab", new() { ["task"] = ["todo"] });

        Assert.Equal(["ab:todo", "abc:card"], registry.GetTerms("task").Select(t => $"{t.PluginKey}:{t.PluginTerm}").Order());

        // Clearing "ab" must leave "abc" alone, so plugin keys match whole, not by prefix.
        registry.Clear("ab");

        Assert.Null(registry.Resolve("ab", "todo"));
        Assert.Equal("task", registry.Resolve("abc", "card"));
        Assert.Equal(["abc:card"], registry.GetTerms("task").Select(t => $"{t.PluginKey}:{t.PluginTerm}"));
    }
}
