using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace ValraVan.Plugin.GitHub.Internal;

/// <summary>
/// Parentage classification of a push's commits. Reports the total commit count, how many are
/// parentless, and the first parentless SHA. When no commit is parentless,
/// <see cref="HasParentless"/> is <c>false</c>.
/// </summary>
public readonly record struct PushParentage(
    int Total,
    int Parentless,
    string? FirstParentlessSha)
{
    /// <summary>
    /// Derived from the count alone, so FirstParentlessSha being null never changes it; negative
    /// counts also give false.
    /// </summary>
    public bool HasParentless => Parentless > 0;
}
