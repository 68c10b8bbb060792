/*
 * Checks that a staged line created at the LegacyStable stage publishes 0.0.1 as a final release
 * after one patch bump and records it as LastFinalized.
 */
using ValraVan.Domain.Aggregates;

namespace ValraVan.Tests.Domain;

public class VersionLedgerTests
{
    [Fact]
    public void A_staged_line_created_at_the_legacy_stable_stage_publishes_a_final_release()
    {
        var ledger = VersionLedger.Create("t1", "wu1", "main", staged: true, initialStage: VersionStages.LegacyStable);
        ledger.RecordBump(VersionBumpLevels.Patch, Guid.NewGuid(), "r1", "git", "c1", "code");

        Assert.Equal("0.0.1", ledger.Publish());
        Assert.Equal("0.0.1", ledger.LastFinalized);
    }
}
