using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Application.Inbox;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>inbox-event</c> <see cref="IBumpSignalProvider"/>, backed by the
/// <see cref="IVersionRuleResolver"/>: resolves the rule for the event's tenant, source, content
/// type and head branch.
/// </summary>
public sealed class InboxEventBumpSignalProvider : IBumpSignalProvider
{
    private readonly IVersionRuleResolver _rules;

    public InboxEventBumpSignalProvider(IVersionRuleResolver rules)
    {
        _rules = rules;
    }

    /// <inheritdoc />
    public string Mode => "inbox-event";

    /// <inheritdoc />
    public Task<VersionRule?> ResolveAsync(VersionBumpContext context, CancellationToken ct = default)
        => _rules.ResolveAsync(context.TenantId, context.Source, context.ContentType, context.HeadBranch, ct);
}
