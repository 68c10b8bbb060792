namespace ValraVan.UI.Components.Pages;

/// <summary>One row of the inbox rule editor's condition builder: field, operator and value.</summary>
public sealed class InboxConditionRow
{
    /// <summary>Catalog field path; empty until a field is picked.</summary>
    public string Path { get; set; } = "";

    /// <summary>One of ==, !=, StartsWith, !StartsWith, EndsWith, Contains, !Contains.</summary>
    public string Operator { get; set; } = "==";

    /// <summary>Compared value; empty means "not set" for == and !=.</summary>
    public string Value { get; set; } = "";
}
