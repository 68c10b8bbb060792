namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// A named move between two states of a <see cref="LifecycleScheme"/>. <paramref name="Condition"/> is an
/// optional guard expression (null = always allowed); <paramref name="Effects"/> run in order when the
/// transition fires; <paramref name="Form"/> is the optional structured input the transition asks for.
/// </summary>
public sealed record LifecycleTransition(
    string Id,
    string Name,
    string FromStateId,
    string ToStateId,
    string? Condition,
    IReadOnlyList<EffectStep> Effects,
    LifecycleForm? Form = null);
