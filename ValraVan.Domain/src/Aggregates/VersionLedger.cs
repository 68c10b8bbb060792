using System.Globalization;
using ValraVan.Domain.Events;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Aggregates;

/// <summary>
/// The per-repository work-unit version aggregate — the ROOT owner of every
/// SemVer decision for one repository/line.
///
/// Line model (spec §5.1 / Q3): one ledger per repository line. The ledger is
/// <see cref="Staged"/> iff it is a graduated major (<c>&lt;N&gt;versions</c>) or an
/// explicitly pre-release line; every other line is <b>stageless</b> — its bumps
/// flow straight to a stable release, with no pre-release stage row or cut, ever.
/// A stageless ledger rejects any actual-stage brief (<see cref="ChangeStage"/> /
/// <see cref="StartNewPreReleaseCycle"/> throw).
///
/// For a Staged ledger, at any moment exactly one working version is current:
///   • release         → the line's pre-release reminder IS the coming release's
///                       core version (already advanced by its bumps): e.g. main
///                       idle after v0.0.3 → "0.0.4"; coreui-upgrade after v0.1.6
///                       → "0.1.7".
///   • alpha|beta|rc   → the per-stage lifecycle, prefix-matched to the line's
///                       next core version: e.g. "0.0.4-alpha.1", "...-beta.1",
///                       "...-rc.1" — the SAME core number, kept as the
///                       cycle graduates; release drops the name: "0.0.4".
///
/// Invariants (enforced against the aggregate stream):
///   • a publish is possible only while <see cref="HasPendingBumps"/>;
///   • stage advances forward only (alpha→beta→rc→release — the legacy
///     stable spelling is accepted as release);
///   • pending bumps reset to zero only when a release publish finalizes a core number.
/// </summary>
public class VersionLedger : AggregateRoot
{
    public string TenantId { get; private set; } = string.Empty;

    /// <summary>The backlog event stream (work unit) this ledger derives state from.</summary>
    public string WorkUnitId { get; private set; } = string.Empty;

    /// <summary>The repository line this ledger owns ("main", "coreui-upgrade", "v0.3.0").</summary>
    public string Line { get; private set; } = "main";

    /// <summary>Core last-released version (X.Y.Z) as of bootstrap/finalize; current working version derives from it.</summary>
    public string LastFinalized { get; private set; } = "0.0.0";

    /// <summary>When the core was last finalized (UTC); null until the first release.</summary>
    public DateTime? LastFinalizedAtUtc { get; private set; }

    /// <summary>
    /// The line's lifecycle stage — default <see cref="VersionStages.Release"/>, the
    /// natural state of any line never cut into pre-release. Meaningful only while
    /// <see cref="Staged"/>; a stageless line never cut a pre-release stage, so it is
    /// only ever at (or reset to) this value.
    /// </summary>
    public string Stage { get; private set; } = VersionStages.Release;

    /// <summary>Monotonic counter within the current pre-release stage (alpha.1, alpha.2, ...).</summary>
    public int PreReleaseCounter { get; private set; } = 1;

    /// <summary>The line's lifecycle status ("active" | "superseded" | "maintenance").</summary>
    public string Status { get; private set; } = "active";

    /// <summary>
    /// Whether this ledger has a pre-release <b>stage</b> at all — true iff it is a
    /// graduated major (<c>&lt;N&gt;versions</c>, spawned "…from live main") or was
    /// explicitly cut for pre-release. A stageless ledger (every line off a fresh
    /// history — <c>main</c>, <c>backup-strategy</c>, a feature branch) never cut a
    /// pre-release stage: its bumps flow straight to a stable release. Fixed for the
    /// ledger's life. A line's first release on a fresh history is exactly the
    /// version the ledger seeds ("0.0.1" for this repo), so a stageless line needs
    /// no explicit first-release marker — the seed IS that marker, uniformly.
    /// </summary>
    public bool Staged { get; private set; }

