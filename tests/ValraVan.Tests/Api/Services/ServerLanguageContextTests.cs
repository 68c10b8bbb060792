using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Localization;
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
}
