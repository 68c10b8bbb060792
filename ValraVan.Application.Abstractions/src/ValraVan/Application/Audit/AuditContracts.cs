namespace ValraVan.Application.Audit;

/// <summary>
/// Types of actions that can be audited.
/// </summary>
public enum AuditAction
{
    // Authentication & Authorization
    Login = 0,
    /// <summary>
    /// Values are explicit and grouped by area; keep existing numbers when adding members, since
    /// logged events hold them.
    /// </summary>
    Logout = 1,
    TokenRefresh = 2,
    PermissionCheck = 3,
    ScopeExpansion = 4,
    
    // CRUD Operations
    Create = 5,
    Read = 6,
    Update = 7,
    Delete = 8,
    List = 9,
    Search = 10,
    
    // System Operations
    ToolInvocation = 11,
    PluginExecution = 12,
    SagaExecution = 13,
    
    // Cognitive Operations
    FocusCreate = 14,
    FocusProcess = 15,
    ItemUpsert = 16,
    ItemEvict = 17,
    
    // Experience Operations
    ExperienceCreate = 18,
    ExperienceDerive = 19,
    ExperienceRecall = 20,
    ExperienceFeedback = 21,
    
    // Configuration
    ConfigurationChange = 22,
    
    // System
    SystemStartup = 23,
    SystemShutdown = 24,
    HealthCheck = 25,
    
    // Security
    ValidationFailure = 26,
    RateLimitExceeded = 27,
    UnauthorizedAccess = 28,
    SuspiciousActivity = 29,
    ImpersonationStarted = 30,

    /// <summary>An action with no member of its own, or a stored name that no longer parses.</summary>
    Custom = 31,

    // MCP
    McpToolInvoked = 32,
}

/// <summary>
/// Outcome of an audited action.
/// </summary>
public enum AuditOutcome
{
    /// <summary>
    /// Numbers stay fixed once events are stored; add new outcomes at the end.
    /// </summary>
    Success = 0,
    Failure = 1,
    Denied = 2,          // Authorization denied
    RateLimited = 3,     // Rate limit exceeded
    ValidationFailed = 4, // Input validation failed
    InProgress = 5,      // Async operation started
    Unknown = 6,
}

/// <summary>
/// Type of actor performing the action.
/// </summary>
public enum ActorType
{
    /// <summary>
    /// Records who acted; Anonymous covers calls with no known identity.
    /// </summary>
    User = 0,
    Agent = 1,
    System = 2,
    Anonymous = 3,
}

/// <summary>
/// Interface for audit logging.
/// </summary>
public interface IAuditLogger
{
    /// <summary>
    /// Logs an audit event asynchronously.
    /// </summary>
    Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an audit event synchronously (fire-and-forget).
    /// </summary>
    void Log(AuditEvent auditEvent);

    /// <summary>
    /// Queries audit events by actor.
    /// </summary>
    Task<IReadOnlyList<AuditEvent>> GetByActorAsync(
        string actorId,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries audit events by resource.
    /// </summary>
    Task<IReadOnlyList<AuditEvent>> GetByResourceAsync(
        string resourceType,
        string? resourceId = null,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries audit events by action.
    /// </summary>
    Task<IReadOnlyList<AuditEvent>> GetByActionAsync(
        AuditAction action,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent audit events.
    /// </summary>
    Task<IReadOnlyList<AuditEvent>> GetRecentAsync(
        int limit = 100,
        CancellationToken cancellationToken = default);
}
