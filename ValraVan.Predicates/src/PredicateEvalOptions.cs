/*
 * Holds two evaluation flags in a readonly record struct, with four named presets; Guard and
 * Trigger carry identical values, so they compare equal.
 */
namespace ValraVan.Predicates;

public readonly record struct PredicateEvalOptions(
    bool EmptyResult,
    bool RequireDeclaredVariables)
{
    public static PredicateEvalOptions Guard => new(EmptyResult: true, RequireDeclaredVariables: false);

    public static PredicateEvalOptions Trigger => new(EmptyResult: true, RequireDeclaredVariables: false);

    /// <summary>
    /// The only preset with EmptyResult false.
    /// </summary>
    public static PredicateEvalOptions GoalPredicate => new(EmptyResult: false, RequireDeclaredVariables: false);

    /// <summary>
    /// The only preset that sets RequireDeclaredVariables.
    /// </summary>
    public static PredicateEvalOptions ValidationCondition =>
        new(EmptyResult: true, RequireDeclaredVariables: true);
}
