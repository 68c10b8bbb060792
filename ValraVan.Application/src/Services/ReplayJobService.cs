/*
 * Turns a filtered query of stored events into a replay job. StartAsync reads every matching
 * event, stores a job record of string fields with counters at zero, publishes one ReplayEnvelope
 * per event in batches, then moves the job to awaiting processing. Workers report back through
 * UpdateProgressAsync, which raises the processed and failed counters and marks the job complete
 * once their sum reaches the stored total. GetStatusAsync and ListAsync read the same fields back,
 * turning missing or unparsable values into defaults, and CancelAsync only flags the record.
 */
using System.Text.Json;
using Dispatch;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Services;
using ValraVan.Application.Pipeline.Workers;
using ValraVan.Storage.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Services;

/// <summary>
/// Replays historical events through the pipeline: queries the event store by
/// type and date range, publishes a <see cref="ReplayEnvelope"/> per event to
/// the target queue, and tracks progress in the replay job store.
/// </summary>
public sealed class ReplayJobService : IReplayJobService
{
    private readonly IEventStore           _eventStore;
    private readonly IPublisher            _publisher;
    private readonly IReplayJobStore       _jobStore;
    private readonly ILogger<ReplayJobService> _logger;
    
    /// <summary>
    /// Serves both as the upper bound for ListAsync's limit and as the default publish batch size
    /// when a request gives none.
    /// </summary>
    private const int MaxListLimit = 100;

    public ReplayJobService(
        IEventStore eventStore,
        IPublisher publisher,
        IReplayJobStore jobStore,
        ILogger<ReplayJobService> logger)
    {
        _eventStore   = eventStore;
        _publisher    = publisher;
        _jobStore     = jobStore;
        _logger       = logger;
    }

