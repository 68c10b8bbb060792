namespace ValraVan.Plugin.Abstractions.Consent;

public enum ConsentLevel
{
    /// <summary>
    /// Numeric values are ordered from least to most restrictive; keep the order when adding
    /// levels.
    /// </summary>
    Allow = 0,
    AllowOtp = 1,
    Ask = 2,
    Block = 3,
}
