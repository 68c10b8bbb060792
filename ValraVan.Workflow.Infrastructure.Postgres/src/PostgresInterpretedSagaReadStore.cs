/*
 * Lists and fetches interpreted saga runs by combining two sources: lifecycle columns (completion
 * flag, created and updated times) read directly from the saga instance table, and the full state
 * loaded through the saga state store. Table rows are filtered to those whose SagaType equals the
 * state type's full name. Runs whose state is missing or has an empty plan JSON are left out of
 * both results. Each call opens its own context from the factory and disposes it before returning,
 * so the class keeps no context between calls.
 */
using System.Linq.Expressions;
using Dispatch.IO.Saga.EfCore;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions.Sagas;
using Microsoft.EntityFrameworkCore;
using Dispatch.IO.Saga;

namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>
/// Postgres-backed <see cref="IInterpretedSagaReadStore"/> — reads the
/// orchestrator-managed saga stores via short-lived contexts from the
/// shared <see cref="IDbContextFactory{TContext}"/>.
/// </summary>
public sealed class PostgresInterpretedSagaReadStore
    : IInterpretedSagaReadStore
{
    private readonly IDbContextFactory<WorkflowDbContext> _contextFactory;
    private readonly ISagaStateStore<InterpretedSagaState> _states;

    public PostgresInterpretedSagaReadStore(
        IDbContextFactory<WorkflowDbContext> contextFactory,
        ISagaStateStore<InterpretedSagaState> states)
    {
        _contextFactory = contextFactory;
        _states = states;
    }

    /// <summary>Value of the SagaType column for rows holding an
    /// <see cref="InterpretedSagaState"/>.</summary>
    private static readonly string StateDiscriminator = typeof(InterpretedSagaState).FullName!;

    public async Task<IReadOnlyList<InterpretedSagaRunRow>> ListAsync(
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative limits throw here, before any database work is done.
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        await using WorkflowDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Narrow projection (scalars only); the plan JSON is read separately
        // through the state store.
        var candidateRows = await db.Set<SagaInstanceEntity>()
            .AsNoTracking()
            .Where(x => x.SagaType == StateDiscriminator)
            .OrderByDescending(x => x.UpdatedAt)
            .Take(limit * 10)
            .Select(x => new { x.CorrelationId, x.IsComplete, x.CreatedAt, x.UpdatedAt })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<InterpretedSagaRunRow>(candidateRows.Count);
        // Candidates arrive newest-updated first and keep that order. Up to ten times the limit
        // are fetched to leave room for skipped runs. For example, a limit of 5 scans at most 50
        // candidates, loading each state one at a time, and stops as soon as 5 are kept.
        foreach (var meta in candidateRows)
        {
            InterpretedSagaState? state = await _states.LoadAsync(meta.CorrelationId, cancellationToken).ConfigureAwait(false);
            // Rows whose state is missing or has an empty plan are skipped, matching the null that
            // GetAsync returns for the same case.
            if (state is null || string.IsNullOrEmpty(state.PlanJson))
                continue;

            rows.Add(Project(meta.CorrelationId, state, meta.IsComplete, meta.CreatedAt, meta.UpdatedAt));
            if (rows.Count == limit)
                break;
        }

        return rows;
    }

    public async Task<InterpretedSagaRunRow?> GetAsync(
        string sagaId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sagaId);

        // State is loaded first, so a missing run or an empty plan returns null without ever
        // opening a context.
        InterpretedSagaState? state = await _states.LoadAsync(sagaId, cancellationToken).ConfigureAwait(false);
        if (state is null || string.IsNullOrEmpty(state.PlanJson))
            return null;

        await using WorkflowDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var meta = await db.Set<SagaInstanceEntity>()
            .AsNoTracking()
            .Where(x => x.SagaType == StateDiscriminator && x.CorrelationId == sagaId)
            .Select(x => new { x.IsComplete, x.CreatedAt, x.UpdatedAt })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        // If no metadata row matches, the run is still returned, reported as incomplete with
        // default timestamps rather than failing.
        return Project(sagaId, state, meta?.IsComplete ?? false, meta?.CreatedAt ?? default, meta?.UpdatedAt ?? default);
    }

    /// <summary>
    /// Maps the loaded orchestrator state + its lifecycle metadata onto the
    /// Abstractions-owned projection — the boundary where the hosting
    /// orchestrator's vocabulary (enums, DTOs) is translated into the portable
    /// result model.
    /// </summary>
    private static InterpretedSagaRunRow Project(
        string sagaId, InterpretedSagaState state, bool isComplete,
        DateTimeOffset createdAt, DateTimeOffset updatedAt) =>
        new(
            sagaId,
            state.DefinitionKey,
            state.DefinitionVersion,
            state.Name,
            state.Description,
            isComplete,
            state.TerminationCode,
            createdAt,
            updatedAt,
            [.. state.Steps.Select(s => new InterpretedSagaStepRow(
                s.StepId, s.ActionRef, s.Status.ToString()))]);
}
