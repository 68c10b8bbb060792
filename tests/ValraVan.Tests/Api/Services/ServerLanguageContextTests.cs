/*
 * Covers how the active UI language is chosen: the user's stored tag if it is known, else the
 * tenant default, else the platform floor en. One test drives the choice through a fake preference
 * source. The other stores and clears choices in a migrated SQLite database.
 */
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Localization;
using ValraVan.Infrastructure.Localization;
using ValraVan.Tests.Infrastructure.Inbox;
using ValraVan.UI.Abstractions.Localization;

namespace ValraVan.Tests.Api.Services;

/// <summary>The active UI language: the viewer's own election, then the tenant default, then the floor.</summary>
public sealed class ServerLanguageContextTests
{
    [Theory]
    [InlineData("sr-latn", "en", "sr-latn", LanguageSource.User)]
    [InlineData("xx", "sr", "sr-latn", LanguageSource.Tenant)]
    [InlineData(null, null, "en", LanguageSource.PlatformFloor)]
    public async Task The_first_known_language_wins(string? mine, string? tenants, string tag, LanguageSource source)
    {
        var (prefs, _) = Fake<ILanguagePreferences>.Create((name, _) => name switch
        {
            nameof(ILanguagePreferences.GetUserLanguageAsync) => mine,
            nameof(ILanguagePreferences.GetTenantDefaultAsync) => tenants,
            _ => null,
        });

        var selection = await new ServerLanguageContext(prefs, new TestIdentity("u1", "t1")).GetAsync();

        Assert.Equal((tag, source), (selection.Lang, selection.Source));
    }

    [Fact]
    public async Task Following_the_default_again_removes_the_stored_choice()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var languages = new ServerLanguageContext(new EfCoreLanguagePreferences(db.Factory), new TestIdentity("u1", "t1"));
        await languages.SetTenantDefaultAsync("sr-latn");
        await languages.SetUserLanguageAsync("en");

        // Setting null removes the stored user choice, so the tenant default takes over again.
        // Clearing the tenant default then leaves only the floor, and the default reads back as
        // null.
        await languages.SetUserLanguageAsync(null);
        Assert.Equal(LanguageSource.Tenant, (await languages.GetAsync()).Source);
        await languages.SetTenantDefaultAsync(null);
        Assert.Equal((LanguageSource.PlatformFloor, (string?)null), ((await languages.GetAsync()).Source, await languages.GetTenantDefaultAsync()));
    }
}
