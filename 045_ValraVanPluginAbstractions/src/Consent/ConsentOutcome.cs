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
}
