using System.Text.Json;

namespace ValraVan.Inbox.Contracts;

/// <summary>
/// Scalar is the Kind a FieldSpec gets when none is given; List and Date must be set explicitly.
/// </summary>
public enum FieldKind { Scalar, List, Date }

/// <summary>
/// Display-layer projection spec for one inbox field group: a label, the path
/// selecting the value, how to render it, an optional child path, and an optional
/// prefix and URL path for rendering the value as a link.
/// </summary>
public sealed partial record FieldSpec(
    string Label,
    string[] Path,
    FieldKind Kind = FieldKind.Scalar,
    string? ChildPath = null,
    string? Prefix = null,
    string[]? UrlPath = null);
