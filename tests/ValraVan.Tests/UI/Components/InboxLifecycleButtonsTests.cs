/*
 * Renders InboxLifecycleButtons for a pending approval card backed by a faked inbox service. It
 * checks that Approve calls the service with the card's request id, and that a failed approval
 * shows the service's error and fires OnChanged so the row reloads.
 */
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
        var (card, calls) = Render(ui, new UiInboxOperationResult { Success = true }, () => { });
        card.Find("button.success").Click();

        // The fake records each call; its first argument must be the approvalRequestId taken from
        // the item's OperationParameters.
        Assert.Equal(("ApproveApprovalAsync", "r1"), (calls.Calls.Single().Name, calls.Calls.Single().Args[0]));
    }

    [Fact]
    public void Approve_on_a_request_decided_elsewhere_says_so_and_reloads_the_row()
    {
        using var ui = new BunitContext();
        var reloaded = false;
        var (card, _) = Render(ui, new UiInboxOperationResult { Success = false, Error = "This approval was already approved." }, () => reloaded = true);
        card.Find("button.success").Click();

        Assert.Equal((true, true), (reloaded, card.Markup.Contains("This approval was already approved.")));
    }

    /// <summary>
    /// The reply function ignores which member was called, so every inbox call gets the same
    /// result. Identity, escalation and lifecycle fakes are registered for the component to
    /// resolve.
    /// </summary>
    private static (IRenderedComponent<InboxLifecycleButtons>, Fake<IUiInboxService>) Render(BunitContext ui, UiInboxOperationResult result, Action changed)
    {
        var (inbox, calls) = Fake<IUiInboxService>.Create((_, _) => result);
        ui.Services.AddSingleton(inbox);
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("u1", "t1"));
        ui.Services.AddSingleton(Fake<IUiEscalationService>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiInboxLifecycleService>.Create().Object);
        var item = new UiInboxItem
        {
            ContentType = "approval", Status = "pending",
            OperationParameters = new Dictionary<string, string> { ["approvalRequestId"] = "r1" },
        };
        // OnChanged receives the test's callback, which the failure test uses to detect the
        // reload.
        return (ui.Render<InboxLifecycleButtons>(p => p.Add(c => c.Item, item).Add(c => c.Aggregate, new UiInboxAggregate())
            .Add(c => c.OnChanged, changed)), calls);
    }
}
