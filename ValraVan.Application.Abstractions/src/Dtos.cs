namespace ValraVan.Application.Abstractions;

/// <summary>
/// A Bridge self-enrollment record (spec §1.10.3.4).
///
/// <para><b>Shape.</b> Carries the durable facts collected at the four-step trust ceremony. Bridges are
/// outbound-only (they connect TO the Portal); the Portal records a persistent <c>BridgeId</c> plus the
/// tenant the operator-identity principal belongs to. Operator identity reuses the existing 1.10.1
/// identity principal rather than minting a credential here.</para>
/// </summary>
/// <param name="BridgeId">Immutable identifier for this Bridge.</param>
/// <param name="TenantId">Tenant the enrolling operator belongs to; the Portal's server-set owner token.</param>
/// <param name="UserSub">Operator account <c>sub</c> under the tenant scope.</param>
/// <param name="ClientId">Operator identity client id that enrolled the bridge.</param>
/// <param name="DisplayName">Stable human-recognizable name carried over the tunnel on reconnect.</param>
/// <param name="EnrolledAtUnix">UTC Unix seconds when the trust ceremony completed.</param>
/// <param name="LastSeenUnix">UTC Unix seconds of the last authenticated tunnel transition.</param>
public sealed record BridgeRegistryEntry(
    string BridgeId,
    string TenantId,
    string UserSub,
    string ClientId,
    string DisplayName,
    long EnrolledAtUnix,
    long LastSeenUnix);

/// <summary>
/// Import options for a focus workspace materialization (spec §1.8.1.3 / §1.19.4.5.11).
///
/// <para><b>Shape.</b> Selects which slices of the provider's committed state are copied into the
/// portal-side shadow. By default everything is imported.</para>
/// </summary>
/// <param name="ImportMemories">Whether to copy curated Working-Memory lemmas into the shadow.</param>
/// <param name="HardLinkExperiences">Whether to hard-link the provider's committed XTable rows
/// into the shadow's sandbox rather than copying bytes.</param>
/// <param name="ExperienceFilter">Optional experience-schema filter (§1.6.4); <c>null</c> (the default
/// when unsupplied by the caller) imports everything the provider has committed.</param>
public record FocusImportOptions(
    bool ImportMemories = true,
    bool HardLinkExperiences = true,
    string[]? ExperienceFilter = null);

/// <summary>
/// A commit request against a focused shadow provider (spec §1.8.1.3):
/// <c>focus_commit_workspace { snapshot_hash, summary, target_provider_id }</c>.
///
/// <para><b>Shape.</b> Carries the operator identity the commit is attributed to plus the caller's
/// freeform lineage summary and the switches that select what the commit lands in the target.</para>
/// </summary>
/// <param name="CommittedBy">Operator identity that triggered the commit — the runtime caller's
/// subject / principal identity.</param>
/// <param name="Summary">Optional freeform lineage summary (spec §1.8.1.3's <c>summary</c> parameter).</param>
/// <param name="LandExperiences">Whether to copy the snapshot's Experiences columnar storage into the
/// target provider. Defaults to <c>true</c>.</param>
/// <param name="PurgeWorkingData">Whether to also copy the snapshot's Working Memory into the target
/// and remove the focus's workspace membership (spec §1.8.3 step 8). Defaults to <c>true</c>.</param>
public record FocusCommitRequest(
    string CommittedBy,
    string? Summary = null,
    bool LandExperiences = true,
    bool PurgeWorkingData = true);

/// <summary>
/// The result an adapter returns to the Host's commit endpoint after a lineage-bearing commit
/// completes (spec §1.8.1.3).
/// </summary>
/// <param name="Success">Whether the commit completed.</param>
/// <param name="SnapshotId">The snapshot id the commit recorded as its predecessor (the "from_hash"
/// of the lineage edge).</param>
/// <param name="MemoriesPreserved">Count of memory records copied from the focus's Working Memory
/// into the target on commit.</param>
/// <param name="ExperiencesLanded">Count of Experience rows copied from the snapshot's columnar
/// storage into the target on commit.</param>
/// <param name="CachePurged">Count of file/directory entries removed during the post-commit
/// Experiences-cache purge.</param>
/// <param name="Error">Human-readable failure detail when <see cref="Success"/> is <c>false</c>;
/// <c>null</c> on success.</param>
public record FocusCommitResult(
    bool Success,
    string SnapshotId,
    int MemoriesPreserved,
    int ExperiencesLanded,
    int CachePurged,
    string? Error);
