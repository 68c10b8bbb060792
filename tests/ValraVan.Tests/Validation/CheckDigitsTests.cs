/*
 * Checks that the IBAN mod-97 check reports validity and, through its out value, gives the number
 * with spaces removed and letters upper-cased.
 */
using ValraVan.Validation.Primitives;

namespace ValraVan.Tests.Validation;

public class CheckDigitsTests
{
    [Theory]
    [InlineData("GB82 WEST 1234 5698 7654 32", true, "GB82WEST12345698765432")]
    [InlineData("gb82west12345698765432", true, "GB82WEST12345698765432")]
    [InlineData("GB82 WEST 1234 5698 7654 33", false, "")]
    [InlineData("GB8", false, "")]
    [InlineData("GB82-WEST", false, "")]
    public void Iban_mod97_accepts_only_correct_numbers_and_normalises_them(string iban, bool valid, string normalized)
    {
        Assert.Equal(valid, CheckDigits.IsValidIbanMod97(iban, out var result));
        // Every rejected input leaves the out value empty rather than partly normalised, whether
        // it has wrong check digits, is too short or holds a hyphen.
        Assert.Equal(normalized, result);
    }
}
