/*
 * Declares the storage contract for ConversationCache entries: create, read, update and delete by
 * string id, plus lookups, bulk deletes and counts scoped by conversation id, key, a cutoff or
 * as-of time, and a data type string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Domain.Entities;
namespace ValraVan.Domain.Repositories;
public interface IConversationCacheRepository
{
    Task<ConversationCache> AddAsync(ConversationCache entity, CancellationToken cancellationToken = default);
    Task<ConversationCache> GetByIdAsync(string id, CancellationToken cancellationToken = default);
    Task<IEnumerable<ConversationCache>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<ConversationCache> UpdateAsync(ConversationCache entity, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

    Task<ConversationCache> FindByConversationAndKeyAsync(string conversationId, string key, CancellationToken cancellationToken = default);
    Task<IEnumerable<ConversationCache>> FindByConversationIdAsync(string conversationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the number removed as a long, unlike DeleteAsync, which reports a single delete as a
    /// bool.
    /// </summary>
    Task<long> DeleteByConversationIdAsync(string conversationId, CancellationToken cancellationToken = default);
    Task<long> DeleteExpiredAsync(DateTime cutoff, CancellationToken cancellationToken = default);
    Task<long> CountAllAsync(CancellationToken cancellationToken = default);
    Task<long> CountByConversationIdAsync(string conversationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller passes the reference instant as asOf instead of the method reading a clock.
    /// </summary>
    Task<long> CountActiveAsync(DateTime asOf, CancellationToken cancellationToken = default);
    Task<long> CountActiveByConversationIdAsync(string conversationId, DateTime asOf, CancellationToken cancellationToken = default);
    /// <summary>
    /// conversationId is optional and defaults to null; the signature leaves open how null changes
    /// the count.
    /// </summary>
    Task<long> CountByTypeAsync(string dataType, string? conversationId = null, CancellationToken cancellationToken = default);
}
