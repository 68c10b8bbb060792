namespace ValraVan.Domain.ValueObjects;

/// <summary>
/// Base of value objects: records, so equality is by value.
/// </summary>
public abstract record ValueObject;
