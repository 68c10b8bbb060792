/*
 * Validates and holds a versioned state machine, and every constructed instance keeps its
 * invariants. The constructor rejects blank ids and null lists, an empty state list, duplicate
 * state or transition ids, transitions that point at unknown states, and any count of initial
 * states other than one. After construction, State and OutgoingFrom look states and transitions up
 * by exact ordinal id comparison.
 */
namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// A lifecycle scheme — a versioned, single-initial-state state machine.
/// </summary>
public sealed class LifecycleScheme
{
    public string SchemeId { get; }
    public int Version { get; }
    /// <summary>The key to a registered <see cref="IEntityLifecycleAdapter"/>
    /// this scheme drives, resolved via
    /// <see cref="IEntityLifecycleAdapterRegistry"/>.</summary>
    public string AdapterKey { get; }
    /// <summary>The entity kind this scheme is about; falls back to
    /// <see cref="AdapterKey"/> when none is supplied.</summary>
    public string EntityType { get; }
    /// <summary>Base entity types this scheme matches a candidate for —
    /// empty when none were supplied.</summary>
    public IReadOnlyList<string> EntityBaseTypes { get; }
    public IReadOnlyList<LifecycleState> States { get; }
    public IReadOnlyList<LifecycleTransition> Transitions { get; }
    public string InitialStateId { get; }

    public LifecycleScheme(
        string schemeId,
        int version,
        string adapterKey,
        IReadOnlyList<LifecycleState> states,
        IReadOnlyList<LifecycleTransition> transitions,
        string? entityType = null,
        IReadOnlyList<string>? entityBaseTypes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schemeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterKey);
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(transitions);

        // This check runs before the initial-state check, so an empty list reports the missing
        // states rather than the missing initial state.
        if (states.Count == 0)
            throw new ArgumentException("A scheme needs at least one state.", nameof(states));

        // The comparison is ordinal, so "Open" and "open" count as two distinct ids.
        var stateIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in states)
        {
            if (!stateIds.Add(s.Id))
                throw new ArgumentException($"Duplicate state id '{s.Id}'.", nameof(states));
        }

        // Exactly one initial state is required. For example, two states flagged IsInitial give a
        // count of 2, and the constructor throws.
        var initials = states.Where(s => s.IsInitial).ToList();
        if (initials.Count != 1)
            throw new ArgumentException("A scheme needs exactly one initial state.", nameof(states));

        // The transition checks depend on stateIds being fully built by the loop above, so the two
        // loops must stay in this order.
        var transitionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in transitions)
        {
            if (!transitionIds.Add(t.Id))
                throw new ArgumentException($"Duplicate transition id '{t.Id}'.", nameof(transitions));
            if (!stateIds.Contains(t.FromStateId))
                throw new ArgumentException($"Transition '{t.Id}' from unknown state '{t.FromStateId}'.", nameof(transitions));
            if (!stateIds.Contains(t.ToStateId))
                throw new ArgumentException($"Transition '{t.Id}' to unknown state '{t.ToStateId}'.", nameof(transitions));
        }

        SchemeId = schemeId;
        // The version is not range-checked, so zero or a negative value is accepted.
        Version = version;
        AdapterKey = adapterKey;
        // An entityType that is null, empty or whitespace falls back to the adapter key. For
        // example, adapterKey "order" with entityType null gives EntityType "order".
        EntityType = string.IsNullOrWhiteSpace(entityType) ? adapterKey : entityType;
        EntityBaseTypes = entityBaseTypes ?? Array.Empty<string>();
        States = states;
        Transitions = transitions;
        // Indexing [0] cannot fail here, because the count was checked to be exactly 1 above.
        InitialStateId = initials[0].Id;
    }

    /// <summary>
    /// First throws InvalidOperationException when no state has the given id. It does not return
    /// null.
    /// </summary>
    public LifecycleState State(string id) => States.First(s => string.Equals(s.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The result is lazy and is filtered each time it is enumerated. It is empty when no
    /// transition leaves the given state.
    /// </summary>
    public IEnumerable<LifecycleTransition> OutgoingFrom(string stateId)
        => Transitions.Where(t => string.Equals(t.FromStateId, stateId, StringComparison.Ordinal));
}