    /// <inheritdoc />
    public async Task<ReplayJobResponse> StartAsync(
        ReplayRequest     request,
        string            userId,
        CancellationToken ct)
    {
        // A fresh GUID string is the key for the job record; it is also copied into every envelope
        // and every log line.
        var jobId = Guid.NewGuid().ToString();

        _logger.LogInformation(
            "Starting replay job {JobId} for event type {EventType} targeting {Target}",
            jobId, request.EventType, request.Target);

        try
        {
            // Query historical events
            var events = await _eventStore.GetEventsByTypeAsync(
                request.EventType,
                request.CreatedAfter,
                request.CreatedBefore,
                ct).ConfigureAwait(false);

            // The whole result set is materialised so its count can be stored as "total" before
            // publishing starts. UpdateProgressAsync later compares the worker counters against
            // that number.
            var eventList = events.ToList();
            // With no matches the method returns at once and no job record is created, so
            // GetStatusAsync for this id later returns null.
            if (eventList.Count == 0)
            {
                return new ReplayJobResponse
                {
                    JobId      = jobId,
                    Status     = "completed",
                    EventCount = 0,
                    Message    = "No events matched the filter criteria",
                };
            }

            // Register job in store
            await _jobStore.CreateJobAsync(
                jobId,
                new Dictionary<string, string>
                {
                    ["status"]      = "running",
                    ["phase"]       = "publishing",
                    ["target"]      = request.Target,
                    ["eventType"]   = request.EventType,
                    ["total"]       = eventList.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["published"]   = "0",
                    ["processed"]   = "0",
                    ["failed"]      = "0",
                    ["startedAt"]   = DateTime.UtcNow.ToString("O"),
                    ["config"]      = JsonSerializer.Serialize(request.Config, SafeJson.CamelCase),
                    ["priority"]    = request.Priority,
                    ["createdBy"]   = userId,
                },
                TimeSpan.FromDays(7),
                ct).ConfigureAwait(false);

            // Publish replay envelopes to target queue
            var publishedCount = 0;
            // Batch size only controls how often "published" is written back. With 250 events and
            // no BatchSize, batches are 100, 100 and 50, and "published" goes 100, 200, 250. A
            // BatchSize below 1 makes Chunk throw after the job record already exists, and the
            // catch below marks the job failed.
            var batchSize      = request.BatchSize ?? MaxListLimit;

            foreach (var batch in eventList.Chunk(batchSize) )
            {
                // Events in a batch are published one at a time, each awaited in turn. A failure
                // partway through a batch skips that batch's count update, so the stored
                // "published" can trail the real number by up to one batch.
                foreach (var evt in batch)
                {
                    // Each envelope carries the original event's data, type and ids plus the job
                    // id, which lets a worker report progress against the right job. Config is
                    // serialised again for each event and stays null when the request has none.
                    await _publisher.PublishAsync(
                        new ReplayEnvelope
                        {
                            EventData          = evt.EventData,
                            EventType          = evt.EventType,
                            Target             = request.Target,
                            ReplayJobId        = jobId,
                            OriginalEventId    = evt.Id,
                            OriginalAggregateId = evt.AggregateId,
                            Priority           = request.Priority,
                            Config             = request.Config != null
                                ? JsonSerializer.Serialize(request.Config, SafeJson.CamelCase)
                                : null,
                        },
                        ct).ConfigureAwait(false);
                }

                // batch.Length is the real chunk size, so the short final batch is counted
                // exactly.
                publishedCount += batch.Length;

                await _jobStore.UpdateFieldsAsync(
                    jobId,
                    new Dictionary<string, string>
                    {
                        ["published"] = publishedCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    },
                    ct).ConfigureAwait(false);
            }

            // Update phase
            await _jobStore.UpdateFieldsAsync(
                jobId,
                new Dictionary<string, string>
                {
                    ["status"]      = "processing",
                    ["phase"]       = "awaiting_processing",
                    ["publishedAt"] = DateTime.UtcNow.ToString("O"),
                },
                ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Replay job {JobId} published {EventCount} events for {Target}",
                jobId, publishedCount, request.Target);

            // The response says "processing", not "completed". Completion is only recorded later,
            // by UpdateProgressAsync, once worker reports add up to the total.
            return new ReplayJobResponse
            {
                JobId      = jobId,
                Status     = "processing",
                EventCount = publishedCount,
                Target     = request.Target,
                Message    = $"Published {publishedCount} events for reprocessing",
            };
        }
        catch (Exception ex)
        {
            // Every exception from the query, record creation or publishing lands here, including
            // cancellation through ct.
            _logger.LogError(ex, "Failed to start replay job {JobId}", jobId);
            
            try
            {
                // A failure before CreateJobAsync means this write targets an id that may have no
                // record. Any exception from this write is only logged, so the original exception
                // still propagates.
                await _jobStore.UpdateFieldsAsync(
                    jobId,
                    new Dictionary<string, string>
                    {
                        ["status"]   = "failed",
                        ["error"]    = ExceptionSanitizer.Sanitize(ex, false),
                        ["failedAt"] = DateTime.UtcNow.ToString("O"),
                    },
                    ct).ConfigureAwait(false);
            }
            catch (Exception updateEx)
            {
                _logger.LogWarning(updateEx, "Failed to record error state for replay job {JobId}", jobId);
            }
            
            // A bare throw keeps the original stack trace, and the caller gets the exception
            // instead of a response.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<ReplayJobStatus?> GetStatusAsync(string jobId, CancellationToken ct)
    {
        // A null from the store means there is no such job, which includes empty-match runs of
        // StartAsync that were never stored.
        var data = await _jobStore.GetJobAsync(jobId, ct).ConfigureAwait(false);
        if (data is null)
        {
            return null;
        }

        // Each field falls back on its own: missing text becomes "unknown", missing or unparsable
        // counts become 0, and dates become null. A partly written record therefore still yields a
        // status. CompletedAt appears only after UpdateProgressAsync sees the counters reach
        // total.
        return new ReplayJobStatus
        {
            JobId      = jobId,
            Status     = data.GetValueOrDefault("status", "unknown"),
            Phase      = data.GetValueOrDefault("phase", "unknown"),
            Target     = data.GetValueOrDefault("target", "unknown"),
            EventType  = data.GetValueOrDefault("eventType", "unknown"),
            Total      = int.TryParse(data.GetValueOrDefault("total"), out var t) ? t : 0,
            Published  = int.TryParse(data.GetValueOrDefault("published"), out var pub) ? pub : 0,
            Processed  = int.TryParse(data.GetValueOrDefault("processed"), out var proc) ? proc : 0,
            Failed     = int.TryParse(data.GetValueOrDefault("failed"), out var fail) ? fail : 0,
            StartedAt  = DateTime.TryParse(data.GetValueOrDefault("startedAt"), out var start) ? start : null,
            CompletedAt = DateTime.TryParse(data.GetValueOrDefault("completedAt"), out var end) ? end : null,
            Error      = data.GetValueOrDefault("error"),
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ReplayJobSummary>> ListAsync(int limit, CancellationToken ct)
    {
        // Clamping keeps the request in the range 1 to 100; for example, 0 becomes 1 and 500
        // becomes 100.
        limit = Math.Clamp(limit, 1, MaxListLimit);
        var jobs = await _jobStore.ListJobsAsync(limit, ct).ConfigureAwait(false);

        // Sorting happens after the store has applied the limit, so it orders only the returned
        // page, newest first. Entries without a parsable start time compare lowest and so end up
        // last.
        return jobs.Select(data => new ReplayJobSummary
        {
            JobId      = data.GetValueOrDefault("jobId", string.Empty),
            Status     = data.GetValueOrDefault("status", "unknown"),
            Target     = data.GetValueOrDefault("target", "unknown"),
            EventType  = data.GetValueOrDefault("eventType", "unknown"),
            Total      = int.TryParse(data.GetValueOrDefault("total"), out var t) ? t : 0,
            Processed  = int.TryParse(data.GetValueOrDefault("processed"), out var p) ? p : 0,
            StartedAt  = DateTime.TryParse(data.GetValueOrDefault("startedAt"), out var start) ? start : null,
        }).OrderByDescending(j => j.StartedAt).ToList();
    }

    /// <inheritdoc />
    public async Task<ReplayProgressResult> UpdateProgressAsync(
        string               jobId,
        string               userId,
        ReplayProgressUpdate update,
        CancellationToken    ct)
    {
        // Existence is checked first, so an unknown id yields NotFound before any counter is
        // touched.
        if (!await _jobStore.ExistsAsync(jobId, ct).ConfigureAwait(false))
        {
            return ReplayProgressResult.NotFound;
        }

        // Verify job ownership
        var createdBy = await _jobStore.GetFieldAsync(jobId, "createdBy", ct).ConfigureAwait(false);
        // A record without a createdBy field lets any user report progress; otherwise only the
        // creating user may.
        if (createdBy is not null && userId != createdBy)
        {
            return ReplayProgressResult.Forbidden;
        }

        // Atomic increments for counters
        long processed;
        // Only positive increments write to the store. A zero or negative value just reads the
        // current count, so a report can raise either counter alone.
        if (update.IncrementProcessed > 0)
        {
            processed = await _jobStore.IncrementFieldAsync(
                jobId, "processed", update.IncrementProcessed, ct).ConfigureAwait(false);
        }
        else
        {
            var current = await _jobStore.GetFieldAsync(jobId, "processed", ct).ConfigureAwait(false);
            processed = long.TryParse(current, out var val) ? val : 0L;
        }

        long failed;
        if (update.IncrementFailed > 0)
        {
            failed = await _jobStore.IncrementFieldAsync(
                jobId, "failed", update.IncrementFailed, ct).ConfigureAwait(false);
        }
        else
        {
            var current = await _jobStore.GetFieldAsync(jobId, "failed", ct).ConfigureAwait(false);
            failed = long.TryParse(current, out var val) ? val : 0L;
        }

        // Check if job is complete
        var totalField  = await _jobStore.GetFieldAsync(jobId, "total", ct).ConfigureAwait(false);
        var total       = long.TryParse(totalField, out var t) ? t : 0L;

        // A missing total parses as 0, so any report then completes the job. Example: total 250
        // with 248 processed and 2 failed gives "completed_with_errors". Every later report that
        // still meets the threshold writes status, phase and completedAt again.
        if (processed + failed >= total)
        {
            await _jobStore.UpdateFieldsAsync(
                jobId,
                new Dictionary<string, string>
                {
                    ["status"]      = failed > 0 ? "completed_with_errors" : "completed",
                    ["phase"]       = "complete",
                    ["completedAt"] = DateTime.UtcNow.ToString("O"),
                },
                ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Replay job {JobId} completed: {Processed} processed, {Failed} failed",
                jobId, processed, failed);
        }

        // Updated is returned whether or not this report completed the job.
        return ReplayProgressResult.Updated;
    }

    /// <inheritdoc />
    public async Task<bool> CancelAsync(string jobId, CancellationToken ct)
    {
        // Returns false only when the record is absent; an existing job is flagged whatever its
        // current status.
        if (!await _jobStore.ExistsAsync(jobId, ct).ConfigureAwait(false))
        {
            return false;
        }

        // Only status and cancelledAt are written. The publish loop in StartAsync never reads the
        // status field.
        await _jobStore.UpdateFieldsAsync(
            jobId,
            new Dictionary<string, string>
            {
                ["status"]      = "cancelled",
                ["cancelledAt"] = DateTime.UtcNow.ToString("O"),
            },
            ct).ConfigureAwait(false);

        _logger.LogInformation("Replay job {JobId} cancelled", jobId);

        return true;
    }
}
