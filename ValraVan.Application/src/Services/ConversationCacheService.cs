/*
 * Stores, reads, counts and removes key/value entries for a conversation through the cache
 * repository, and can turn one entry into a long-term experience through IExperienceCommands.
 * Every single-entry lookup pairs the conversation id with the key. Reads check the entity's
 * IsExpired flag, but no read deletes an expired row; that only happens when a caller invokes
 * CleanupExpiredAsync. Statistics combine several repository counts. Only for a single
 * conversation do they also sum access counts over the loaded entries. Promotion parses the
 * entry's value as JSON when it can, to fill request fields left empty.
 */
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using System.Text.Json;

namespace ValraVan.Application.Services;

/// <summary>
/// Short-term key/value cache for conversation context, backed by <c>IConversationCacheRepository</c>.
/// </summary>
/// <remarks>
/// <para><b>Scope.</b> Keys are scoped per <c>conversationId</c>. Entries hold structured,
/// short-lived data of a conversation (context, decisions, tool results) and can be
/// promoted to a long-term experience.</para>
/// </remarks>
public class ConversationCacheService : IConversationCacheService
{
    private readonly IConversationCacheRepository _cacheRepository;
    /// <summary>
    /// Used only by PromoteToExperienceAsync, which hands the built request to
    /// CreateExperienceAsync and takes over its result.
    /// </summary>
    private readonly IExperienceCommands _experienceService;

    public ConversationCacheService(
        IConversationCacheRepository cacheRepository,
        IExperienceCommands experienceService)
    {
        _cacheRepository = cacheRepository;
        _experienceService = experienceService;
    }
    
