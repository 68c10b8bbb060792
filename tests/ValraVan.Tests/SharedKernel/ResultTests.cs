/*
 * Covers Result<T> and the valueless Result. The tests check the success and failure factories,
 * Match picking exactly one of two branches, and the Code strings that the Error factories
 * produce.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Tests.SharedKernel;

public class ResultTests
{
    [Fact]
    public void Success_carries_the_value_and_match_takes_the_success_branch()
    {
        var result = Result<int>.Success(41);

        Assert.True(result.IsSuccess);
        Assert.False(result.IsFailure);
        Assert.Null(result.Error);
        // 41 comes back as "42", which shows the success branch received the value.
        Assert.Equal("42", result.Match(v => (v + 1).ToString(), e => e.Code));
    }

    [Fact]
    public void Failure_carries_the_error_and_match_takes_the_failure_branch()
    {
        var result = Result<string>.Failure(new Error("invalid_input", "id is required"));

        Assert.True(result.IsFailure);
        Assert.Null(result.Value);
        // An Error renders as its code, a colon and a space, then its message.
        Assert.Equal("invalid_input: id is required", result.Match(v => v, e => e.ToString()));
    }

    [Fact]
    public void Failure_from_message_and_code_keeps_each_in_its_place()
    {
        // This overload takes the message first and the code second, while the Error constructor
        // below takes the code first.
        var result = Result<object>.Failure("Focus encoding failed", ResultErrorCodes.ProcessingFailed);

        Assert.Equal(new Error("processing_failed", "Focus encoding failed"), result.Error);
    }

    [Fact]
    public void Valueless_result_matches_by_outcome()
    {
        Assert.Equal("ok", Result.Success().Match(() => "ok", e => e.Code));
        Assert.Equal(ErrorCodes.NotFound, Result.Failure(Error.NotFound("Experience", "e1")).Match(() => "ok", e => e.Code));
    }

    [Theory]
    [InlineData("not_found")]
    [InlineData("validation")]
    [InlineData("conflict")]
    [InlineData("internal_error")]
    public void Error_factories_use_the_wire_codes_callers_switch_on(string code)
    {
        // Each factory must yield the exact code string of its row, and NotFound quotes the id in
        // its message.
        var error = code switch
        {
            "not_found" => Error.NotFound("Experience", "e1"),
            "validation" => Error.Validation("bad"),
            "conflict" => Error.Conflict("taken"),
            _ => Error.Internal("boom"),
        };

        Assert.Equal(code, error.Code);
        if (code == "not_found") Assert.Contains("'e1'", error.Message);
    }
}
