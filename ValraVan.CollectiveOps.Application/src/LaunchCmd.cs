using System;
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>Collective launch: a committed transaction, an elected wave over the
/// manager's whole-field read model, fold, D11 commit, outbox.</summary>
public sealed record LaunchCmd(
    ActionRef Action,
    Goal Goal,
    string ElectionPredicate,
    ElectionMode Mode = ElectionMode.Snapshot,
    BatchPolicy Policy = BatchPolicy.SkipFailed);