    /// <summary>
    /// Upsert keyed by conversation id and key. When an entry already exists, only the new value
    /// goes to UpdateValue. agentId, ttlSeconds and dataType are not passed on that path, so they
    /// take effect only when a new entry is created.
    /// </summary>
    public async Task SetAsync(string conversationId, string agentId, string key, string value, 
        int ttlSeconds = 3600, string dataType = "context", CancellationToken cancellationToken = default)
    {
        var existing = await _cacheRepository.FindByConversationAndKeyAsync(conversationId, key, cancellationToken).ConfigureAwait(false);
        if (existing != null)
        {
            existing.UpdateValue(value);
            await _cacheRepository.UpdateAsync(existing, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // New entries get the caller's type and TTL, with 0 passed as the final argument to
            // Create.
            var cache = ConversationCache.Create(
                conversationId,
                agentId,
                key,
                value,
                dataType,
                ttlSeconds,
                0);
            
            await _cacheRepository.AddAsync(cache, cancellationToken).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// A missing entry and an expired entry both return the same NotFound error, and the expired
    /// row is left in place. A successful read is also a write, because access bookkeeping is
    /// persisted before the value is returned.
    /// </summary>
    public async Task<Result<string>> GetAsync(string conversationId, string key, bool extendTtl = false, 
        CancellationToken cancellationToken = default)
    {
        var cache = await _cacheRepository.FindByConversationAndKeyAsync(conversationId, key, cancellationToken).ConfigureAwait(false);
        
        if (cache == null || cache.IsExpired)
        {
            return Result<string>.Failure(
                Error.NotFound("ConversationCache", $"{conversationId}/{key}"));
        }
        
        // Record access
        cache.RecordAccess(extendTtl);
        // Persists what RecordAccess changed, including any TTL extension requested through
        // extendTtl. Without this call those changes would exist only on the in-memory object.
        await _cacheRepository.UpdateAsync(cache, cancellationToken).ConfigureAwait(false);
        
        return Result<string>.Success(cache.Value);
    }
    
    /// <summary>
    /// Returns a key-to-value map of the conversation's entries. If the sequence held two entries
    /// with the same key, ToDictionary would throw ArgumentException.
    /// </summary>
    public async Task<Dictionary<string, string>> GetAllAsync(string conversationId, bool excludeExpired = true,
        CancellationToken cancellationToken = default)
    {
        var caches = await _cacheRepository.FindByConversationIdAsync(conversationId, cancellationToken).ConfigureAwait(false);
        
        if (excludeExpired)
        {
            // With excludeExpired set to false, values of expired entries that have not yet been
            // cleaned up appear in the result as well.
            caches = caches.Where(c => !c.IsExpired);
        }
        
        return caches.ToDictionary(c => c.Key, c => c.Value);
    }
    
    /// <summary>
    /// Deleting a key that does not exist is a silent no-op. An existing entry is removed by its
    /// Id, not by conversation and key.
    /// </summary>
    public async Task DeleteAsync(string conversationId, string key, 
        CancellationToken cancellationToken = default)
    {
        var cache = await _cacheRepository.FindByConversationAndKeyAsync(conversationId, key, cancellationToken).ConfigureAwait(false);
        
        if (cache != null)
        {
            await _cacheRepository.DeleteAsync(cache.Id, cancellationToken).ConfigureAwait(false);
        }
    }
    
    public async Task ClearConversationAsync(string conversationId, 
        CancellationToken cancellationToken = default)
    {
        // Removes every entry of the conversation in a single repository call, without loading the
        // entries first.
        await _cacheRepository.DeleteByConversationIdAsync(conversationId, cancellationToken).ConfigureAwait(false);
    }
    
    public async Task<int> CleanupExpiredAsync(CancellationToken cancellationToken = default)
    {
        // The cutoff instant is captured once, so entries count as expired relative to that moment
        // in UTC.
        var now = DateTime.UtcNow;
        var count = await _cacheRepository.DeleteExpiredAsync(now, cancellationToken).ConfigureAwait(false);
        
        // Return the number of entries deleted
        return (int)count;
    }
    
    /// <summary>
    /// A null conversationId produces statistics across all conversations. A non-null one restricts
    /// every count to that conversation.
    /// </summary>
    public async Task<CacheStatistics> GetStatisticsAsync(string? conversationId = null,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        
        // Get total entries
        long totalCount;
        long activeCount;
        
        // The total and active counts come from separate queries with the same "now", so the
        // expired count below is their difference.
        if (conversationId != null)
        {
            totalCount = await _cacheRepository.CountByConversationIdAsync(conversationId, cancellationToken).ConfigureAwait(false);
            activeCount = await _cacheRepository.CountActiveByConversationIdAsync(conversationId, now, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            totalCount = await _cacheRepository.CountAllAsync(cancellationToken).ConfigureAwait(false);
            activeCount = await _cacheRepository.CountActiveAsync(now, cancellationToken).ConfigureAwait(false);
        }
        
        // Build by type statistics
        var byType = new Dictionary<string, long>();
        
        // Query by each data type
        var dataTypes = new[] { "context", "decision", "tool_result", "memory", "cache" };
        // Issues one count query per listed data type. A type with zero entries is left out of
        // EntriesByType rather than stored as 0. conversationId, possibly null, is passed straight
        // to each query.
        foreach (var dataType in dataTypes)
        {
            var count = await _cacheRepository.CountByTypeAsync(dataType, conversationId, cancellationToken).ConfigureAwait(false);
            
            if (count > 0)
            {
                byType[dataType] = count;
            }
        }
        
        // Calculate "other" for remaining
        var typedTotal = byType.Values.Sum();
        
        // Entries whose type is not in the fixed list go under "other". For example, a total of 10
        // with context 4 and decision 3 gives other = 10 - 7 = 3.
        if (typedTotal < totalCount)
        {
            byType["other"] = totalCount - typedTotal;
        }
        
        // Determine total accesses
        long totalAccessCount = 0;
        
        // The access total is summed only for a single conversation; statistics across all
        // conversations report 0 here.
        if (conversationId != null)
        {
            var entries = await _cacheRepository.FindByConversationIdAsync(conversationId, cancellationToken).ConfigureAwait(false);
            
            totalAccessCount = entries.Sum(c => c.AccessCount);
        }
        
        // The long counts are narrowed to int, and ExpiredEntries is derived as total minus active
        // rather than queried. For example, 10 total and 7 active gives 3 expired.
        return new CacheStatistics
        {
            TotalEntries = (int)totalCount,
            ActiveEntries = (int)activeCount,
            ExpiredEntries = (int)(totalCount - activeCount),
            TotalAccessCount = totalAccessCount,
            EntriesByType = byType
        };
    }
    
    /// <summary>
    /// Only a missing entry is rejected, so unlike GetAsync an expired entry can still be promoted.
    /// </summary>
    public async Task<Result<ExperienceDto>> PromoteToExperienceAsync(
        string conversationId, 
        string cacheKey,
        PromoteToExperienceRequest request, 
        CancellationToken cancellationToken = default)
    {
        // Retrieve the cache entry
        var cache = await _cacheRepository.FindByConversationAndKeyAsync(conversationId, cacheKey, cancellationToken).ConfigureAwait(false);
        
        if (cache == null)
        {
            return Result<ExperienceDto>.Failure(
                Error.NotFound("ConversationCache", $"{conversationId}/{cacheKey}"));
        }
        
        // Prefill from JSON Value if fields are empty
        var problem = request.Problem ?? "";
        var solution = request.Solution ?? "";
        var outcome = request.Outcome ?? "";
        // The raw cached value is the fallback description, whether or not it parses as JSON.
        var description = cache.Value;
        
        try
        {
            // A value that is not a JSON object makes Deserialize throw, and the catch below
            // handles it. A non-string field makes GetString throw as well. For
            // {"problem":"x","solution":5}, problem becomes "x", the solution read throws, and
            // description falls back to the raw value while problem stays "x". For
            // {"description":"d"} with a request Problem set, description becomes "d" and Problem
            // is kept.
            var jsonData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(cache.Value);
            if (jsonData != null)
            {
                // Prefill missing fields
                if (string.IsNullOrEmpty(problem) && jsonData.TryGetValue("problem", out var p)) 
                    problem = p.GetString() ?? "";
                    
                if (string.IsNullOrEmpty(solution) && jsonData.TryGetValue("solution", out var s)) 
                    solution = s.GetString() ?? "";
                    
                if (string.IsNullOrEmpty(outcome) && jsonData.TryGetValue("outcome", out var o)) 
                    outcome = o.GetString() ?? "";
                    
                // Use description from JSON if available
                if (jsonData.TryGetValue("description", out var d))
                    description = d.GetString() ?? cache.Value;
            }
        }
        catch
        {
            // Not valid JSON, use the raw value as description
            description = cache.Value;
        }
        
        // Create the Experience
        var createRequest = new CreateExperienceRequest
        {
            Category = request.Category,
            Title = request.Title,
            Description = description,
            Problem = problem,
            Solution = solution,
            Outcome = outcome,
            Tags = request.Tags,
            CreatedBy = request.CreatedBy,
            ProjectContext = conversationId
        };
        
        // The conversation id becomes the experience's ProjectContext, linking the new experience
        // to the conversation it came from.
        var experienceResult = await _experienceService.CreateExperienceAsync(createRequest, cancellationToken).ConfigureAwait(false);
        
        // Check if the Experience was created successfully
        if (experienceResult.IsFailure)
        {
            // On failure the cache entry is left untouched and the error is passed through
            // unchanged.
            return Result<ExperienceDto>.Failure(experienceResult.Error);
        }
        
        // Delete the original cache entry if requested
        if (request.DeleteCacheAfterPromotion)
        {
            // Deletion runs only after the experience was created, so a failed creation never
            // loses the cached entry.
            await _cacheRepository.DeleteAsync(cache.Id, cancellationToken).ConfigureAwait(false);
        }
        
        return Result<ExperienceDto>.Success(experienceResult.Value);
    }
}
