using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Pages;

namespace ValraVan.Tests.UI.Components;

/// <summary>The audit-log browser page (/admin/audit).</summary>
public sealed class AuditTests
{
    [Fact]
    public void Filter_with_only_a_date_range_shows_the_events_inside_it()
    {
        using var ui = new BunitContext();
        IReadOnlyList<UiAuditEvent> recent =
        [
            new(DateTime.UtcNow, "Login", "Success", "u1", "User", "session", "s1"),
            new(DateTime.UtcNow.AddDays(-30), "Login", "Success", "u1", "User", "session", "s2"),
        ];
        ui.Services.AddSingleton(Fake<IUiAuditService>.Create((_, _) => recent).Object);

        var page = ui.Render<Audit>();
        // The default range is the last seven days; no search text and no action are chosen.
        page.Find("button.btn.accent").Click();

        Assert.Single(page.FindAll("tbody tr"));
    }
}
