namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>Readable names for the actor ids recorded on inbox actions.</summary>
public static class InboxActors
{
    /// <summary>
    /// The current user's own id or email shows as their display name (or email); any other
    /// actor id is shown as recorded, and a missing one as "unknown".
    /// </summary>
    public static string Display(string? actor, string? userId, string? email, string? displayName)
    {
        if (string.IsNullOrWhiteSpace(actor)) return "unknown";
        var isSelf = string.Equals(actor, userId, StringComparison.Ordinal)
            || (!string.IsNullOrEmpty(email) && string.Equals(actor, email, StringComparison.OrdinalIgnoreCase));
        if (!isSelf) return actor;
        return !string.IsNullOrWhiteSpace(displayName) ? displayName : !string.IsNullOrWhiteSpace(email) ? email : actor;
    }
}
