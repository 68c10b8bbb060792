/*
 * Immutable record of whether one member, by id, satisfied a predicate.
 */
namespace ValraVan.CollectiveOps.Abstractions;

public sealed record MemberPredicateResult(string MemberId, bool Satisfied);
