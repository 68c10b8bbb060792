namespace ValraVan.Federation;

/// <summary>
/// A standing permit that lets another node act on one of your contracts when you are not there.
///
/// With a permit you say, before the fact, that this particular kind of thing may happen to this
/// contract, in one direction, within an optional daily limit.
/// </summary>
public sealed record ContractPermit(string Kind,
                                    ContractDirection Direction,
                                    int? MaxPerDay)
{
    /// <summary>The kind of object the delegate may act on.</summary>
    public string Kind { get; init; } = Kind;

    /// <summary>Exactly one way, which is what made the permit narrow enough to exist.</summary>
    public ContractDirection Direction { get; init; } = Direction;

    /// <summary>
    /// A ceiling on how many times this may be used in one day. <c>null</c> is no ceiling.
    /// </summary>
    public int? MaxPerDay { get; init; } = MaxPerDay;
}
