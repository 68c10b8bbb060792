namespace ValraVan.Domain.Entities;

/// <summary>
/// Status of an agent thread.
/// </summary>
public enum ThreadStatus
{
    /// <summary>
    /// Active is 0, so an unset thread status reads as Active.
    /// </summary>
    Active = 0,
    Summarizing = 1,
    Closed = 2,
}
