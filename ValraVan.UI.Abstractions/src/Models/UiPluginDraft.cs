using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Read-shape DTO for one persisted plugin-scaffold draft. Carries enough
/// state to render the draft list and the moderator detail page —
/// deliberately not the full <c>PluginScaffoldRequest</c> tree so the
/// generic <c>list-rows</c> / <c>component-header</c> components don't
/// have to learn about CAP items.
///
/// The SDK's <c>PluginDraftRecord</c> is much richer (Request is a nested
/// typed object, operations carry their own DTO bodies); the
/// <see cref="IPluginDraftUiService"/> implementation flattens that down
/// for UI display. Live scaffolds (draft + immediate approve in the same
/// call) do not produce a UiPluginDraft — only the Approve entry point has
/// a pre-existing draft id to surface.
/// </summary>
/// <param name="DraftId">Stable draft id, format <c>draft-&lt;32 hex chars&gt;</c>.</param>
/// <param name="Key">Plugin key, lowercase identifier (e.g. <c>crm</c>).</param>
/// <param name="Description">Human-readable blurb surfaced in Expansions.</param>
/// <param name="TrustLevel">Always <c>Tool</c> today (NFA-T1); placeholder for the T2 review track.</param>
/// <param name="Capabilities">CAP item ids bound at scaffold time (e.g. <c>documents.*</c>, <c>autorag.read</c>).</param>
/// <param name="ScaffoldedBy">Quest-authority username that called <c>scaffold</c>.</param>
/// <param name="ScaffoldedAt">UTC timestamp of scaffold.</param>
/// <param name="OutDir">On-disk folder containing the .cs / .adoc / source.cap.json.</param>
/// <param name="Status">Lifecycle status. Today always <c>scaffolded</c>.</param>
/// <param name="ReviewedBy">Username of the reviewer once approved / rejected; null otherwise.</param>
/// <param name="ReviewedAt">When the reviewer took the decision.</param>
/// <param name="ReviewNote">Optional human note the reviewer typed.</param>
public sealed record UiPluginDraft(
    string DraftId,
    string Key,
    string? Description,
    string TrustLevel,
    IReadOnlyList<string> Capabilities,
    string ScaffoldedBy,
    DateTime ScaffoldedAt,
    string OutDir,
    string Status,
    string? ReviewedBy,
    DateTime? ReviewedAt,
    string? ReviewNote);
