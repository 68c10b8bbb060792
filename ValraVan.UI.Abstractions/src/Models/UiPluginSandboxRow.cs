using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>
    /// Plan 57.A — read-only sandbox posture surfaced by the UI for plugin tiles.
    /// <para>
    /// The ViewModel populates one row per loaded plugin so the Web UI Plugin-band
    /// can show which capability namespaces are visible, whether the plugin has its
    /// required credentials resolver wired, which BCL types are forbidden by
    /// the validator, and (Plan 57.4a) the per-plugin telemetry counters.
    /// </para>
    /// <para>
    /// Plugin-agnostic — no telemetry namespaces hard-coded; the row
    /// carries the manifest's <c>ConfigNamespace</c>.
    /// </para>
    /// <para>
    /// Plan 57.4a — adds <c>RecentCallCount</c> / <c>RecentFailureCount</c>
    /// / <c>LastCallAtUtc</c> / <c>RateLimitPerMinute</c> /
    /// <c>RateLimitWindowUsed</c> / <c>TrustLevel</c>. All optional with
    /// sensible defaults so existing call sites that construct without
    /// these fields keep compiling.
    /// </para>
    /// </summary>
    public sealed record UiPluginSandboxRow(
        string Name,
        string DisplayName,
        string Version,
        bool IsSandboxed,
        string ConfigNamespace,
        bool HasUserCredentialResolver,
        bool HasConfigurationStore,
        IReadOnlyList<string> ForbiddenTypes,
        // Plan 57.4a — runtime telemetry. Optional so existing call sites compile.
        int RecentCallCount = 0,
        int RecentFailureCount = 0,
        DateTime? LastCallAtUtc = null,
        int RateLimitPerMinute = 0,
        int RateLimitWindowUsed = 0,
        string? TrustLevel = null);
}
