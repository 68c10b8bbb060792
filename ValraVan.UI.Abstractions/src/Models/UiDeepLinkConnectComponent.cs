namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Renders the deep-link binding strip for a user-scoped page (B1-3b).
/// The bot side mints the token; this component just hosts the bind
/// operations and reflects the current state.
///
/// <para>Layout the provider should emit in a single column:</para>
/// <list type="number">
///   <item><c>component-header</c>: title "{ChannelLabel} binding".</item>
///   <item><c>form</c> (display-only): status line —
///         "Bound (recipient X …" or "Not bound yet — open @bot and send /start."</item>
///   <item><c>file-input</c> / secret form posting
///         <c>plugin.{PluginName}.{BindOperation}</c> with field
///         <c>p=&quot;{deeplink-token}&quot;</c> for unbind the form posts
///         <c>p=&quot;detach&quot;</c> via the unbind button.</item>
/// </list>
/// <para>
/// Token entry deliberately lives here as a typed secret form rather
/// than a separate page — the user often goes "click the button → see
/// status update" inside one page round-trip.
/// </para>
/// </summary>
public record UiDeepLinkConnectComponent : UiPageComponent
{
    /// <summary>
    /// The posted operation name is built as plugin.{PluginName}.{operation}, so this value decides
    /// which plugin receives the bind and unbind calls. All five properties are required, so every
    /// object initializer must set each of them, even though the three operation payloads are
    /// always empty.
    /// </summary>
    public required string PluginName { get; init; }
    /// <summary>Pretty name shown to the user (e.g. "Telegram"). Operator-readable.</summary>
    public required string ChannelLabel { get; init; }
    /// <summary>
    /// Operation that returns the current channel-delivery attachment for
    /// the session user. Payload <c>p</c> must be empty on input; output
    /// shape locked by <c>DeepLinkChannelStateResultData</c> in the
    /// plugin.
    /// </summary>
    public required string StatusOperation { get; init; }
    /// <summary>Operation that mints/attaches a fresh deep-link token. Payload <c>p</c> empty.</summary>
    public required string BindOperation { get; init; }
    /// <summary>Operation that detaches the existing channel-delivery pin. Payload <c>p</c> empty.</summary>
    public required string UnbindOperation { get; init; }
}
