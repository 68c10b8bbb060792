namespace ValraVan.Plugin.Abstractions.Consent;

public enum ConsentOutcome
{
    /// <summary>
    /// Values may be stored or compared by number, so do not renumber existing members.
    /// </summary>
    Allowed = 0,
    OtpRequired = 1,
    OtpSatisfied = 2,
    AskUser = 3,
    Denied = 4,

    /// <summary>Allowed, with obligations the caller must honour.</summary>
    AllowedWithObligations = 5,

    /// <summary>The engine runs in <c>OnlyInternal</c> mode and the plugin is not Internal.</summary>
    BlockedByEngineMode = 6,

    /// <summary>Same value as <see cref="Denied"/>.</summary>
    Deny = Denied,

    /// <summary>Same value as <see cref="Allowed"/>.</summary>
    Granted = Allowed,

    /// <summary>Same value as <see cref="AskUser"/>.</summary>
    NeedsUserApproval = AskUser,
}
