namespace ValraVan.UI.Abstractions.Models;

/// <summary>The add/update/remove/end operations a client sends back to mutate a file collection.</summary>
public static class CollectionRowOp
{
    /// <summary>
    /// Wire values sent by the client; the server compares these literal strings, so renaming one
    /// breaks existing clients.
    /// </summary>
    public const string Add = "add";
    public const string Update = "update";
    public const string Remove = "remove";
    public const string End = "end";
}

/// <summary>The display states of one collection row.</summary>
public static class CollectionRowState
{
    /// <summary>
    /// Literal state strings a row renders with; Masked and Revealed are the two sides of one
    /// toggle.
    /// </summary>
    public const string Normal = "normal";
    public const string Masked = "masked";
    public const string Revealed = "revealed";
    public const string Ended = "ended";
    public const string Unavailable = "unavailable";
}
