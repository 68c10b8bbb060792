using System.Text.Json.Serialization;

namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Optional hook on a collective-op definition pointing at a
/// Kernel-provided action (SM lifecycle transition or catalogue
/// action) that the host runs alongside its own work for each
/// member.
/// <para>
/// Polymorphic JSON discriminator is <c>"$type"</c>, mapped per the
/// <see cref="JsonDerivedTypeAttribute"/>s on this type.
/// </para>
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(LifecycleActionRef), "lifecycle")]
[JsonDerivedType(typeof(CatalogActionRef), "catalog")]
public abstract record ActionRef;

/// <summary>
/// Drives an SM lifecycle transition on a member's state. Optional
/// <see cref="SchemeVersion"/> for audit provenance.
/// </summary>
public sealed record LifecycleActionRef(
    string SchemeId,
    string TransitionName,
    int? SchemeVersion = null) : ActionRef;

/// <summary>
/// References a host-supplied action by id.
/// </summary>
public sealed record CatalogActionRef(string ActionId) : ActionRef;
