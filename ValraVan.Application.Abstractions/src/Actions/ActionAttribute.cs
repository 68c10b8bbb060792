using System;

namespace ValraVan.Application.Abstractions.Actions;

/// <summary>
/// The opt-in declaration of the handled-action layer: the class this is applied to is
/// exposed as an action (for example as an agent tool).
/// </summary>
/// <remarks>
/// Applied to a handler implementation; the attribute is not inherited, so each handler
/// class declares it itself.
/// </remarks>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ActionAttribute : Attribute
{
    public ActionAttribute(ActionBinding binding, ActionIntent intent)
    {
        Binding = binding;
        Intent = intent;
        // Notifies and Operations start as empty arrays rather than null, so a declaration that
        // sets neither still yields an empty list.
        Notifies = Array.Empty<string>();
        Operations = Array.Empty<string>();
    }

    /// <summary>
    /// The binding of the action.
    /// </summary>
    public ActionBinding Binding { get; }
    /// <summary>
    /// Binding and Intent are the only required arguments; every other property is optional and set
    /// through an initializer.
    /// </summary>
    public ActionIntent Intent { get; }
    public bool Destructive { get; init; }
    public bool Idempotent { get; init; }
    public ActionCostClass CostClass { get; init; }
    /// <remarks>Defaults to empty.</remarks>
    public string[] Notifies { get; init; }
    /// <summary>
    /// Title and Description have no constructor default, so they stay null unless set in the
    /// declaration.
    /// </summary>
    public string Title { get; init; }
    public string Description { get; init; }
    /// <summary>
    /// The operation codes this action reports under. Defaults to empty.
    /// </summary>
    public string[] Operations { get; init; }
}

/// <summary>
/// An opt-out on one member of the handler's params model — its presence excludes the
/// property from the exposed schema.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class ActionIgnoreAttribute : Attribute
{
}

/// <summary>
/// Explicit assembly opt-in marker naming the source of the actions the assembly holds.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class ActionSourceAttribute : Attribute
{
    public ActionSourceAttribute(string source)
    {
        // A null source fails at construction instead of producing an assembly marker with no
        // source discriminator.
        Source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>The client-source discriminator (e.g. <c>"crm"</c>).</summary>
    public string Source { get; }
}
