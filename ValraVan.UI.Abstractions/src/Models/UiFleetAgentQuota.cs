/*
 * Records for an agent's call quota, with nullable count and reset time, and for a timestamped
 * fleet snapshot of bridges plus a separate list of orphan agents.
 */
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

public sealed record UiFleetAgentQuota(
    int? RemainingCalls,
    DateTime? ResetAt,
    bool AutoOptedOut);

public sealed record UiFleet(
    IReadOnlyList<UiFleetBridge> Bridges,
    IReadOnlyList<UiFleetAgent> OrphanAgents,
    DateTime SnapshotAt);
