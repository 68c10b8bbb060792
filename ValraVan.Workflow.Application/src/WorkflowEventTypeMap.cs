using System;
using System.Collections.Generic;
using System.Linq;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Resolves a storage event-type string to the event record it encodes.
/// Two maps, deliberately separate:
/// <list type="bullet">
///   <item><description><see cref="Default"/> — the inline dictionary of current event names, so a new
///   event is added here once.</description></item>
///   <item><description><see cref="Legacy"/> — the small alias map for envelopes stored before the rename,
///   so an old envelope still deserialises to its current record.</description></item>
/// </list>
/// </summary>
public static class WorkflowEventTypeMap
{
    /// <summary>The inline dictionary of current event-type names and their records.</summary>
    public static IReadOnlyDictionary<string, Type> Default { get; } = new Dictionary<string, Type>(StringComparer.Ordinal)
    {
        ["WorkflowStarted"] = typeof(WorkflowStarted),
        ["TokenMoved"] = typeof(TokenMoved),
        ["EffectAttempted"] = typeof(EffectAttempted),
        ["EffectApplied"] = typeof(EffectApplied),
        ["EffectFailed"] = typeof(EffectFailed),
        ["EffectCompensated"] = typeof(EffectCompensated),
        ["CompensationFailed"] = typeof(CompensationFailed),
        ["WorkflowFailed"] = typeof(WorkflowFailed),
        ["WorkflowCompleted"] = typeof(WorkflowCompleted),
        ["TokenSplit"] = typeof(TokenSplit),
        ["TokensJoined"] = typeof(TokensJoined),
        ["TokenCancelled"] = typeof(TokenCancelled),
        ["TokenSuspended"] = typeof(TokenSuspended),
        ["TokenResumed"] = typeof(TokenResumed),
    };

    /// <summary>Stored pre-rename names mapped to their current records.</summary>
    public static IReadOnlyDictionary<string, Type> Legacy { get; } = new Dictionary<string, Type>(StringComparer.Ordinal)
    {
        ["CaseStarted"] = typeof(WorkflowStarted),
        ["CaseFailed"] = typeof(WorkflowFailed),
        ["CaseCompleted"] = typeof(WorkflowCompleted),
    };

    /// <summary>Resolves a stored event-type string, new name first, then the legacy alias map.</summary>
    public static bool TryResolve(string eventType, out Type type) =>
        Default.TryGetValue(eventType, out type!) || Legacy.TryGetValue(eventType, out type!);

    /// <summary>
    /// The set of stored event-type strings that deserialise to <paramref name="type"/>: its own
    /// name plus every legacy alias pointing at it.
    /// </summary>
    public static IReadOnlyList<string> StoredNamesFor(Type type)
    {
        // Throws on a null type rather than returning an empty list.
        ArgumentNullException.ThrowIfNull(type);
        // The type's own name comes first, which assumes each record is keyed in Default under its
        // CLR name, as every entry there is; a record stored under another name would be missed.
        List<string> names = [type.Name];
        // Only the legacy map is scanned, so for WorkflowStarted the result is WorkflowStarted
        // then CaseStarted; a type with no alias yields just its own name.
        names.AddRange(Legacy.Where(p => p.Value == type).Select(p => p.Key));
        return names;
    }
}
