/*
 * Drives a saga's ordered steps against a ledger of step entries held in TState and persisted
 * through ISagaStateStore, handling one operation per correlation id at a time. Each public entry
 * point (run, resume, expire, cancel) validates its arguments and then hands an operation to
 * InScopeAsync. InScopeAsync creates a DI scope, builds an Executor from the store, the registered
 * step resolvers and the optional alarms, and runs the operation under a keyed async lock on saga
 * name plus correlation id. The Executor moves forward through the ledger with AdvanceAsync and
 * walks backward with CompensateAsync to undo completed or in-doubt steps. DeriveOutcome turns the
 * ledger into the SagaRunOutcome that every entry point returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dispatch.IO.Transport;

namespace Dispatch.IO.Saga;

/// <summary>
/// Runs a saga's steps in order against a persisted step ledger: write-ahead, suspend, resume, compensate and the
/// timeout sweep.
/// </summary>
/// <remarks>
/// <para>
/// Each invocation is written ahead of running, so a step left <c>Running</c> by an interrupted run is known to be
/// in doubt.
/// </para>
/// <para>
/// Step failures are persisted, not thrown — when a step returns a failed result the runner records it and keeps
/// going (or compensates). Exceptions are reserved for malformed input, cancellation and storage failures.
/// </para>
/// </remarks>
internal sealed class SagaStepRunner<TState, TContext> : ISagaStepRunner<TState, TContext>
    where TState : class, IOrchestratedSagaState, new()
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Serializes operations per saga-and-correlation key; InScopeAsync holds it for the whole
    /// operation, including every load and save.
    /// </summary>
    private readonly KeyedAsyncLock _locks;
    private readonly SagaStepOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Computed once from the registry, then used in the lock key and handed to alarms as the
    /// saga's identity.
    /// </summary>
    private readonly string _sagaName;

    public SagaStepRunner(IServiceScopeFactory scopeFactory, KeyedAsyncLock locks,
        SagaStepOptions options, SagaRegistry registry, ILogger<SagaStepRunner<TState, TContext>> logger)
    {
        _scopeFactory = scopeFactory;
        _locks = locks;
        _options = options;
        _logger = logger;
        _sagaName = SagaStepNaming.For<TState>(registry);
    }

    /// <summary>
    /// Starts or continues a run. It loads the state or creates a fresh one, and returns the stored
    /// outcome unchanged if the saga is already complete. Otherwise it seeds the ledger from the
    /// plan, or checks the plan against the stored ledger, and advances from the first step that is
    /// not done.
    /// </summary>
    public Task<SagaRunOutcome> RunAsync(string correlationId, IReadOnlyList<SagaStep> steps,
        TContext context, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);
        ArgumentNullException.ThrowIfNull(steps);

        return InScopeAsync(correlationId, async (exec, token) =>
        {
            var state = await exec.LoadOrCreateAsync(correlationId, token);

            // A completed saga is not re-run, so calling RunAsync again with the same id only
            // reports the stored outcome.
            if (state.IsComplete)
                return DeriveOutcome(state);

            // On a first run, warn when only some of the steps have a compensation.
            if (state.Steps.Count == 0)
            {
                // Coverage is computed from the supplied plan, not the ledger, because the ledger
                // is still empty at this point.
                var coverage = SagaCompensationCoverage.Of(steps);
                if (coverage.IsPartial)
                    SagaStepLog.PartialCompensationCoverage(_logger, correlationId,
                        coverage.Compensable, coverage.Total,
                        string.Join(", ", coverage.UncompensatedStepIds));
            }

            // Must come before AdvanceAsync. On a first run it builds the Pending entries that
            // AdvanceAsync walks; on a later run it throws if the plan's step ids differ from the
            // stored ledger.
            SeedLedger(state, steps);
            return await exec.AdvanceAsync(state, context, token);
        }, ct);
    }

    /// <summary>
    /// Applies an external result to the suspended step and then continues, re-suspends or fails
    /// according to resolution.Outcome. Resume requires stored state; unlike RunAsync it never
    /// creates one.
    /// </summary>
    public Task<SagaRunOutcome> ResumeAsync(string correlationId, SagaStepResult resolution,
        TContext context, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);
        ArgumentNullException.ThrowIfNull(resolution);

        return InScopeAsync(correlationId, async (exec, token) =>
        {
            var state = await exec.RequireAsync(correlationId, "resume", token);

            if (state.IsComplete)
                return DeriveOutcome(state);

            // Only the first suspended entry is considered; AdvanceAsync returns as soon as a step
            // suspends, so the steps after it stay Pending.
            var index = IndexOf(state, SagaStepStatus.Suspended);
            if (index < 0)
                throw new InvalidOperationException(
                    $"Cannot resume saga '{correlationId}': no step is suspended.");

            var entry = state.Steps[index];

            switch (resolution.Outcome)
            {
                case SagaStepOutcome.Completed:
                    // Clearing the token and deadline keeps a stale resume token out of the
                    // ledger; AdvanceAsync then passes over this Completed entry and invokes the
                    // next Pending one.
                    entry.Status = SagaStepStatus.Completed;
                    entry.Output = resolution.Output;
                    entry.ResumeToken = null;
                    entry.ResumeDeadline = null;
                    await exec.SaveAsync(state, token);
                    return await exec.AdvanceAsync(state, context, token);

                case SagaStepOutcome.Suspended:
                    // The step stays suspended; only its resume token and deadline are replaced.
                    entry.ResumeToken = resolution.ResumeToken;
                    entry.ResumeDeadline = resolution.ResumeDeadline;
                    await exec.ArmAsync(state, entry, token); // the deadline may have moved
                    await exec.SaveAsync(state, token);
                    // DeriveOutcome reads the new token and deadline back from the entry, so the
                    // caller gets a Suspended outcome carrying the replacements.
                    return DeriveOutcome(state);

                // Any other outcome counts as failure. With ContinueOnFailure the run goes on to
                // the next step. Otherwise compensation starts at this index, and CompensateAsync
                // passes over this entry because it is Failed rather than Completed, so only
                // earlier steps are undone.
                default:
                    entry.Status = SagaStepStatus.Failed;
                    entry.ErrorCode = resolution.ErrorCode;
                    entry.ErrorMessage = resolution.ErrorMessage;
                    entry.ResumeToken = null;
                    entry.ResumeDeadline = null;
                    await exec.SaveAsync(state, token);
                    return entry.ContinueOnFailure
                        ? await exec.AdvanceAsync(state, context, token)
                        : await exec.CompensateAsync(state, context, index, token);
            }
        }, ct);
    }

    /// <summary>
    /// Called when a step's deadline alarm fires. It returns null when there is no stored state,
    /// the saga is complete, no step is suspended, or the suspended step is not stepId (ordinal
    /// comparison). Otherwise the step is failed with a timeout code and the saga is compensated
    /// from it.
    /// </summary>
    public async Task<SagaRunOutcome?> ExpireAsync(string correlationId, string stepId,
        TContext context, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);
        ArgumentException.ThrowIfNullOrEmpty(stepId);

        // Set inside the operation only once the step has actually been expired, which separates a
        // real expiry from the ignored cases.
        var expired = false;

        var outcome = await InScopeAsync(correlationId, async (exec, token) =>
        {
            var state = await exec.LoadAsync(correlationId, token);

            // An alarm outliving its saga is the common case: the reply arrived, the step completed, the
            // alarm then fired. Ignoring it is correct and is what keeps a timer from demanding that every
            // saga store keep an index of live alarms.
            if (state is null || state.IsComplete)
                return null;

            var index = IndexOf(state, SagaStepStatus.Suspended);
            // Matching on stepId means a late alarm for an earlier suspension does nothing once
            // the saga has suspended on a different step.
            if (index < 0 || !string.Equals(state.Steps[index].StepId, stepId, StringComparison.Ordinal))
                return null;

            var entry = state.Steps[index];
            entry.Status = SagaStepStatus.Failed;
            // ContinueOnFailure is not consulted here: a timed-out step leads straight to
            // compensation.
            entry.ErrorCode = "saga.step.timeout";
            entry.ErrorMessage = "The step was still waiting when its deadline passed.";
            entry.ResumeToken = null;
            entry.ResumeDeadline = null;
            await exec.SaveAsync(state, token);

            SagaStepLog.StepTimedOut(_logger, correlationId, stepId);
            expired = true;

            // Compensation starts at the timed-out index; that entry is Failed, so only the
            // completed or in-doubt steps before it are undone.
            return await exec.CompensateAsync(state, context, index, token);
        }, ct);

        // The outcome is returned only when this call expired the step; in every ignored case the
        // result is null.
        return expired ? outcome : null;
    }

    /// <summary>
    /// Ends a live saga by compensation. It sets a cancellation termination code, fails the
    /// suspended step if there is one, and compensates backward from the last entry. A completed
    /// saga is left as it is and its stored outcome returned.
    /// </summary>
    public Task<SagaRunOutcome> CancelAsync(string correlationId, TContext context, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);

        return InScopeAsync(correlationId, async (exec, token) =>
        {
            var state = await exec.RequireAsync(correlationId, "cancel", token);

            if (state.IsComplete)
                return DeriveOutcome(state);

            // Set before CompensateAsync, whose ??= then keeps it instead of deriving a code, so
            // DeriveOutcome reports the cancellation code even when no step failed.
            state.TerminationCode = "saga.run.cancelled";

            var suspended = IndexOf(state, SagaStepStatus.Suspended);
            if (suspended >= 0)
            {
                var entry = state.Steps[suspended];
                entry.Status = SagaStepStatus.Failed;
                entry.ErrorCode = "saga.run.cancelled";
                entry.ErrorMessage = "The run was cancelled while this step was waiting.";
                entry.ResumeToken = null;
                entry.ResumeDeadline = null;
            }

            // Starting at the last index covers the whole ledger; Pending and Failed entries are
            // passed over. With an empty ledger the index is -1 and the loop does not run.
            return await exec.CompensateAsync(state, context, state.Steps.Count - 1, token);
        }, ct);
    }

    /// <summary>
    /// Runs one operation under a fresh DI scope and the per-saga lock. The scope, and with it the
    /// store and resolvers, stays alive until the operation's task finishes, because the await of
    /// the operation sits inside both using declarations.
    /// </summary>
    private async Task<SagaRunOutcome> InScopeAsync(string correlationId,
        Func<Executor, CancellationToken, Task<SagaRunOutcome>> operation, CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var provider = scope.ServiceProvider;

        var store = provider.GetRequiredService<ISagaStateStore<TState>>();

        // Resolvers are copied in registration order; Resolve tries them in that order and the
        // first non-null action wins.
        var resolvers = new List<ISagaStepResolver<TContext>>();
        resolvers.AddRange(provider.GetServices<ISagaStepResolver<TContext>>());

        // GetService rather than GetRequiredService: without a registered ISagaStepAlarms,
        // ArmAsync does nothing and deadlines are not scheduled.
        var alarms = provider.GetService<ISagaStepAlarms>();
        var exec = new Executor(store, resolvers, alarms, _sagaName, _options, _logger);

        // Example: saga name Orders and correlation id 42 give the key Orders::42, so two sagas
        // sharing a correlation id do not block each other.
        var key = $"{_sagaName}::{correlationId}";
        // The lock is taken before any state is loaded, so the load, the changes and the saves all
        // happen under one hold. It is released when the operation completes or throws.
        using var _ = await _locks.AcquireAsync(key, ct).ConfigureAwait(false);

        return await operation(exec, ct);
    }

    /// <summary>
    /// Builds the ledger on a first run by copying each plan step into a Pending entry. On later
    /// runs it accepts an empty plan, and otherwise requires the same step ids in the same order.
    /// Payloads and refs are not compared, so the stored copies stay in use.
    /// </summary>
    private static void SeedLedger(TState state, IReadOnlyList<SagaStep> steps)
    {
        if (state.Steps.Count == 0)
        {
            foreach (var step in steps)
                state.Steps.Add(new SagaStepEntry
                {
                    StepId = step.StepId,
                    ActionRef = step.ActionRef,
                    Payload = step.Payload,
                    CompensationRef = step.CompensationRef,
                    CompensationPayload = step.CompensationPayload,
                    ContinueOnFailure = step.ContinueOnFailure,
                    Status = SagaStepStatus.Pending,
                });

            return;
        }

        if (steps.Count == 0)
            return; // resuming a caller that did not re-supply the plan

        // Example: stored ids A, B, C and plan A, C, B match in count but differ at index 1; plan
        // A, B fails on count before the loop runs.
        var same = steps.Count == state.Steps.Count;
        for (var i = 0; same && i < steps.Count; i++)
            same = string.Equals(steps[i].StepId, state.Steps[i].StepId, StringComparison.Ordinal);

        if (!same)
            // Continuing a partly executed run under a different plan would produce an outcome nobody could
            // explain — so it is refused rather than guessed at. Resume with the original plan instead.
            throw new InvalidOperationException(
                $"Saga '{state.CorrelationId}' already has a step ledger that does not match the supplied plan. " +
                "Continuing a partly executed run with a different plan would produce an outcome nobody can explain.");
    }

    /// <summary>
    /// Linear scan that returns the index of the first entry with the given status, or -1.
    /// </summary>
    private static int IndexOf(TState state, SagaStepStatus status)
    {
        for (var i = 0; i < state.Steps.Count; i++)
            if (state.Steps[i].Status == status)
                return i;

        return -1;
    }

    /// <summary>
    /// Returns the first entry, in ledger order, that has an error code and does not continue on
    /// failure. Status is not checked, so an in-doubt or orphaned step still counts after
    /// compensation changes its status.
    /// </summary>
    private static SagaStepEntry? FirstFailure(TState state)
    {
        foreach (var entry in state.Steps)
            if (!entry.ContinueOnFailure && entry.ErrorCode != null)
                return entry;

        return null;
    }

    /// <summary>
    /// Maps the ledger to a run outcome. An incomplete saga with a suspended step reports Suspended
    /// with that step's token and deadline. Otherwise the result is Completed only with no counted
    /// failure, no termination code and no CompensationFailed entry; a failed compensation gives
    /// CompensationPartial, and anything else gives Failed.
    /// </summary>
    private static SagaRunOutcome DeriveOutcome(TState state)
    {
        // A copy of the list: entries added or removed later do not show in the returned Steps,
        // though the entry objects themselves are shared.
        var ledger = state.Steps.ToArray();

        // An incomplete saga with no suspended step falls through to the failure checks, as when
        // AdvanceAsync stops at an Orphaned or a non-continuing Failed entry.
        if (state.IsComplete == false)
        {
            var suspended = IndexOf(state, SagaStepStatus.Suspended);
            if (suspended >= 0)
            {
                var entry = state.Steps[suspended];
                return new SagaRunOutcome
                {
                    Status = SagaRunStatus.Suspended,
                    SuspendedStepId = entry.StepId,
                    ResumeToken = entry.ResumeToken,
                    ResumeDeadline = entry.ResumeDeadline,
                    Steps = ledger,
                };
            }
        }

        // A step that failed with <c>ContinueOnFailure</c> does not fail the run, so it is not counted here. A run
        // is clean only with no such failure, no termination code and no compensation that failed.
        var failed = FirstFailure(state);

        var compensationFailed = false;
        foreach (var entry in state.Steps)
            if (entry.Status == SagaStepStatus.CompensationFailed)
            { compensationFailed = true; break; }

        if (failed is null && state.TerminationCode is null && !compensationFailed)
            return new SagaRunOutcome
            {
                Status = SagaRunStatus.Completed,
                Steps = ledger,
            };

        // Example: step B failed with code X and undoing A failed gives CompensationPartial,
        // FailedStepId B and ErrorCode X. A cancellation with no counted failure gives Failed, no
        // FailedStepId and the termination code as ErrorCode.
        var outcome = new SagaRunOutcome
        {
            Status = compensationFailed ? SagaRunStatus.CompensationPartial : SagaRunStatus.Failed,
            FailedStepId = failed?.StepId,
            ErrorCode = failed?.ErrorCode ?? state.TerminationCode,
            ErrorMessage = failed?.ErrorMessage,
            Steps = ledger,
        };
        return outcome;
    }

    // ------------------------------------------------------------ Executor
    private sealed class Executor
    {
        /// <summary>
        /// An Executor holds the scoped store and resolvers for a single InScopeAsync call and is
        /// not kept after it.
        /// </summary>
        private readonly ISagaStateStore<TState> _store;
        private readonly IReadOnlyList<ISagaStepResolver<TContext>> _resolvers;
        private readonly ISagaStepAlarms? _alarms;
        private readonly string _sagaName;
        private readonly SagaStepOptions _options;
        private readonly ILogger _logger;

        public Executor(ISagaStateStore<TState> store, IReadOnlyList<ISagaStepResolver<TContext>> resolvers,
            ISagaStepAlarms? alarms, string sagaName, SagaStepOptions options, ILogger logger)
        {
            _store = store;
            _resolvers = resolvers;
            _alarms = alarms;
            _sagaName = sagaName;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// Schedules an alarm only when alarms are registered and the entry has a deadline; a
        /// suspension without a deadline gets no alarm from here.
        /// </summary>
        public Task ArmAsync(TState state, SagaStepEntry entry, CancellationToken ct) =>
            _alarms is null || entry.ResumeDeadline is null
                ? Task.CompletedTask
                : _alarms.ArmAsync(_sagaName, state.CorrelationId, entry.StepId, entry.ResumeDeadline.Value, ct);

        public Task<TState?> LoadAsync(string correlationId, CancellationToken ct) =>
            _store.LoadAsync(correlationId, ct);

        /// <summary>
        /// Walks the ledger from the start: it passes over finished entries, invokes Pending ones,
        /// and handles Running ones by the in-doubt policy. It returns at the first suspension, at
        /// a non-continuing failure (after compensating) or at a stopping status. Reaching the end
        /// marks the saga complete, clears the termination code and saves.
        /// </summary>
        public async Task<SagaRunOutcome> AdvanceAsync(TState state, TContext context, CancellationToken ct)
        {
            var i = 0;
            while (i < state.Steps.Count)
            {
                var entry = state.Steps[i];

                switch (entry.Status)
                {
                    case SagaStepStatus.Suspended:
                        return DeriveOutcome(state);

                    case SagaStepStatus.Running:
                        // Invocation is not atomic with its recording, so an action may have run whose outcome
                        // was never written.
                        if (_options.InDoubtPolicy == SagaInDoubtPolicy.Fail)
                        {
                            // Under Fail the step becomes InDoubt and compensation starts at it;
                            // because CompensateAsync undoes InDoubt entries that have a
                            // compensation, this step's own undo is attempted too.
                            entry.Status = SagaStepStatus.InDoubt;
                            entry.ErrorCode = "saga.step.in-doubt";
                            entry.ErrorMessage = "A previous run was interrupted after this step was written ahead but " +
                                                 "before its outcome was recorded.";
                            await SaveAsync(state, ct);
                            SagaStepLog.StepInDoubt(_logger, state.CorrelationId, entry.StepId);
                            return await CompensateAsync(state, context, i, ct);
                        }
                        // Under any other policy the step is invoked again like a Pending one, and
                        // InvokeAsync increments Attempt once more.
                        goto case SagaStepStatus.Pending;

                    case SagaStepStatus.Pending:
                        var outcome = await InvokeAsync(state, entry, context, isCompensation: false, ct);

                        if (outcome is null)
                        {
                            // Nothing resolved the action: the step was left Orphaned, and the steps completed
                            // before it are undone.
                            return await CompensateAsync(state, context, i, ct);
                        }

                        switch (outcome.Outcome)
                        {
                            case SagaStepOutcome.Completed:
                                entry.Status = SagaStepStatus.Completed;
                                entry.Output = outcome.Output;
                                await SaveAsync(state, ct);
                                SagaStepLog.StepCompleted(_logger, state.CorrelationId, entry.StepId);
                                break;

                            // The run pauses here; the next step is invoked only after ResumeAsync
                            // records a Completed result for this one.
                            case SagaStepOutcome.Suspended:
                                entry.Status = SagaStepStatus.Suspended;
                                entry.ResumeToken = outcome.ResumeToken;
                                entry.ResumeDeadline = outcome.ResumeDeadline;
                                await ArmAsync(state, entry, ct);
                                await SaveAsync(state, ct);
                                SagaStepLog.StepSuspended(_logger, state.CorrelationId, entry.StepId);
                                return DeriveOutcome(state);

                            default:
                                entry.Status = SagaStepStatus.Failed;
                                entry.ErrorCode = outcome.ErrorCode;
                                entry.ErrorMessage = outcome.ErrorMessage;
                                await SaveAsync(state, ct);
                                SagaStepLog.StepFailed(_logger, state.CorrelationId, entry.StepId, entry.ErrorCode ?? string.Empty);

                                // The Failed entry is kept and the loop goes on; FirstFailure
                                // ignores such entries, so they do not by themselves fail the run.
                                if (entry.ContinueOnFailure)
                                    break;

                                return await CompensateAsync(state, context, i, ct);
                        }
                        break;

                    // On a later run a continuing failure is passed over like a completed step, so
                    // it does not block the rest of the plan.
                    case SagaStepStatus.Failed when entry.ContinueOnFailure:
                    case SagaStepStatus.Completed:
                    case SagaStepStatus.Compensated:
                        break;

                    default:
                        // Failed / Orphaned / InDoubt / CompensationFailed: never silently retried. This is what
                        // keeps a failover, which re-invokes the whole plan, from re-running work that already ran.
                        return DeriveOutcome(state);
                }

                i++;
            }

            // Clearing the termination code lets DeriveOutcome report Completed unless a counted
            // failure or a CompensationFailed entry remains.
            state.IsComplete = true;
            state.TerminationCode = null;
            await SaveAsync(state, ct);

            return DeriveOutcome(state);
        }

        /// <summary>
        /// Walks backward from fromIndex to the first entry, undoing each Completed or InDoubt
        /// entry that has a compensation and saving after each attempt. A failed or unresolved
        /// compensation marks its entry CompensationFailed, and the walk still continues to earlier
        /// steps. At the end the saga is complete, and an unset termination code comes from the
        /// first counted failure or falls back to saga.step.faulted.
        /// </summary>
        public async Task<SagaRunOutcome> CompensateAsync(TState state, TContext context, int fromIndex, CancellationToken ct)
        {
            // Clamping guards an index past the end: with fromIndex 5 and three entries the walk
            // starts at 2.
            var i = Math.Min(fromIndex, state.Steps.Count - 1);

            while (i >= 0)
            {
                var entry = state.Steps[i];

                // Completed: a clean undo. InDoubt: its effect is unknown, so it is undone (if a compensation
                // exists) rather than assumed to have failed — compensation is idempotent by contract.
                var undo = entry.Status is SagaStepStatus.Completed or SagaStepStatus.InDoubt &&
                           !string.IsNullOrEmpty(entry.CompensationRef);

                if (undo)
                {
                    var result = await InvokeAsync(state, entry, context, isCompensation: true, ct);

                    if (result is null || result.Outcome != SagaStepOutcome.Completed)
                    {
                        // A failed unwind must stay visible. Recording `Compensated` here would be a lie, and the
                        // saga would look like it finished clean with nothing left to tell anyone it half-refunded.
                        entry.Status = SagaStepStatus.CompensationFailed;
                        // Example: an unresolved compensation records compensation-unresolved, and
                        // a failed result without an error code records compensation-faulted.
                        entry.CompensationErrorCode = result is null
                            ? "saga.step.compensation-unresolved"
                            : result.ErrorCode ?? "saga.step.compensation-faulted";
                        entry.CompensationErrorMessage = result is null
                            ? $"No action is registered for compensation '{entry.CompensationRef}'."
                            : result.ErrorMessage ?? $"Compensation '{entry.CompensationRef}' did not complete.";
                        SagaStepLog.CompensationFailed(_logger, state.CorrelationId, entry.StepId, entry.CompensationErrorCode);
                    }
                    else
                    {
                        entry.Status = SagaStepStatus.Compensated;
                        SagaStepLog.Compensated(_logger, state.CorrelationId, entry.StepId);
                    }

                    await SaveAsync(state, ct);
                }

                i--;
            }

            state.IsComplete = true;
            // Example: after a non-continuing step failed with code X, the code becomes X; for a
            // non-continuing orphaned step it becomes saga.step.unresolved.
            state.TerminationCode ??= FirstFailure(state)?.ErrorCode ?? "saga.step.faulted";
            await SaveAsync(state, ct);

            return DeriveOutcome(state);
        }

        /// <summary>
        /// Invokes a step's action or compensation and returns a result, or null when no resolver
        /// knows the ref. Exceptions other than cancellation become failed results:
        /// SagaStepFailedException keeps its own code, and anything else gets a generic faulted
        /// code.
        /// </summary>
        private async Task<SagaStepResult?> InvokeAsync(TState state, SagaStepEntry entry, TContext context,
            bool isCompensation, CancellationToken ct)
        {
            // CompensateAsync invokes only entries with a non-empty CompensationRef, which is what
            // the null-forgiving operator relies on.
            var actionRef = isCompensation ? entry.CompensationRef! : entry.ActionRef;

            // Compensations are neither written ahead nor counted in Attempt, so a compensation
            // sees the forward invocation count.
            if (!isCompensation)
            {
                // The invocation is written ahead of running (see the remarks), so `InDoubt` names what it says.
                entry.Status = SagaStepStatus.Running;
                entry.Attempt++;
                await SaveAsync(state, ct);
            }

            var action = Resolve(actionRef);

            if (action is null)
            {
                if (!isCompensation)
                {
                    // Orphaned is a stopping status: on later runs AdvanceAsync's default branch
                    // returns on it instead of retrying.
                    entry.Status = SagaStepStatus.Orphaned;
                    entry.ErrorCode = "saga.step.unresolved";
                    entry.ErrorMessage = $"No action is registered for '{actionRef}'.";
                    await SaveAsync(state, ct);
                    SagaStepLog.StepUnresolved(_logger, state.CorrelationId, entry.StepId, actionRef);
                }
                return null;
            }

            // A compensation gets its own payload when one is set and falls back to the forward
            // payload otherwise.
            var invocation = new SagaStepInvocation<TContext>
            {
                CorrelationId = state.CorrelationId,
                StepId = entry.StepId,
                ActionRef = actionRef,
                Payload = isCompensation ? entry.CompensationPayload ?? entry.Payload : entry.Payload,
                Context = context,
                IsCompensation = isCompensation,
                Attempt = entry.Attempt,
                ResumeToken = entry.ResumeToken,
            };

            try
            {
                // A null result from the action is turned into a faulted failure rather than read
                // as success.
                return await action.InvokeAsync(invocation, ct) ??
                       SagaStepResult.Failed("saga.step.faulted", $"Action '{actionRef}' returned no result.");
            }
            catch (SagaStepFailedException ex)
            {
                return SagaStepResult.Failed(ex.ErrorCode, ex.Message);
            }
            catch (OperationCanceledException)
            {
                throw; // a shutdown is not a step failure
            }
            catch (Exception ex)
            {
                return SagaStepResult.Failed(
                    isCompensation ? "saga.step.compensation-faulted" : "saga.step.faulted", ex.Message);
            }
        }

        /// <summary>
        /// Returns null only when every resolver returns null, which includes the case where none
        /// are registered.
        /// </summary>
        private ISagaStepAction<TContext>? Resolve(string actionRef)
        {
            foreach (var resolver in _resolvers)
            {
                var action = resolver.Resolve(actionRef);
                if (action is not null)
                    return action;
            }

            return null;
        }

        public async Task<TState> LoadOrCreateAsync(string correlationId, CancellationToken ct)
        {
            var existing = await _store.LoadAsync(correlationId, ct).ConfigureAwait(false);
            if (existing is not null)
                return existing;

            // The new state is not saved here; it reaches the store with the first save of the
            // run.
            var state = new TState { CorrelationId = correlationId };
            return state;
        }

        /// <summary>
        /// Used by resume and cancel, which need existing state; verb only shapes the error
        /// message.
        /// </summary>
        public async Task<TState> RequireAsync(string correlationId, string verb, CancellationToken ct)
        {
            var state = await _store.LoadAsync(correlationId, ct).ConfigureAwait(false);
            if (state is null)
                throw new InvalidOperationException(
                    $"Cannot {verb} saga '{correlationId}': no persisted state exists for it.");

            return state;
        }

        /// <summary>
        /// Saves the whole state each time, and callers save after each entry change so the stored
        /// ledger follows the run step by step.
        /// </summary>
        public Task SaveAsync(TState state, CancellationToken ct) => _store.SaveAsync(state, ct);
    }
}
