/*
 * Implements the agent thread use cases. Threads are loaded from the repository and changed only
 * through AgentThread's own methods (AddChange, BeginSummarize, CompleteSummarize,
 * CancelSummarize, Close, LinkExperience). Each change is persisted by a later UpdateAsync, or by
 * AddAsync for a new thread, before the thread is mapped to a DTO. Missing threads and wrong
 * statuses come back as failed Results, while the two validated requests throw. Summarizing builds
 * one plain-text summary from the thread's stats and changes, and may hand it to
 * IExperienceCommands. The auto-summarization pass runs the same summarize path for each thread
 * the entity reports as due.
 */
using System.Text;
using FluentValidation;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Services;

/// <summary>
/// Agent thread use cases over <see cref="IAgentThreadRepository"/>: one active thread per agent
/// session and owner, changes appended to it, and a summary built from the recorded changes when
/// the thread is summarized (optionally kept as an experience).
/// </summary>
public sealed class AgentThreadService : IAgentThreadService
{
    /// <summary>
    /// Caps used by BuildSummary: at most 20 distinct file paths, in order of first appearance, and
    /// the last 5 prompts.
    /// </summary>
    private const int MaxSummaryFiles = 20;
    private const int MaxSummaryPrompts = 5;

    /// <summary>
    /// Entity changes made in memory are not stored until UpdateAsync or AddAsync is called on this
    /// repository.
    /// </summary>
    private readonly IAgentThreadRepository _repository;
    /// <summary>
    /// Called only when a summarize request has CreateExperience set.
    /// </summary>
    private readonly IExperienceCommands _experiences;
    private readonly IValidator<GetOrCreateThreadRequest> _getOrCreateValidator;
    private readonly IValidator<SearchThreadsRequest> _searchValidator;
    private readonly ILogger<AgentThreadService> _logger;

    public AgentThreadService(
        IAgentThreadRepository repository,
        IExperienceCommands experiences,
        IValidator<GetOrCreateThreadRequest> getOrCreateValidator,
        IValidator<SearchThreadsRequest> searchValidator,
        ILogger<AgentThreadService> logger)
    {
        _repository = repository;
        _experiences = experiences;
        _getOrCreateValidator = getOrCreateValidator;
        _searchValidator = searchValidator;
        _logger = logger;
    }

    /// <summary>
    /// Returns the most recently active thread of the session that belongs to the same user and
    /// tenant, or creates one. An invalid request throws <see cref="ValidationException"/>.
    /// </summary>
    public async Task<ThreadDto> GetOrCreateThreadAsync(GetOrCreateThreadRequest request, CancellationToken cancellationToken = default)
    {
        // Validation runs before any repository access, so an invalid request throws without
        // reading or writing storage.
        await _getOrCreateValidator.ValidateAndThrowAsync(request, cancellationToken).ConfigureAwait(false);

        // A session may hold several active threads. Only those whose UserId and TenantId match
        // exactly (ordinal, case-sensitive) qualify, and the one with the latest LastActivityAt
        // wins. An active thread of the same session owned by another user is never returned; a
        // new thread is created instead.
        var active = await _repository.FindActiveBySessionIdAsync(request.AgentSessionId, cancellationToken).ConfigureAwait(false);
        var existing = active
            .Where(t => string.Equals(t.UserId, request.UserId, StringComparison.Ordinal)
                        && string.Equals(t.TenantId, request.TenantId, StringComparison.Ordinal))
            .OrderByDescending(t => t.LastActivityAt)
            .FirstOrDefault();
        if (existing is not null)
        {
            return MapToDto(existing);
        }

        // A whitespace-only title is passed to Create as null rather than as the blank text.
        var thread = AgentThread.Create(
            request.AgentType,
            request.AgentSessionId,
            request.UserId,
            request.TenantId,
            request.ProjectPath,
            string.IsNullOrWhiteSpace(request.Title) ? null : request.Title);
        // The new thread is stored before its DTO is returned, so the returned Id can be used in
        // later calls.
        await _repository.AddAsync(thread, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Created thread {ThreadId} for {AgentType} session {SessionId}",
            thread.Id, thread.AgentType, thread.AgentSessionId);
        return MapToDto(thread);
    }

