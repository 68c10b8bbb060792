namespace ValraVan.Workflow.Abstractions;

/// <summary>Engine-minted, dense and monotone for debuggability. Opaque to the core.</summary>
public readonly record struct TokenId(long Value)
{
    /// <summary>
    /// Minting starts at 1, so default(TokenId) with Value 0 never matches a minted id.
    /// </summary>
    public static TokenId First => new(1);
    public TokenId Next() => new(Value + 1);
}
