using ValraVan.Plugin.Abstractions.Consent;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Abstractions
{
    /// <summary>
    /// Execution context flowing through every operation
    /// </summary>
    public class ScopeContext
    {
        /// <summary>
        /// Omitted from JSON while it holds the default value, so contexts built without a channel
        /// serialize without this property.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public CallerChannel CallerChannel { get; init; }
        /// <summary>
        /// The key user-owned storage is filed under: the user id.
        /// </summary>
        public string StorageUserKey => UserId;

        /// <summary>
        /// The ONE key permanent-record custody flows through. Never widen custody to
        /// EffectiveActor without a migration plan for already-custodied records.
        /// </summary>
        public string EffectiveCustodyKey => StorageUserKey;

        /// <summary>
        /// Constructs an authenticated user context. Throws on an empty user or tenant
        /// id rather than letting an empty custody key through. Pass
        /// <paramref name="projectId"/> only for a project-scoped request.
        /// </summary>
        public static ScopeContext FromAuthenticated(string userId, string tenantId, string? email = null,
            string? projectId = null,
            CallerChannel callerChannel = CallerChannel.Unknown,
            string? ownerEmail = null,
            IReadOnlyList<string>? roles = null,
            IReadOnlyList<string>? groups = null)
        {
            // Validation runs before construction, so no context from this factory ever carries an
            // empty custody key.
            ArgumentException.ThrowIfNullOrWhiteSpace(userId);
            ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
            return new ScopeContext
            {
                UserId = userId,
                TenantId = tenantId,
                Email = email ?? string.Empty,
                OwnerEmail = ownerEmail ?? string.Empty,
                Roles = roles ?? [],
                Groups = groups ?? [],
                ProjectId = projectId,
                CallerChannel = callerChannel
            };
        }

        /// <summary>
        /// Who ACTUALLY performed an on-behalf act, where <see cref="UserId"/> has been
        /// swapped to the content owner. Null on an ordinary call, where the user is the
        /// actor.
        /// </summary>
        public string? ActorId { get; init; } = null;
        /// <summary>
        /// True when the actor is someone other than the owner of the content being
        /// acted on.
        /// </summary>
        public bool IsOnBehalfOf => !string.IsNullOrWhiteSpace(ActorId) && !string.Equals(ActorId, UserId, StringComparison.Ordinal);
        /// <summary>
        /// Who ACTUALLY performed the act: the acting user on an on-behalf act, otherwise
        /// <see cref="UserId"/>.
        /// </summary>
        public string EffectiveActor => !IsOnBehalfOf ? UserId : ActorId!;

        /// <summary>
        /// A context for an actor working ON the named user's content. Throws on an empty
        /// subject user or tenant id.
        /// </summary>
        /// <param name="subjectUserId">Content owner</param>
        /// <param name="tenantId">Content owner's tenant</param>
        /// <param name="actorId">Who ACTUALLY performed the act</param>
        /// <param name="projectId">Project scope override, if any</param>
        public static ScopeContext OnBehalfOf(string subjectUserId, string? subjectEmail, string tenantId,
            string actorId, string? projectId = null,
            CallerChannel callerChannel = CallerChannel.Unknown)
        {
            // Only the subject and tenant are checked; an empty or whitespace actorId is kept as
            // given, and IsOnBehalfOf then reads it as an ordinary call.
            ArgumentException.ThrowIfNullOrWhiteSpace(subjectUserId);
            ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
            return new ScopeContext
            {
                UserId = subjectUserId,
                TenantId = tenantId,
                Email = subjectEmail ?? string.Empty,
                ProjectId = projectId,
                // A same-user "act-as" is not an act-as: keep ActorId null so IsOnBehalfOf
                // stays FALSE and "am I acting for someone else" cannot be tricked by a
                // context's shape.
                ActorId = string.Equals(actorId, subjectUserId, StringComparison.Ordinal) ? null : actorId,
                CallerChannel = callerChannel
            };
        }

        /// <summary>
        /// Project ID - element is in a project
        /// </summary>
        public string? ProjectId { get; init; }

        /// <summary>
        /// Focus scope extension (e.g., "apk:monster", "email:user@example.com")
        /// </summary>
        public string? FocusKey { get; init; }

        /// <summary>
        /// Optional scope expansion (set by admin or Tenant Director)
        /// </summary>
        public ScopeExpansion? Expansion { get; set; }

        /// <summary>
        /// Check if context can access the given scope.
        /// </summary>
        public bool CanAccess(Scope scope, string scopeId)
        {
            // Global data is reachable from every context, with or without a user, project or
            // tenant.
            if (scope == Scope.Global)
                return true;

            // Ids are compared with ordinal string equality, and a null ProjectId never matches a
            // non-null scopeId.
            if (scope == Scope.User && scopeId == UserId)
                return true;
            if (scope == Scope.Project && scopeId == ProjectId)
                return true;
            // An owned scope grants access before any expansion is consulted, so an expired
            // expansion never takes away the context's own user, project or tenant.
            if (scope == Scope.Tenant && scopeId == TenantId)
                return true;

            // Check expansion
            if (Expansion != null && !Expansion.IsExpired)
                return Expansion.CanAccess(scope, scopeId);

            // Without a live expansion, only the context's own user, project and tenant ids are
            // reachable.
            return false;
        }

        /// <summary>
        /// Get the default scope for write operations
        /// </summary>
        public Scope GetDefaultWriteScope()
        {
            // Element in project = write to project
            if (!string.IsNullOrEmpty(ProjectId))
                return Scope.Project;

            // Else = write to user
            return Scope.User;
        }

        /// <summary>
        /// Get the scope ID for a given scope level in this context
        /// </summary>
        public string GetScopeId(Scope scope) => scope switch
        {
            Scope.Global => "global",
            Scope.Tenant => TenantId,
            Scope.Project => ProjectId ?? throw new InvalidOperationException("No project in context"),
            Scope.User => UserId,
            _ => throw new ArgumentOutOfRangeException(nameof(scope))
        };

        /// <summary>
        /// Build a visibility filter for queries
        /// </summary>
        public Func<Scope, string, bool> BuildVisibilityFilter()
        {
            // The filter calls CanAccess on each use, so it sees the Expansion held at call time,
            // and a later replacement or expiry changes its answers.
            return (scope, scopeId) => CanAccess(scope, scopeId);
        }

        /// <summary>
        /// Left empty by a plain initializer; only the factory methods reject an empty user or
        /// tenant id.
        /// </summary>
        public string UserId { get; init; } = string.Empty;
        public string TenantId { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public IReadOnlyList<string> Roles { get; init; } = [];
        public IReadOnlyList<string> Groups { get; init; } = [];
        public string OwnerEmail { get; init; } = string.Empty;
    }

    /// <summary>
    /// Scope expansion for admin/TD operations
    /// </summary>
    public class ScopeExpansion
    {
        /// <summary>
        /// A fresh id per instance unless one is supplied at initialization.
        /// </summary>
        public string ExpansionId { get; init; } = Guid.NewGuid().ToString();
        public ExpansionType Type { get; init; }
        public List<string>? SpecificIds { get; init; }
        public string GrantedBy { get; init; } = string.Empty;
        public DateTime GrantedAt { get; init; } = DateTime.UtcNow;
        /// <summary>
        /// Defaults to DateTime.MinValue when unset, which makes the expansion expired from the
        /// start.
        /// </summary>
        public DateTime ExpiresAt { get; init; }
        public string Reason { get; init; } = string.Empty;
        public bool UserAcknowledged { get; init; } = false;

        /// <summary>
        /// Compared against UtcNow, so ExpiresAt must be in UTC; a local-time value shifts expiry
        /// by the UTC offset.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        public bool CanAccess(Scope scope, string scopeId)
        {
            // Checked again here so the expansion refuses once expired even when called directly,
            // not only through ScopeContext.
            if (IsExpired) return false;

            // AllProjects and AllTenants ignore scopeId and never grant User or Global; Specific
            // matches the id under any scope, case-sensitively.
            return Type switch
            {
                ExpansionType.AllProjects => scope == Scope.Project,
                ExpansionType.AllTenants => scope == Scope.Tenant || scope == Scope.Project,
                ExpansionType.Specific => SpecificIds?.Contains(scopeId) ?? false,
                _ => false
            };
        }
    }
}
