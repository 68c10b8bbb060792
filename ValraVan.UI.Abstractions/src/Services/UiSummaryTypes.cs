using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Outcome of one collective-step submission: the derived status, the member totals and
/// each member's status.</summary>
public sealed record UiCollectiveOpStatusResult(
    string OpStatus,
    int Total,
    int Achieved,
    int Failed,
    IReadOnlyList<UiCollectiveOpMemberStatus> Members);

/// <summary>A single state row of a published scheme.</summary>
public sealed record UiSchemeStateRow(string Id, string Name, bool IsInitial, bool IsTerminal);

/// <summary>
/// One transition of a published scheme: its endpoints, whether it carries a form, and its effect count.
/// </summary>
public sealed record UiSchemeTransitionRow(
    string Id,
    string Name,
    string From,
    string To,
    bool HasForm,
    int Effects);

/// <summary>
/// A scheme's current version, for the console's detail pane: its adapter key, states, transitions
/// and the scheme package JSON.
/// </summary>
public sealed record UiSchemeDetail(
    string SchemeId,
    int Version,
    string AdapterKey,
    IReadOnlyList<UiSchemeStateRow> States,
    IReadOnlyList<UiSchemeTransitionRow> Transitions,
    string Json);

/// <summary>Outcome of publishing a scheme: the version stamped onto a successful publish, or why none was made.</summary>
public sealed record UiSchemePublishResult(
    bool Published,
    int Version,
    IReadOnlyList<string> LintFindings,
    string? Error);
