/*
 * Holds a fixed list of built-in vocabulary terms.
 */
namespace ValraVan.Taxonomy.Abstractions;

public static class SystemVocabulary
{
    /// <summary>
    /// Thirteen lowercase entries, built once when the type initializes; IReadOnlyList exposes no
    /// way to change them.
    /// </summary>
    public static readonly IReadOnlyList<string> Terms =
    [
        "issue",
        "document",
        "file",
        "user",
        "contact",
        "message",
        "comment",
        "event",
        "project",
        "task",
        "invoice",
        "payment",
        "notification",
    ];
}
