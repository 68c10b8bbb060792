using Dispatch.IO.Saga;

namespace ValraVan.Saga;

/// <summary>
/// The persisted state of an interpreted saga run: its step ledger plus who created it and, for an
/// operator-created saga, the authored plan. A workflow effect ledger leaves <see cref="PlanJson"/> empty.
/// </summary>
public sealed class InterpretedSagaState : OrchestratedSagaState
{
    /// <summary>Key of the authored plan the run executes.</summary>
    public string DefinitionKey { get; set; } = string.Empty;

    /// <summary>Version of that plan.</summary>
    public int DefinitionVersion { get; set; }

    /// <summary>Display name given at creation.</summary>
    public string? Name { get; set; }

    /// <summary>Optional description given at creation.</summary>
    public string? Description { get; set; }

    /// <summary>The user the steps run as.</summary>
    public string? CreatedByUserId { get; set; }

    /// <summary>The tenant the steps run in.</summary>
    public string? TenantId { get; set; }

    /// <summary>The creating user's email.</summary>
    public string? CreatedByEmail { get; set; }

    /// <summary>The serialized <see cref="AuthoredSagaDefinition"/>; null for an engine effect ledger.</summary>
    public string? PlanJson { get; set; }
}