    public async Task<Result<ThreadDetailDto>> GetThreadAsync(string threadId, CancellationToken cancellationToken = default)
    {
        // No status check here: active, summarizing and closed threads are all returned.
        var thread = await _repository.GetByIdAsync(threadId, cancellationToken).ConfigureAwait(false);
        return thread is null
            ? Result<ThreadDetailDto>.Failure(Error.NotFound("Thread", threadId))
            : Result<ThreadDetailDto>.Success(MapToDetailDto(thread));
    }

    /// <summary>
    /// Appends one change. A closed thread takes no more changes.
    /// </summary>
    public async Task<Result<ThreadDto>> UpsertChangeAsync(UpsertThreadChangeRequest request, CancellationToken cancellationToken = default)
    {
        var thread = await _repository.GetByIdAsync(request.ThreadId, cancellationToken).ConfigureAwait(false);
        if (thread is null)
        {
            return Result<ThreadDto>.Failure(Error.NotFound("Thread", request.ThreadId));
        }

        // Only Closed is rejected, so a thread in Summarizing or any other status still accepts
        // changes.
        if (thread.Status == ThreadStatus.Closed)
        {
            return Result<ThreadDto>.Failure(Error.Conflict($"Thread {thread.Id} is closed"));
        }

        // Meta is attached only when there is something to record. For example, FilePath
        // "src/a.cs" with no counts gives Meta with LinesAdded 0, LinesRemoved 0 and FileExtension
        // "cs". With no path and no counts, Meta is null.
        var hasLineCounts = request.LinesAdded.HasValue || request.LinesRemoved.HasValue;
        // Path.GetExtension returns ".cs" with its dot, which is trimmed off. A path without an
        // extension yields an empty string, which the initializer below turns into null.
        var extension = string.IsNullOrEmpty(request.FilePath) ? null : Path.GetExtension(request.FilePath).TrimStart('.');
        thread.AddChange(new ThreadChange
        {
            Type = request.Type,
            FilePath = request.FilePath,
            Diff = request.Diff,
            Content = request.Content,
            ToolName = request.ToolName,
            Meta = hasLineCounts || !string.IsNullOrEmpty(extension)
                ? new ChangeMeta
                {
                    LinesAdded = request.LinesAdded ?? 0,
                    LinesRemoved = request.LinesRemoved ?? 0,
                    FileExtension = string.IsNullOrEmpty(extension) ? null : extension,
                }
                : null,
        });

        // The DTO is mapped from the same in-memory entity after AddChange has run on it.
        await _repository.UpdateAsync(thread, cancellationToken).ConfigureAwait(false);
        return Result<ThreadDto>.Success(MapToDto(thread));
    }

    /// <summary>
    /// Pages threads by the request's filters, newest activity first. An invalid request throws
    /// <see cref="ValidationException"/>.
    /// </summary>
    public async Task<PagedResult<ThreadDto>> SearchThreadsAsync(SearchThreadsRequest request, CancellationToken cancellationToken = default)
    {
        await _searchValidator.ValidateAndThrowAsync(request, cancellationToken).ConfigureAwait(false);

        // A blank AgentType or ProjectPath filter is passed to the repository as null rather than
        // as blank text.
        var page = await _repository.SearchPagedAsync(
            request.Page,
            request.PageSize,
            string.IsNullOrWhiteSpace(request.AgentType) ? null : request.AgentType,
            request.Status,
            string.IsNullOrWhiteSpace(request.ProjectPath) ? null : request.ProjectPath,
            request.LastHours,
            cancellationToken).ConfigureAwait(false);

        // Page and PageSize are taken from the repository's page, not from the request.
        return new PagedResult<ThreadDto>
        {
            Items = page.Items.Select(MapToDto).ToList(),
            TotalCount = page.TotalCount,
            Page = page.Page,
            PageSize = page.PageSize,
        };
    }

