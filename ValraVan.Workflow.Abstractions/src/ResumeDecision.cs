namespace ValraVan.Workflow.Abstractions;

/// <summary>Outcome carried by a resume event — routed by a state's
/// OnResume.Bindings.</summary>
public enum ResumeDecision
{
    /// <summary>
    /// The routed outcome is whichever OnResume binding matches this decision name.
    /// </summary>
    Approved,
    Denied,
    Expired
}
