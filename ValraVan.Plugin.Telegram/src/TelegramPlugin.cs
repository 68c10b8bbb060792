using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.UI;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Inbound + outbound Telegram bot plugin.
/// </summary>
public sealed class TelegramPlugin : PluginBase, IPluginPageProvider
{
    public TelegramPlugin()
        : base(
            pluginName: "telegram",
            description: "Telegram messaging channel — outbound notifications, OTP delivery, human-in-loop reply gate.",
            version: "0.1.0",
            knowledgeStore: null,
            logger: null)
    {
    }

    /// <summary>Telegram is a human channel: engagement is per-user — exactly
    /// one living connection per user. Other plugins can override if their operations
    /// inherently span tenants.</summary>
    public override Abstractions.Scope DefaultScope => Abstractions.Scope.User;

    /// <summary>
    /// Always reports healthy without contacting Telegram.
    /// </summary>
    public override Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    /// <summary>
    /// Every operation is expected to reach a typed handler, so this path always throws. Hitting it
    /// points to a routing or naming problem.
    /// </summary>
    protected override Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct)
        => throw new PluginException(
            $"Operation '{request.OperationString}' has no untyped handler — typed Dispatch handlers route via ChannelCommandResolver. If you see this, the resolver isn't registered or the operation is misnamed.",
            "NOT_IMPLEMENTED");

    /// <summary>Connect Telegram — the per-user dashboard page that hosts the deep-link button.</summary>
    public IReadOnlyList<PluginPageDefinition> GetPages() => new[]
    {
        new PluginPageDefinition
        {
            Key = "connect",
            Title = "Connect Telegram",
            Icon = "Telegram",
            Components =
            [
                new DeepLinkConnectComponent
                {
                    // Must match the pluginName given to the base constructor.
                    PluginName = "telegram",
                    ChannelLabel = "Telegram"
                }
            ]
        }
    };
}
