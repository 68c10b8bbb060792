namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// One state's declared treatment of one field (<c>User_Role.md</c> Level II). A field with no grant is
/// treated as not editable.
/// </summary>
public sealed record FieldGrant(string Field, bool Editable);
