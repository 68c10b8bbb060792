using System.Collections.Generic;

namespace ValraVan.UI.Abstractions
{
  /// <summary>
  /// The signed-in viewer's identity for the current request.
  /// </summary>
  public interface IIdentityContext
  {
    string UserId { get; }
    /// <summary>
    /// Null when the viewer has no tenant; tenant-scoped calls take this value as a separate
    /// argument.
    /// </summary>
    string? TenantId { get; }
    string DisplayName { get; }
        /// <summary>User's email when one is on file (from identity profile). Used as a
        /// human-friendly audit-log identifier in place of the raw principal name.</summary>
        string? Email { get; }
        /// <summary>Explicit per-user PreferredAddress preference, or null when none is set.</summary>
        string? PreferredAddress { get; }
    bool IsAuthenticated { get; }
    /// <summary>
    /// Role checks go through here; Roles holds the same set for display or enumeration.
    /// </summary>
    bool IsInRole(string role);
    IReadOnlyList<string> Roles { get; }
    IReadOnlyList<string> Groups { get; }
        /// <summary>
        /// Group membership is separate from roles; Groups lists the same set.
        /// </summary>
        bool IsInGroup(string group);
    }
}
