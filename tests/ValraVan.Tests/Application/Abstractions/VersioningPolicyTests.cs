/*
 * Checks VersioningPolicyVocabulary.Validate. A default VersioningPolicyConfig passes with a null
 * error, and an unknown value on any one of five axes fails with an error starting with that axis
 * name and a colon.
 */
using ValraVan.Application.Abstractions.Versioning;

namespace ValraVan.Tests.Application.Abstractions;

public class VersioningPolicyTests
{
    [Fact]
    public void Default_config_is_valid()
        => Assert.Equal((true, (string?)null), VersioningPolicyVocabulary.Validate(new VersioningPolicyConfig()));

    [Theory]
    [InlineData("BumpSignalMode")]
    [InlineData("GraduationTopology")]
    [InlineData("ChangelogSource")]
    [InlineData("VersionScheme")]
    [InlineData("MaintenanceAccepts")]
    public void Unknown_axis_value_is_rejected_naming_the_axis(string axis)
    {
        var c = new VersioningPolicyConfig();
        // Each case changes exactly one axis on a `with` copy of the default, so the error can
        // only come from that axis. The ChangelogSource case shows that an empty string also
        // counts as unknown.
        c = axis switch
        {
            "BumpSignalMode" => c with { BumpSignalMode = "Manual" },
            "GraduationTopology" => c with { GraduationTopology = "x" },
            "ChangelogSource" => c with { ChangelogSource = "" },
            "VersionScheme" => c with { VersionScheme = "romver" },
            _ => c with { MaintenanceAccepts = "all" },
        };

        var (valid, error) = VersioningPolicyVocabulary.Validate(c);

        Assert.False(valid);
        Assert.StartsWith(axis + ":", error);
    }
}
