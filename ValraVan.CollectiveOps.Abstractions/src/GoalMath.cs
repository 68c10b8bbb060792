/*
 * Classifies a member's standing as achieved or diverged and checks the achieved share against a
 * threshold.
 */
using System;

namespace ValraVan.CollectiveOps.Abstractions
{
    public static class GoalMath
    {
        /// <summary>
        /// Applied or NoOp counts unless the predicate is NotSatisfied.
        /// </summary>
        public static bool IsAchieved(MemberStanding s)
            => s.Predicate == PredicateState.Satisfied ||
               (s.Outcome is MemberActionOutcomeKind.Applied or MemberActionOutcomeKind.NoOp
                && s.Predicate != PredicateState.NotSatisfied);

        public static bool IsDiverged(MemberStanding s)
            => s.Outcome is MemberActionOutcomeKind.Applied or MemberActionOutcomeKind.NoOp
               && s.Predicate == PredicateState.NotSatisfied;

        /// <summary>
        /// A zero total yields 1.0, so an empty set reaches any threshold up to 1.
        /// </summary>
        public static double AchievedFraction(int achieved, int total)
            => total == 0 ? 1.0 : (double)achieved / total;

        public static bool IsGoalReached(int achieved, int total, double threshold)
            => AchievedFraction(achieved, total) >= threshold;
    }
}
