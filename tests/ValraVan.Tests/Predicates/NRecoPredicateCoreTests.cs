/*
 * Checks that NRecoPredicateCore.EvaluateBool reads a condition string against a shared dictionary
 * of variables and returns a boolean. The PredicateEvalOptions preset chosen by each test decides
 * two things: the answer for a blank condition, and whether a name missing from the dictionary is
 * an error. ExtractVariables is tested on its own, as a static helper that lists the names a
 * condition reads.
 */
using ValraVan.Predicates;

namespace ValraVan.Tests.Predicates;

public class NRecoPredicateCoreTests
{
    /// <summary>
    /// Holds one value of each type the conditions compare: decimal, long, double, string and bool,
    /// plus a null entry. The null-forgiving operator lets null sit in a dictionary of non-nullable
    /// object.
    /// </summary>
    private static readonly Dictionary<string, object> Context = new()
    {
        ["amount"] = 150m,
        ["count"] = 3L,
        ["ratio"] = 0.25,
        ["status"] = "open",
        ["approved"] = true,
        ["note"] = null!,
    };

    private readonly NRecoPredicateCore _core = new();

    /// <summary>
    /// The 150.5 row is true only through approved, since 150 is below 150.5. The note row expects
    /// a null variable to equal the empty string. The last row expects a non-boolean result (151)
    /// to evaluate as false under Guard.
    /// </summary>
    [Theory]
    [InlineData("amount > 100 && status == \"open\"", true)]
    [InlineData("amount > 100 && status == \"closed\"", false)]
    [InlineData("amount >= 150.5 || approved", true)]
    [InlineData("!approved || count < 2", false)]
    [InlineData("count == 3 && ratio < 0.5", true)]
    [InlineData("status != \"open\"", false)]
    [InlineData("note == \"\"", true)]
    [InlineData("amount + 1", false)]
    public void Conditions_evaluate_over_the_context(string condition, bool expected)
        => Assert.Equal(expected, _core.EvaluateBool(condition, Context, PredicateEvalOptions.Guard));

    [Theory]
    [InlineData(" ", true)]
    [InlineData("", false)]
    public void Empty_condition_gives_the_preset_default(string condition, bool guard)
    {
        // The guard flag doubles as the expected answer. Whitespace under Guard must give true,
        // and an empty string under GoalPredicate must give false.
        var options = guard ? PredicateEvalOptions.Guard : PredicateEvalOptions.GoalPredicate;
        Assert.Equal(guard, _core.EvaluateBool(condition, Context, options));
    }

    [Fact]
    public void A_condition_that_does_not_parse_throws()
        => Assert.ThrowsAny<Exception>(() => _core.EvaluateBool("amount >", Context, PredicateEvalOptions.Guard));

    [Fact]
    public void Validation_conditions_refuse_undeclared_variables_but_not_literals()
    {
        // Under ValidationCondition the unknown name throws. The message ends with that single
        // name, so the quoted "0.0" literal is not reported as a variable.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            _core.EvaluateBool("missing == \"0.0\" && amount > 0", Context, PredicateEvalOptions.ValidationCondition));
        Assert.EndsWith(": missing", ex.Message);
        // The same unknown name under Guard evaluates to false instead of throwing.
        Assert.False(_core.EvaluateBool("missing == \"x\"", Context, PredicateEvalOptions.Guard));
    }

    [Fact]
    public void Variables_are_the_identifiers_a_condition_reads()
        => Assert.Equal(
            ["pull_request", "status", "x"],
            NRecoPredicateCore.ExtractVariables("pull_request.state == \"open\" && status != \"0.0\" && x > 1").Order());
}
