/*
 * Checks that SemVer.TryParse reads major, minor, patch, prerelease and build metadata, that
 * ToString gives back the input text unchanged, and that malformed text returns null rather than
 * throwing.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Tests.Application.Abstractions;

public class SemVerTests
{
    [Theory]
    [InlineData("1.2.3", 1, 2, 3, null, null)]
    [InlineData("0.0.0", 0, 0, 0, null, null)]
    [InlineData("10.20.30-rc.1", 10, 20, 30, "rc.1", null)]
    [InlineData("1.0.0-alpha+sha.5114f85", 1, 0, 0, "alpha", "sha.5114f85")]
    public void TryParse_reads_every_part(string text, int major, int minor, int patch, string? pre, string? build)
    {
        var v = SemVer.TryParse(text);

        Assert.Equal(new SemVer(major, minor, patch, pre, build), v);
        Assert.Equal(text, v!.ToString());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("$(VersionPrefix)")]
    [InlineData("1.2")]
    [InlineData("1.2.3.4")]
    [InlineData("01.2.3")]
    [InlineData("1.2.3-01")]
    [InlineData(" 1.2.3")]
    [InlineData("v1.2.3")]
    [InlineData("99999999999.0.0")]
    public void TryParse_returns_null_for_non_semver(string? text)
        => Assert.Null(SemVer.TryParse(text));
}
