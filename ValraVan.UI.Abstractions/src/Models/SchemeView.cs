namespace ValraVan.UI.Abstractions.Models;

/// <summary>UI-safe snapshot of a scheme state.</summary>
public readonly record struct SchemeStateView(
    string Id,
    string Name,
    bool IsInitial,
    bool IsTerminal);

/// <summary>UI-safe snapshot of a scheme transition.</summary>
public readonly record struct SchemeTransitionView(
    string Id,
    string Name,
    string FromStateId,
    string ToStateId,
    int EffectCount,
    bool HasForm);
