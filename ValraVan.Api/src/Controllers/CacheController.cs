using ValraVan.Api.Extensions;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Conversation cache endpoints (PRD 7.8).
/// Used during active conversation — lightweight, TTL-based, promotable to permanent experience on close.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CacheController : ControllerBase
{
    private readonly IConversationCacheService _cacheService;

    public CacheController(IConversationCacheService cacheService)
    {
        _cacheService = cacheService;
    }

    /// <summary>
    /// Resolves the caller's identity from the JWT and namespaces the user-supplied
    /// conversationId so cross-user collisions are impossible.
    /// </summary>
    private (string? scoped, IActionResult? error) ScopedConversationId(string conversationId)
    {
        if (ScopedKey(User, conversationId) is not { } scoped)
        {
            return (null, Unauthorized(new ProblemDetails
            {
                Status = 401,
                Title = "Missing identity claim",
                Detail = "Authenticated user has no identity claim (sub/NameIdentifier). Cannot scope cache access."
            }));
        }

        return (scoped, null);
    }

    /// <summary>"{userId}:{conversationId}" for the caller, or null when it has no identity claim.</summary>
    internal static string? ScopedKey(System.Security.Claims.ClaimsPrincipal user, string conversationId)
    {
        var userId = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                  ?? user.FindFirst("sub")?.Value;
        return string.IsNullOrEmpty(userId) ? null : $"{userId}:{conversationId}";
    }

    /// <summary>Set a value in the conversation cache.</summary>
    [HttpPost("{conversationId}/{key}")]
    public async Task<IActionResult> Set(
        string conversationId, string key, [FromBody] SetCacheRequest request, CancellationToken cancellationToken)
    {
        var (scoped, err) = ScopedConversationId(conversationId);
        if (err is not null) return err;

        await _cacheService.SetAsync(
            scoped!, request.AgentId, key, request.Value,
            request.TtlSeconds, request.DataType, cancellationToken);

        return Ok(new { message = "Cache value set", conversationId, key, ttl = TimeSpan.FromSeconds(request.TtlSeconds) });
    }

    /// <summary>Get a value from the conversation cache.</summary>
    [HttpGet("{conversationId}/{key}")]
    public async Task<ActionResult<CacheValueResponse>> Get(
        string conversationId, string key,
        [FromQuery] bool extendTtl = false,
        CancellationToken cancellationToken = default)
    {
        var (scoped, err) = ScopedConversationId(conversationId);
        if (err is not null) return (ActionResult)err;

        var result = await _cacheService.GetAsync(scoped!, key, extendTtl, cancellationToken);

        return result.Match<ActionResult>(
            value => Ok(new CacheValueResponse
            {
                ConversationId = conversationId,  // response shows the user-supplied id, not the scoped one
                Key = key,
                Value = value,
                ExtendedTtl = extendTtl
            }),
            error => this.ToActionResult(error));
    }

    /// <summary>Get all cached values for the current user's slice of a conversation.</summary>
    [HttpGet("{conversationId}")]
    public async Task<ActionResult<Dictionary<string, string>>> GetAll(
        string conversationId,
        [FromQuery] bool excludeExpired = true,
        CancellationToken cancellationToken = default)
    {
        var (scoped, err) = ScopedConversationId(conversationId);
        if (err is not null) return (ActionResult)err;

        var values = await _cacheService.GetAllAsync(scoped!, excludeExpired, cancellationToken);
        return Ok(values);
    }

    /// <summary>Delete a value from the conversation cache.</summary>
    [HttpDelete("{conversationId}/{key}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(string conversationId, string key, CancellationToken cancellationToken)
    {
        var (scoped, err) = ScopedConversationId(conversationId);
        if (err is not null) return err;

        await _cacheService.DeleteAsync(scoped!, key, cancellationToken);
        return NoContent();
    }

    /// <summary>Clear all cached values for the current user's slice of a conversation.</summary>
    [HttpDelete("{conversationId}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> Clear(string conversationId, CancellationToken cancellationToken)
    {
        var (scoped, err) = ScopedConversationId(conversationId);
        if (err is not null) return err;

        await _cacheService.ClearConversationAsync(scoped!, cancellationToken);
        return Ok(new { message = "Conversation cache cleared", conversationId });
    }

    /// <summary>Admin: Cleanup expired cache entries globally.</summary>
    [HttpPost("cleanup")]
    public async Task<ActionResult<CleanupResponse>> Cleanup(CancellationToken cancellationToken)
    {
        var deletedCount = await _cacheService.CleanupExpiredAsync(cancellationToken);
        return Ok(new CleanupResponse { DeletedCount = deletedCount });
    }

    /// <summary>Admin: Get cache statistics.</summary>
    [HttpGet("statistics")]
    public async Task<ActionResult<Application.Interfaces.CacheStatistics>> GetStatistics(
        [FromQuery] string? conversationId = null,
        CancellationToken cancellationToken = default)
    {
        string? scoped = null;
        if (conversationId is not null)
        {
            var (s, err) = ScopedConversationId(conversationId);
            if (err is not null) return (ActionResult)err;
            scoped = s;
        }

        var stats = await _cacheService.GetStatisticsAsync(scoped, cancellationToken);
        return Ok(stats);
    }

    /// <summary>Promote a cached value to a permanent experience (PRD 7.8.7).</summary>
    [HttpPost("{conversationId}/{key}/promote")]
    public async Task<ActionResult<ExperienceDto>> PromoteToExperience(
        string conversationId, string key,
        [FromBody] PromoteToExperienceRequest request,
        CancellationToken cancellationToken)
    {
        var (scoped, err) = ScopedConversationId(conversationId);
        if (err is not null) return (ActionResult)err;

        var result = await _cacheService.PromoteToExperienceAsync(scoped!, key, request, cancellationToken);

        return result.Match<ActionResult>(
            exp => CreatedAtAction("GetById", "Experiences", new { id = exp.Id }, exp),
            error => this.ToActionResult(error));
    }
}

/// <summary>Request to set a cached value.</summary>
public partial record SetCacheRequest;

/// <summary>Response containing a cached value.</summary>
public partial record CacheValueResponse;

/// <summary>Response after cleanup operation.</summary>
public partial record CleanupResponse;