    /// <summary>True when this line never cuts a pre-release stage (no bootstrap-bless needed).</summary>
    public bool IsStageless => !Staged;

    /// <summary>Pending MAJOR bumps not yet finalized; drives the version core.</summary>
    public int PendingMajor { get; private set; }

    /// <summary>Pending MINOR bumps not yet finalized; drives the version core.</summary>
    public int PendingMinor { get; private set; }

    /// <summary>Pending PATCH bumps not yet finalized; drives the version core.</summary>
    public int PendingPatch { get; private set; }

    /// <summary>
    /// The <c>vN</c> maintenance-branch name this line is bound to (spec §5.2, case-4
    /// adoption) — e.g. "v0.x"/"v0.9"/"v1.0" — or null for a line not born/adopted
    /// maintenance. Granted by an explicit event, never by repo visibility: a path-0
    /// origin clone of a maintenance branch is otherwise indistinguishable from a
    /// feature branch, so this is a one-time, auditable adoption.
    /// </summary>
    public string? BoundBranch { get; private set; }

    /// <summary>
    /// This maintenance line's parent line name (e.g. "v0.7" for a "v0.7.20"
    /// line) — recorded at birth (§5.2); null for a mainline line with no parent.
    /// </summary>
    public string? SpawnedFromLine { get; private set; }

    /// <summary>
    /// The commit SHA this line was last released FROM — recorded by every
    /// publish (§5.2), consumed by the next via <c>clean-anchor</c> (§6).
    /// </summary>
    public string? LastReleaseAnchorSha { get; private set; }

    /// <summary>Falsifiable: is there anything publishable? (Protocol §10.)</summary>
    public bool HasPendingBumps => PendingMajor + PendingMinor + PendingPatch > 0;

    /// <summary>
    /// A maintenance (<c>v&lt;major&gt;.&lt;minor&gt;</c>) line accepts PATCH bumps
    /// ONLY (§5.2/§6) — a minor/major against one is a RULE-012-shaped error at
    /// the boundary, never a silent mis-shape into the shared mainline.
    /// </summary>
    public bool IsMaintenance => Status == "maintenance";

    /// <summary>True when this line may legitimately receive a bump of <paramref name="level"/>.</summary>
    public bool AcceptsBumpLevel(string level)
        => !IsMaintenance || level == VersionBumpLevels.Patch;

    public static VersionLedger FromEvents(string id, IEnumerable<IDomainEvent> events)
    {
        // The sequence is read once; a list is used as is, anything else is copied so Count and
        // the indexer can be used.
        var eventArray = events as IReadOnlyList<IDomainEvent> ?? events.ToList();
        var agg = new VersionLedger { Id = id };
        // The first event's time becomes the creation time; an empty stream falls back to the
        // current UTC time.
        agg.CreatedAt = eventArray.Count > 0 ? eventArray[0].OccurredAt : DateTime.UtcNow;
        agg.LoadFromHistory(eventArray);
        return agg;
    }

    /// <summary>
    /// Creates an unstaged ledger (reminder "0.0.1", no pre-release stage) — the default
    /// for any line without an explicit cut.
    /// </summary>
    public static VersionLedger Create(string tenantId, string workUnitId)
        => Create(tenantId, workUnitId, "main");

