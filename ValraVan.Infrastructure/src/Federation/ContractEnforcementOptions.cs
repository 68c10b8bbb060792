using ValraVan.Federation;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// How the federation contract is enforced.
/// </summary>
/// <remarks>
/// <para>
/// Configuration section <c>Federation:Contracts</c>. One setting, and deliberately not the
/// <c>Features:Enforcement</c> mode that every other gate reads.
/// </para>
/// </remarks>
public sealed class ContractEnforcementOptions
{
    /// <summary>The configuration section this binds to.</summary>
    public const string SectionName = "Federation:Contracts";

    /// <summary>
    /// How federated work is admitted against an agreed contract.
    /// </summary>
    public ContractEnforcementMode Mode { get; set; }
}
