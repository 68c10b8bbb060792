using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared.Inbox;

namespace ValraVan.Tests.UI.Components;

/// <summary>The inbox card's buttons as the host renders them: a click reaches the inbox service.</summary>
public sealed class InboxLifecycleButtonsTests
{
    [Fact]
    public void Approve_on_an_approval_card_decides_the_request()
    {
        using var ui = new BunitContext();
        var (inbox, calls) = Fake<IUiInboxService>.Create((_, _) => new UiInboxOperationResult { Success = true });
        ui.Services.AddSingleton(inbox);
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("u1", "t1"));
        ui.Services.AddSingleton(Fake<IUiEscalationService>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiInboxLifecycleService>.Create().Object);
        var item = new UiInboxItem
        {
            ContentType = "approval", Status = "pending",
            OperationParameters = new Dictionary<string, string> { ["approvalRequestId"] = "r1" },
        };

        var card = ui.Render<InboxLifecycleButtons>(p => p.Add(c => c.Item, item).Add(c => c.Aggregate, new UiInboxAggregate()));
        card.Find("button.success").Click();

        Assert.Equal(("ApproveApprovalAsync", "r1"), (calls.Calls.Single().Name, calls.Calls.Single().Args[0]));
    }
}