    /// <summary>
    /// Creates a ledger for the line this stream owns. Each ledger gets its own identity.
    /// </summary>
    /// <param name="seedLastFinalized">Seed core ("0.0.0" fresh → first release "0.0.1");
    /// a maintenance/feature line off a finalized tag passes that tag's core so its next
    /// release continues from it (§5.1/§5.2), no cold start.</param>
    /// <param name="boundBranch">The <c>vN</c> maintenance-branch name this line is
    /// bound to (case-4), or null for a line that is not maintenance.</param>
    /// <param name="spawnedFromLine">This maintenance line's own parent line name
    /// (recorded at birth, §5.2), or null for a mainline line.</param>
    /// <param name="staged">True for a graduated major line (or an explicitly pre-release
    /// line) — it cuts a pre-release stage; false (stageless, default) for any other line,
    /// which never does.</param>
    /// <param name="initialStage">The starting stage when <paramref name="staged"/> is true
    /// (normally "alpha"); ignored when stageless, which is always at "release".</param>
    public static VersionLedger Create(
        string tenantId,
        string workUnitId,
        string line,
        string seedLastFinalized = "0.0.0",
        string? boundBranch = null,
        string? spawnedFromLine = null,
        bool staged = false,
        string initialStage = VersionStages.Release)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(workUnitId);
        ArgumentException.ThrowIfNullOrWhiteSpace(line);
        // The initial stage is checked only for a staged ledger; a stageless one records release
        // whatever is passed.
        if (staged && !VersionStages.IsValid(initialStage))
        {
            throw new ArgumentException($"Unknown initial stage '{initialStage}'.", nameof(initialStage));
        }
        // The identity carries the tenant plus a fresh GUID, so two ledgers for the same line
        // never share an Id.
        var agg = new VersionLedger { Id = $"semver:{tenantId}:{Guid.NewGuid():N}" };
        agg.RaiseEvent(new VersionLedgerCreatedEvent
        {
            LedgerId = agg.Id,
            TenantId = tenantId,
            WorkUnitId = workUnitId,
            Line = line,
            SeedLastFinalized = seedLastFinalized,
            BoundBranch = boundBranch,
            SpawnedFromLine = spawnedFromLine,
            Staged = staged,
            InitialStage = staged ? initialStage : VersionStages.Release
        });
        return agg;
    }

    /// <summary>Records that a node settled at branch or tag scope and owes a version bump.</summary>
    public void RecordBump(string level, Guid triggerItemId, string ruleId, string sourceSystem, string correlationId, string contentType)
    {
        if (!VersionBumpLevels.IsValid(level))
        {
            throw new ArgumentException($"Unknown bump level '{level}'.", nameof(level));
        }
        RaiseEvent(new VersionBumpRecordedEvent
        {
            LedgerId = Id,
            Line = Line,
            Level = level,
            TriggerItemId = triggerItemId,
            RuleId = ruleId,
            SourceSystem = sourceSystem,
            CorrelationId = correlationId,
            ContentType = contentType
        });
    }

    /// <summary>
    /// Advances the stage. Advancing is strictly forward through
    /// alpha→beta→rc→release — the legacy <c>stable</c> spelling is accepted
    /// (normalized to <c>release</c>) with the same rank as release.
    /// A <b>stageless</b> line rejects any stage change outright — it never cuts a
    /// pre-release stage (spec Q3).
    /// </summary>
    public void ChangeStage(string toStage)
    {
        if (IsStageless)
        {
            throw new InvalidOperationException("This line is stageless — staging applies only to graduated major/vN branches.");
        }
        if (!VersionStages.IsValid(toStage))
        {
            throw new ArgumentException($"Unknown stage '{toStage}'.", nameof(toStage));
        }
        // Release and legacy stable share rank 3, so neither can follow the other, and a line at
        // release cannot move by this method; it needs StartNewPreReleaseCycle.
        if (VersionStages.Rank(toStage) <= VersionStages.Rank(Stage))
        {
            throw new InvalidOperationException($"Stage can only advance ({Stage} → {toStage} is not forward).");
        }
        RaiseEvent(new VersionStageChangedEvent { LedgerId = Id, Line = Line, FromStage = Stage, ToStage = toStage });
    }

    /// <summary>
    /// Cut the line into pre-release only from its <b>release</b> stage — prereleasing a
    /// mid-cycle line is a contradiction (spec §5.1). A <b>stageless</b> line rejects this
    /// outright — it never cuts a pre-release stage at all (spec Q3).
    /// </summary>
    public void StartNewPreReleaseCycle(string? reason = null)
    {
        if (IsStageless)
        {
            throw new InvalidOperationException("This line is stageless — staging applies only to graduated major/vN branches.");
        }
        // Only a line at release can open a cycle; the check runs on the applied Stage, which
        // never holds the legacy stable spelling.
        if (Stage != VersionStages.Release)
        {
            throw new InvalidOperationException($"A new pre-release cycle can only start from the release stage (line is at '{Stage}').");
        }
        RaiseEvent(new VersionPreReleaseCycleStartedEvent { LedgerId = Id, Line = Line, FromStage = Stage, Reason = reason });
    }

    /// <summary>
    /// The spec-§5.3 line-lifecycle event for a major bump.
    /// Raises <see cref="VersionLineSpawnedEvent"/> on this ledger's own stream
    /// (the parent); the caller pulls these events and forwards each into
    /// <c>Lineage.Spawn</c> (RULE-016) — a cross-aggregate call this pure aggregate
    /// deliberately does NOT make inline. Does NOT itself mint an initial version
    /// (spec §5.3: no v0.0.0 exists) or change stage.
    /// </summary>
    public void InitiateMajorBump(string newLine, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newLine);
        // A null reason is recorded as "explicit"; the reason gets a "major-bump:" prefix that
        // RecordLineSpawn does not add.
        RaiseEvent(new VersionLineSpawnedEvent { LedgerId = Id, ParentLine = Line, NewLine = newLine, Reason = $"major-bump:{reason ?? "explicit"}" });
    }

    /// <summary>
    /// The graduated-major line a <paramref name="version"/> belongs to (0 when the
    /// major cannot be parsed).
    /// </summary>
    public static int MajorOf(string version)
        => int.TryParse(StripPreRelease(version).Split('.')[0], CultureInfo.InvariantCulture, out var major) ? major : 0;

    /// <summary>
    /// Derives the core X.Y.Z this ledger's next release carries. Bumps PERSIST
    /// while undecided (re-derive each brief) and fold into the release that
    /// finalizes them. The core evolves this line's own way (§5.1): a MAJOR
    /// resets minor.patch; a MINOR resets patch; a PATCH increments patch.
    /// </summary>
    public string DeriveCoreVersion()
    {
        var (major, minor, patch) = ParseVersion(LastFinalized);
        // Only the highest pending level rebases the core; lower counts become the new lower
        // parts. E.g. "1.2.3" with 1 major, 2 minors, 1 patch gives "2.2.1"; with 2 minors and 1
        // patch gives "1.4.1"; with 3 patches only gives "1.2.6".
        if (PendingMajor > 0)
        {
            major += PendingMajor;
            minor = PendingMinor;
            patch = PendingPatch;
        }
        else if (PendingMinor > 0)
        {
            minor += PendingMinor;
            patch = PendingPatch;
        }
        else
        {
            // With nothing pending the result is LastFinalized itself; publishing is blocked in
            // that state by HasPendingBumps.
            patch += PendingPatch;
        }
        return $"{major}.{minor}.{patch}";
    }

    /// <summary>
    /// The reminder for this ledger's working state (spec §5.1, distributed
    /// staging) — while <b>staged</b>, the line's next core version (already advanced
    /// by uncut bumps) carries the current pre-release stage and counter as suffix.
    /// While <b>stageless</b> there is no pre-release stage at all: the next
    /// core version IS the reminder, uniformly — non-PR, peer, maintenance and fresh-history
    /// lines alike (a first release on a fresh history simply reads "0.0.1").
    /// </summary>
    public string DeriveWorkingVersion()
    {
        var core = DeriveCoreVersion();
        if (IsStageless)
        {
            return core; // a stageless line never shows a pre-release stage
        }

        // A staged line at release shows the bare core; an in-cycle line appends stage and
        // counter, e.g. core "0.0.4", stage beta, counter 2 gives "0.0.4-beta.2".
        return Stage == VersionStages.Release
            ? core
            : $"{core}-{Stage}.{PreReleaseCounter}";
    }

    /// <summary>
    /// Publishes the current working version (spec §5.1, distributed staging): a
    /// release-stage or stageless publish finalizes the next core ("0.0.2", "0.1.0",
    /// a maintenance "1.9.0", or a fresh history's own "0.0.1"); an in-cycle publish
    /// cuts the pre-release (e.g. "0.0.4-alpha.1") without finalizing a core — the
    /// ledger stream stays append-only (history is finalized CORE versions).
    /// </summary>
    /// <param name="notes">Optional caller-assigned release notes, stamped on this publish event.</param>
    /// <param name="anchorCommitSha">The SHA this release is anchored to (§5.2);
    /// recorded on the finalizing event for the next release's
    /// <c>clean-anchor</c>. Supplied by the caller, never synthesized here.</param>
    /// <returns>The working version that was just published.</returns>
    /// <exception cref="InvalidOperationException">Nothing is pending to be published.</exception>
    public string Publish(string? notes = null, string? anchorCommitSha = null)
    {
        if (!HasPendingBumps)
        {
            throw new InvalidOperationException("Nothing to publish: no pending bumps since the last release.");
        }

        var finalized = DeriveWorkingVersion();
        RaisePublishEvents(finalized, notes, anchorCommitSha);
        return finalized;
    }

    /// <summary>
    /// Internal overload for ReleaseService — accepts a pre-computed version and
    /// raises the appropriate aggregate event(s).
    ///
    /// This is the staging-aware publish path (spec §5.1, distributed staging): a
    /// <b>release-stage</b> publish (or any stageless publish) finalizes the core
    /// (<see cref="VersionFinalizedEvent"/>). A <b>pre-release-stage</b>
    /// publish (alpha/beta/rc) only bumps the pre-release stage counter
    /// (<see cref="VersionPreReleaseCutEvent"/>) — no core finalized
    /// and nothing released. A stageless line never reaches the latter branch
    /// (<see cref="PublishClosesCycle"/> is always true while unstaged).
    /// </summary>
    internal string Publish(string preComputedVersion, string? notes, string? anchorCommitSha)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(preComputedVersion);

        if (!HasPendingBumps)
        {
            throw new InvalidOperationException("Nothing to publish: no pending bumps since the last release.");
        }

        // The caller's version is stored as given, without comparison to DeriveWorkingVersion; a
        // finalize still strips any suffix before it becomes LastFinalized.
        RaisePublishEvents(preComputedVersion, notes, anchorCommitSha);

        return preComputedVersion;
    }

    /// <summary>
    /// Raises the ledger publish events for a publish (spec §5.1): a
    /// <b>stageless</b> line, or a <b>release-stage</b> publish, FINALIZES the core
    /// (<see cref="VersionFinalizedEvent"/>). A <b>pre-release-stage</b> publish
    /// only bumps the stage counter (<see cref="VersionPreReleaseCutEvent"/>) — nothing is
    /// released.
    /// </summary>
    private void RaisePublishEvents(string version, string? notes, string? anchorCommitSha)
    {
        // Checked again here so every publish path is guarded, even one that skips the public
        // overloads' own checks.
        if (!HasPendingBumps)
        {
            throw new InvalidOperationException("Nothing to publish: no pending bumps since the last release.");
        }

        // This test must stay equal to PublishClosesCycle, since callers read that property to
        // foresee which event a publish raises.
        if (IsStageless || Stage == VersionStages.Release)
        {
            RaiseEvent(new VersionFinalizedEvent
            {
                LedgerId = Id,
                Line = Line,
                FinalizedVersion = version,
                Notes = notes,
                AnchorCommitSha = anchorCommitSha
            });
            return;
        }

        // The anchor SHA is not recorded on a pre-release cut, so LastReleaseAnchorSha moves only
        // on a finalize.
        RaiseEvent(new VersionPreReleaseCutEvent
        {
            LedgerId = Id,
            Line = Line,
            Stage = Stage,
            PreReleaseVersion = version,
            Counter = PreReleaseCounter,
            Notes = notes
        });
    }

    /// <summary>
    /// True when a publish against this ledger's current state FINALIZES a core
    /// (<see cref="VersionFinalizedEvent"/>) — a <b>stageless</b> line always (it never
    /// cuts a pre-release stage), or a <b>release-stage</b> publish; false for an
    /// <b>in-cycle</b> (alpha/beta/rc) publish, which only bumps the stage counter
    /// (<see cref="VersionPreReleaseCutEvent"/>).
    /// </summary>
    public bool PublishClosesCycle => IsStageless || Stage == VersionStages.Release;

    /// <summary>Records a child line spawned from this one (lineage).</summary>
    public void RecordLineSpawn(string newLine, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newLine);
        RaiseEvent(new VersionLineSpawnedEvent { LedgerId = Id, ParentLine = Line, NewLine = newLine, Reason = reason });
    }

    /// <summary>
    /// Flips this line's lifecycle status ("active" | "superseded" | "maintenance")
    /// — spec §5.2. Idempotent: re-asserting the current status is a no-op.
    /// </summary>
    public void ChangeStatus(string status, string? reason)
    {
        if (!Events.VersionLineStatuses.IsValid(status))
        {
            throw new ArgumentException($"Unknown line status '{status}'.", nameof(status));
        }
        // Re-asserting the current status raises no event, so the stream holds only real
        // transitions.
        if (status == Status)
        {
            return;
        }
        RaiseEvent(new VersionLineStatusChangedEvent { LedgerId = Id, Line = Line, Status = status, Reason = reason });
    }

    protected override void Apply(IDomainEvent domainEvent)
    {
        switch (domainEvent)
        {
            case VersionLedgerCreatedEvent e:
                TenantId = e.TenantId;
                WorkUnitId = e.WorkUnitId;
                Line = e.Line;
                // A null or empty seed in the stream replays as "0.0.0", so ParseVersion below
                // always has a number to read.
                LastFinalized = string.IsNullOrEmpty(e.SeedLastFinalized) ? "0.0.0" : e.SeedLastFinalized;
                BoundBranch = e.BoundBranch;
                SpawnedFromLine = e.SpawnedFromLine;
                Staged = e.Staged;
                // A stageless ledger always replays at release, whatever initial stage the event
                // carries, so DeriveWorkingVersion never appends a suffix for it.
                Stage = e.Staged && e.InitialStage != VersionStages.LegacyStable ? e.InitialStage : VersionStages.Release;
                break;
            case VersionBumpRecordedEvent e:
                // An unrecognized level adds nothing here; RecordBump only raises the event for a
                // valid one, so replayed events alone could carry another value.
                switch (e.Level)
                {
                    case VersionBumpLevels.Major: PendingMajor++; break;
                    case VersionBumpLevels.Minor: PendingMinor++; break;
                    case VersionBumpLevels.Patch: PendingPatch++; break;
                }
                break;
            case VersionStageChangedEvent e:
                // The ONE value-change that must be normalised: advancing to the
                // legacy `stable` spelling IS the reset to the unstaged working state at the
                // new core (bare core = working "release"; bare "stable" would read as an
                // in-cycle value and corrupt DeriveWorkingVersion). The event keeps
                // `stable`; the ledger never takes it as its own current value.
                Stage = e.ToStage == VersionStages.LegacyStable ? VersionStages.Release : e.ToStage;
                // Every stage change starts the new stage's suffix at 1, e.g. alpha.3 moves to
                // beta.1.
                PreReleaseCounter = 1;
                break;
            case VersionPreReleaseCutEvent:
                // Each cut advances the counter for the next publish in this stage; e.g. a cut of
                // "0.0.4-alpha.1" leaves the next working version at "0.0.4-alpha.2".
                PreReleaseCounter++;
                break;
            case VersionFinalizedEvent e:
                // Any pre-release suffix is cut off before storing, so LastFinalized stays a bare
                // core; e.g. "0.0.4-rc.2" stores "0.0.4".
                LastFinalized = StripPreRelease(e.FinalizedVersion);
                LastFinalizedAtUtc = e.OccurredAt;
                // A publish without an anchor keeps the previous anchor rather than clearing it.
                if (!string.IsNullOrEmpty(e.AnchorCommitSha))
                {
                    LastReleaseAnchorSha = e.AnchorCommitSha;
                }
                // Only a finalize clears the bumps; a pre-release cut keeps them, so every cut and
                // the closing release derive the same core number.
                PendingMajor = 0;
                PendingMinor = 0;
                PendingPatch = 0;
                break;
            case VersionPreReleaseCycleStartedEvent:
                // A new cycle always opens at alpha with counter 1, whatever stage the event says
                // it came from.
                Stage = VersionStages.Alpha;
                PreReleaseCounter = 1;
                break;
            case VersionLineSpawnedEvent:
                // The parent's state does not change when a child line is spawned.
                break;
            case VersionLineStatusChangedEvent e:
                Status = e.Status;
                break;
        }
    }

    // --- helpers ---

    private static (int Major, int Minor, int Patch) ParseVersion(string version)
    {
        // The split is capped at three parts, so a fourth dot stays in the patch text and makes
        // int.Parse throw; a missing minor or patch reads as 0, e.g. "2" gives (2, 0, 0).
        var parts = StripPreRelease(version).Split('.', 3);
        return (
            int.Parse(parts[0], CultureInfo.InvariantCulture),
            parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0,
            parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0);
    }

    /// <summary>
    /// Splits at the first dash only; a version with no dash comes back whole.
    /// </summary>
    private static string StripPreRelease(string version)
    {
        var dash = version.IndexOf('-', StringComparison.Ordinal);
        return dash < 0 ? version : version[..dash];
    }
}

