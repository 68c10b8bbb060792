using Dispatch.IO.Saga;

namespace ValraVan.Saga;

/// <summary>
/// Turns an <see cref="AuthoredSagaDefinition"/> into the runner's step plan: each step's payload
/// (and compensation payload) in its wire form, resolved by <see cref="CatalogStepResolver"/>.
/// </summary>
public static class SagaPlanBuilder
{
    /// <summary>Builds the steps in declaration order.</summary>
    public static IReadOnlyList<SagaStep> Build(AuthoredSagaDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return [.. definition.Steps.Select(step => new SagaStep
        {
            StepId = step.StepId,
            ActionRef = Ref(step.Action),
            Payload = SagaPlanSerialization.Write(step.Action),
            CompensationRef = step.Compensation is null ? null : Ref(step.Compensation),
            CompensationPayload = step.Compensation is null ? null : SagaPlanSerialization.Write(step.Compensation),
            ContinueOnFailure = step.ContinueOnFailure,
        })];
    }

    // The ledger's readable action reference: the refusal code, the plugin:operation pair, or the kind.
    private static string Ref(SagaStepPayload payload) =>
        !string.IsNullOrEmpty(payload.RefusalCode) ? payload.RefusalCode
        : payload.Kind == SagaStepKind.PluginOp ? $"{payload.Plugin}:{payload.Operation}"
        : payload.Kind.ToString();
}
