/*
 * Immutable records that feed a layout: unread and unseen inbox counts, plugin page navigation
 * links, and plugin descriptors whose icon may be null.
 */
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

public sealed record UiPluginNavItem(
    string Href,
    string Icon,
    string Title);

public sealed record UiPluginInfo(
    string Key,
    string DisplayName,
    string? Icon);

public sealed record UiLayoutData(
    int InboxUnreadCount,
    int InboxUnseenCount,
    IReadOnlyList<UiPluginNavItem> PluginPages,
    IReadOnlyList<UiPluginInfo> Plugins);
