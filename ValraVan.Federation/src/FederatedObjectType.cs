using System;
using System.Globalization;

namespace ValraVan.Federation;

/// <summary>
/// Names what a federation object is, so that permits are about particular kinds rather than
/// about everything.
///
/// Permitting "data exchange" could let a colleague's correction quietly replace work of yours
/// that was already published. Permitting a correction alone is the piece that is safe to give,
/// so the kind of the object has to be part of what a permit names.
///
/// The version is part of the kind. A consumer that receives an object of a kind it has never
/// heard of must decline rather than guess at its shape, and the version is how it tells
/// "a new kind" apart from "a kind I know".
///
/// Deliberately not a closed list: new kinds can be added without changing this type.
/// </summary>
public sealed record FederatedObjectType
{
    /// <param name="Name">The name of the kind; it may not be blank or contain the separator.</param>
    /// <param name="Version">
    /// Versions the shape of the object, not the library. A consumer that does not recognise a
    /// version declines; it does not guess.
    /// </param>
    /// <param name="Risk">
    /// What accepting one can cause when the sender is not there to answer, written where the
    /// operator can see it before consenting. It may not be blank.
    /// </param>
    /// <param name="RequiresPermit">Whether accepting one needs a permit; true unless said otherwise.</param>
    public FederatedObjectType(string Name, int Version, string Risk,
                               bool RequiresPermit = true)
    {
        // The separator is refused in the name so that the first slash in Kind always ends the
        // name. With version 2, "correction" gives "correction/2", while a name "a/b" with version
        // 1 would give "a/b/1".
        if (string.IsNullOrWhiteSpace(Name) || Name.Contains(Separator, StringComparison.Ordinal))
            throw new ArgumentException(
                $"An object type needs a name, and it cannot contain '{Separator}'.", nameof(Name));
        // Only blankness is checked here. Version gets no check at all, so zero and negative
        // versions are accepted.
        if (string.IsNullOrWhiteSpace(Risk))
            throw new ArgumentException(
                "An object type must state what accepting one can cause when the sender is not present.",
                nameof(Risk));

        this.Version = Version;
        this.RequiresPermit = RequiresPermit;
        this.Name = Name;
        this.Risk = Risk;
    }

    /// <summary>
    /// Only Version can be set later, by an initializer or a with-expression, and that does not
    /// rerun the constructor's checks.
    /// </summary>
    public int Version { get; init; }

    public bool RequiresPermit { get; }

    /// <example>"data-exchange", "correction"</example>
    public string Name { get; }

    /// <example>"can change what the other party already published"</example>
    public string Risk { get; }

    /// <summary>What a permit and an offer name; the name and the version with a slash between.</summary>
    public string Kind => Name + Separator + Version.ToString(CultureInfo.InvariantCulture);

    /// <summary>The separator used by <see cref="Kind"/>.</summary>
    internal const char Separator = '/';

    /// <summary>
    /// The out parameters follow the constructor's order, so positional patterns read like
    /// construction.
    /// </summary>
    public void Deconstruct(out string Name, out int Version, out string Risk, out bool RequiresPermit)
    {
        Name = this.Name;
        Version = this.Version;
        Risk = this.Risk;
        RequiresPermit = this.RequiresPermit;
    }
}