    public async Task<List<ThreadDto>> GetActiveThreadsAsync(string? projectPath = null, CancellationToken cancellationToken = default)
    {
        // The result is re-sorted here by LastActivityAt, newest first, whatever order the
        // repository returns.
        var threads = await _repository.FindActiveAsync(projectPath, cancellationToken).ConfigureAwait(false);
        return threads.OrderByDescending(t => t.LastActivityAt).Select(MapToDto).ToList();
    }

    /// <summary>
    /// Summarizes an active thread from its recorded changes and closes it. When an experience is
    /// asked for, it is created first; if that fails the summarization is cancelled and the thread
    /// stays active.
    /// </summary>
    public async Task<Result<SummarizeThreadResult>> SummarizeThreadAsync(SummarizeThreadRequest request, CancellationToken cancellationToken = default)
    {
        var thread = await _repository.GetByIdAsync(request.ThreadId, cancellationToken).ConfigureAwait(false);
        if (thread is null)
        {
            return Result<SummarizeThreadResult>.Failure(Error.NotFound("Thread", request.ThreadId));
        }

        // Any status other than Active is a conflict, including a thread already in Summarizing.
        if (thread.Status != ThreadStatus.Active)
        {
            return Result<SummarizeThreadResult>.Failure(
                Error.Conflict($"Thread {thread.Id} is {thread.Status}; only an active thread can be summarized"));
        }

        // The summary text is computed once and reused for both the experience description and
        // CompleteSummarize.
        var summary = BuildSummary(thread);
        // This status change is only in memory until an UpdateAsync below. If the experience call
        // throws, this method has written nothing for the thread.
        thread.BeginSummarize();

        string? experienceId = null;
        if (request.CreateExperience)
        {
            var created = await _experiences.CreateExperienceAsync(
                BuildExperienceRequest(thread, summary, request.ExperienceCategory), cancellationToken).ConfigureAwait(false);
            // On failure the entity is moved out of summarizing and that state is saved, then the
            // experience's own error is returned as is.
            if (created.IsFailure)
            {
                thread.CancelSummarize("experience creation failed");
                await _repository.UpdateAsync(thread, cancellationToken).ConfigureAwait(false);
                return Result<SummarizeThreadResult>.Failure(created.Error!);
            }

            experienceId = created.Value!.Id;
        }

        // The thread is completed first and then linked to the new experience; both changes are
        // saved by the single UpdateAsync that follows.
        thread.CompleteSummarize(summary);
        if (experienceId is not null)
        {
            thread.LinkExperience(experienceId);
        }

        await _repository.UpdateAsync(thread, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Summarized thread {ThreadId} ({Changes} changes)", thread.Id, thread.Stats.TotalChanges);

        // SummarizedAt falls back to the current UTC time if the entity left it null.
        return Result<SummarizeThreadResult>.Success(new SummarizeThreadResult
        {
            ThreadId = thread.Id,
            Summary = summary,
            CreatedExperienceId = experienceId,
            SummarizedAt = thread.SummarizedAt ?? DateTime.UtcNow,
        });
    }

    public async Task<Result> LinkExperienceAsync(string threadId, string experienceId, CancellationToken cancellationToken = default)
    {
        var thread = await _repository.GetByIdAsync(threadId, cancellationToken).ConfigureAwait(false);
        if (thread is null)
        {
            return Result.Failure(Error.NotFound("Thread", threadId));
        }

        // No status check: an experience can be linked to a thread in any status, including
        // Closed.
        thread.LinkExperience(experienceId);
        await _repository.UpdateAsync(thread, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Closes the thread; closing a closed thread succeeds, closing one being summarized fails.
    /// </summary>
    public async Task<Result> CloseThreadAsync(string threadId, CancellationToken cancellationToken = default)
    {
        var thread = await _repository.GetByIdAsync(threadId, cancellationToken).ConfigureAwait(false);
        if (thread is null)
        {
            return Result.Failure(Error.NotFound("Thread", threadId));
        }

        // Only Summarizing is refused. Close is called for every other status, and any no-op
        // behaviour on an already closed thread is left to the entity.
        if (thread.Status == ThreadStatus.Summarizing)
        {
            return Result.Failure(Error.Conflict($"Thread {thread.Id} is being summarized"));
        }

        thread.Close();
        await _repository.UpdateAsync(thread, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Summarizes every active thread past its upsert or idle threshold; returns how many were
    /// summarized. A failure on one thread is logged and the rest go on.
    /// </summary>
    public async Task<int> ProcessAutoSummarizationAsync(CancellationToken cancellationToken = default)
    {
        var summarized = 0;
        // The pending ids are gathered once up front; a thread that becomes due during the loop
        // waits for the next run.
        foreach (var threadId in await GetThreadsPendingSummarizationAsync(cancellationToken).ConfigureAwait(false))
        {
            // Cancellation is checked between threads, and the catch filter lets
            // OperationCanceledException through. A cancel therefore stops the whole pass instead
            // of being logged as one thread's failure.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The default request creates no experience. A failed Result, for example a thread
                // that is no longer Active, is neither counted nor logged.
                var result = await SummarizeThreadAsync(new SummarizeThreadRequest { ThreadId = threadId }, cancellationToken).ConfigureAwait(false);
                if (result.IsSuccess) summarized++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Auto-summarization failed for thread {ThreadId}", threadId);
            }
        }

        return summarized;
    }

    public async Task<List<string>> GetThreadsPendingSummarizationAsync(CancellationToken cancellationToken = default)
    {
        var threads = await _repository.FindActiveAsync(null, cancellationToken).ConfigureAwait(false);
        // All active threads are loaded with no project filter, and the due ones are chosen by the
        // entity's ShouldSummarize.
        return threads.Where(t => t.ShouldSummarize()).Select(t => t.Id).ToList();
    }

    /// <summary>
    /// Plain-text summary: title, project, counts, touched files and the latest prompts.
    /// </summary>
    internal static string BuildSummary(AgentThread thread)
    {
        // Example output: "Fix login (cli) in /repo", then "3 changes: 1 file edits (+4 / -2
        // lines), 1 prompts, 1 tool calls, 0 responses.", then a Files line and one "- " line per
        // prompt. The counts come straight from Stats, not from recounting Changes.
        var s = thread.Stats;
        var sb = new StringBuilder();
        sb.Append(thread.Title).Append(" (").Append(thread.AgentType).Append(") in ").Append(thread.ProjectPath).AppendLine();
        sb.Append(s.TotalChanges).Append(" changes: ")
          .Append(s.FilesModified).Append(" file edits (+").Append(s.LinesAdded).Append(" / -").Append(s.LinesRemoved).Append(" lines), ")
          .Append(s.PromptsCount).Append(" prompts, ")
          .Append(s.ToolCallsCount).Append(" tool calls, ")
          .Append(s.ResponsesCount).Append(" responses.").AppendLine();

        // Paths are de-duplicated case-sensitively, keeping the order in which they first appear
        // in Changes; the list is then cut at MaxSummaryFiles.
        var files = thread.Changes
            .Where(c => !string.IsNullOrWhiteSpace(c.FilePath))
            .Select(c => c.FilePath!)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxSummaryFiles)
            .ToList();
        // The Files line is left out entirely when no change has a non-blank path.
        if (files.Count > 0)
        {
            sb.Append("Files: ").AppendJoin(", ", files).AppendLine();
        }

        // Keeps the last MaxSummaryPrompts prompts in Changes order. Each is trimmed and then cut
        // to 200 characters.
        var prompts = thread.Changes
            .Where(c => c.Type == ChangeType.Prompt && !string.IsNullOrWhiteSpace(c.Content))
            .TakeLast(MaxSummaryPrompts)
            .Select(c => c.Content!.Trim());
        foreach (var prompt in prompts)
        {
            sb.Append("- ").AppendLine(Truncate(prompt, 200));
        }

        // TrimEnd removes the newline left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Category defaults to "discovery" and a blank UserId becomes "system". Tags mark the
    /// experience as a thread summary for the agent type. Text fields are cut to 200, 2000 or 1000
    /// characters.
    /// </summary>
    private static CreateExperienceRequest BuildExperienceRequest(AgentThread thread, string summary, string? category) => new()
    {
        Category = string.IsNullOrWhiteSpace(category) ? "discovery" : category,
        Title = Truncate(thread.Title, 200),
        Description = Truncate(summary, 2000),
        Problem = Truncate($"{thread.AgentType} session in {thread.ProjectPath}", 2000),
        CreatedBy = string.IsNullOrWhiteSpace(thread.UserId) ? "system" : thread.UserId,
        ProjectContext = Truncate(thread.ProjectPath, 1000),
        Tags = ["thread-summary", thread.AgentType],
    };

    /// <summary>
    /// Example: a 250-character string with max 200 becomes its first 197 characters plus "...",
    /// for 200 characters in total. Text already within max is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..(max - 3)] + "...";

    /// <summary>
    /// The collection expression copies LinkedExperienceIds into a new list, so the DTO does not
    /// share the entity's collection.
    /// </summary>
    private static ThreadDto MapToDto(AgentThread t) => new()
    {
        Id = t.Id,
        AgentType = t.AgentType,
        AgentSessionId = t.AgentSessionId,
        UserId = t.UserId,
        ProjectPath = t.ProjectPath,
        Title = t.Title,
        Status = t.Status,
        UpsertCount = t.UpsertCount,
        LastActivityAt = t.LastActivityAt,
        Summary = t.Summary,
        SummarizedAt = t.SummarizedAt,
        LinkedExperienceIds = [.. t.LinkedExperienceIds],
        Stats = MapStats(t.Stats),
        CreatedAt = t.CreatedAt,
        UpdatedAt = t.UpdatedAt,
    };

    /// <summary>
    /// Same fields as MapToDto, plus every recorded change with its meta and the thread's
    /// summarization config.
    /// </summary>
    private static ThreadDetailDto MapToDetailDto(AgentThread t) => new()
    {
        Id = t.Id,
        AgentType = t.AgentType,
        AgentSessionId = t.AgentSessionId,
        UserId = t.UserId,
        ProjectPath = t.ProjectPath,
        Title = t.Title,
        Status = t.Status,
        UpsertCount = t.UpsertCount,
        LastActivityAt = t.LastActivityAt,
        Summary = t.Summary,
        SummarizedAt = t.SummarizedAt,
        LinkedExperienceIds = [.. t.LinkedExperienceIds],
        Stats = MapStats(t.Stats),
        CreatedAt = t.CreatedAt,
        UpdatedAt = t.UpdatedAt,
        Changes = t.Changes.Select(c => new ThreadChangeDto
        {
            Type = c.Type,
            Timestamp = c.Timestamp,
            FilePath = c.FilePath,
            Diff = c.Diff,
            Content = c.Content,
            ToolName = c.ToolName,
            Meta = c.Meta is null ? null : new ChangeMetaDto
            {
                LinesAdded = c.Meta.LinesAdded,
                LinesRemoved = c.Meta.LinesRemoved,
                LineRange = c.Meta.LineRange,
                FileExtension = c.Meta.FileExtension,
                Language = c.Meta.Language,
            },
        }).ToList(),
        Config = new ThreadConfigDto
        {
            SummarizeAfterUpserts = t.Config.SummarizeAfterUpserts,
            SummarizeAfterIdleMinutes = t.Config.SummarizeAfterIdleMinutes,
            MaxChangesToKeep = t.Config.MaxChangesToKeep,
        },
    };

    /// <summary>
    /// Copies the counters one to one; nothing is recomputed from the changes.
    /// </summary>
    private static ThreadStatsDto MapStats(ThreadStats s) => new()
    {
        TotalChanges = s.TotalChanges,
        FilesModified = s.FilesModified,
        LinesAdded = s.LinesAdded,
        LinesRemoved = s.LinesRemoved,
        PromptsCount = s.PromptsCount,
        ToolCallsCount = s.ToolCallsCount,
        ResponsesCount = s.ResponsesCount,
    };
}
