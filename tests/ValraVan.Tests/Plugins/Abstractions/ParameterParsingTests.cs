/*
 * Covers lenient reading of JSON tool parameters, where clients may send numbers and booleans as
 * strings. Also covers a decimal parser for user text that takes a comma or a dot as the decimal
 * point but refuses any value that can be read two ways.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Tests.Plugins.Abstractions;

public class ParameterParsingTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void Quoted_numbers_and_booleans_from_mcp_clients_are_accepted()
    {
        var p = Json("""{"size":"16","n":7,"frac":16.5,"gate":"true","off":false}""");

        // The quoted 16 is read as 16. The fractional 16.5 is not an integer and falls back to the
        // default, as do an absent key and a root that is not an object.
        Assert.Equal(16, JsonParameters.Number(p, "size", 0));
        Assert.Equal(7, JsonParameters.Number(p, "n", 0));
        Assert.Equal(-1, JsonParameters.Number(p, "frac", -1));
        Assert.Equal(-1, JsonParameters.Number(p, "missing", -1));
        Assert.True(JsonParameters.Flag(p, "gate", false));
        Assert.False(JsonParameters.Flag(p, "off", true));
        Assert.Equal(3, JsonParameters.Number(Json("[1]"), "size", 3));
    }

    [Fact]
    public void A_missing_required_number_names_what_was_received()
    {
        // The error message quotes the text received, or says absent when the key is missing.
        var ex = Assert.Throws<KeyNotFoundException>(() => JsonParameters.RequiredNumber(Json("""{"size":"big"}"""), "size"));
        Assert.Contains("the text 'big'", ex.Message);
        Assert.Contains("absent", Assert.Throws<KeyNotFoundException>(() => JsonParameters.RequiredNumber(Json("{}"), "size")).Message);
    }

    [Theory]
    [InlineData("1234,56", true, "1234.56")]
    [InlineData(" -1.5 ", true, "-1.5")]
    [InlineData("0,123", true, "0.123")]
    [InlineData("1.2345", true, "1.2345")]
    [InlineData("1,234", false, "0")]
    [InlineData("1.234,56", false, "0")]
    [InlineData("1,234,567", false, "0")]
    [InlineData("1e3", false, "0")]
    [InlineData(null, false, "0")]
    public void User_decimals_take_one_separator_and_refuse_ambiguous_grouping(string? raw, bool ok, string expected)
    {
        Assert.Equal(ok, UserDecimal.TryParse(raw, out var value));
        Assert.Equal(decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), value);
    }

    [Fact]
    public void The_refusal_message_offers_both_readings_of_an_ambiguous_value()
    {
        // The message gives both readings of -1,234: grouped, as -1234, or as a decimal written
        // with a fourth digit, -1,2340, which would then parse without doubt.
        var message = UserDecimal.RefusalMessage("-1,234");
        Assert.Contains("-1234", message);
        Assert.Contains("-1,2340", message);
    }
}
