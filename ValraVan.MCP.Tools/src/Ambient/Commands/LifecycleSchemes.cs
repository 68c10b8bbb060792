namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

using System.Collections.Generic;

/// <summary>スキーム一件の状態です。</summary>
public record SchemeStateView(
    string Id,
    string Name,
    bool IsInitial,
    bool IsTerminal);

/// <summary>スキーム一件の遷移です。</summary>
public record SchemeTransitionView(
    string Id,
    string Name,
    string From,
    string To,
    bool HasForm,
    int Effects);

/// <summary>スキーム一件の形です。</summary>
public record LifecycleSchemeView(
    string SchemeId,
    int Version,
    string AdapterKey,
    IReadOnlyList<SchemeStateView> States,
    IReadOnlyList<SchemeTransitionView> Transitions);

/// <summary>スキーム JSON の登録要求です。</summary>
public record LifecycleSchemePublishRequest(string SchemeJson);

/// <summary>スキーム登録の結果です。</summary>
public record LifecycleSchemePublishResponse(
    bool Published,
    int Version,
    IReadOnlyList<string> LintFindings);