/// <summary>The closed set of stage-bump levels the ledger records.</summary>
public static class VersionBumpLevels
{
    /// <summary>A simple change, or an EDIT to an existing feature — bugfix-shaped.</summary>
    public const string Patch = "patch";
    /// <summary>A NEW FEATURE added to the product.</summary>
    public const string Minor = "minor";
    /// <summary>INCOMPATIBLE behavior changes — 1.x → 2.x.</summary>
    public const string Major = "major";

    public static bool IsValid(string level)
        => level is Patch or Minor or Major;
}

/// <summary>
/// The closed lifecycle a repository line walks — spec §5.1 (distributed staging).
///
/// Naming parity: <see cref="Release"/> is the stage spelling; <see cref="LegacyStable"/>
/// ("stable") is kept accepted as a backward-compatible input alias, normalized to
/// <see cref="Release"/> on write.
/// </summary>
public static class VersionStages
{
    public const string Alpha = "alpha";
    public const string Beta = "beta";
    public const string Rc = "rc";
    /// <summary>The stage spelling for a line with no open pre-release cycle — the natural state
    /// of any line never cut into pre-release.</summary>
    public const string Release = "release";
    /// <summary>The pre-existing legacy spelling — still accepted
    /// on input, normalized to <see cref="Release"/> on write (spec §5.1).</summary>
    public const string LegacyStable = "stable";

    public static bool IsValid(string stage)
        => stage is Alpha or Beta or Rc or Release or LegacyStable;

    /// <summary>Numeric rank for forward-only stage ordering; -1 for an unrecognized value.</summary>
    public static int Rank(string stage) => stage switch
    {
        Alpha => 0,
        Beta => 1,
        Rc => 2,
        Release => 3,
        LegacyStable => 3,
        _ => -1
    };
}
