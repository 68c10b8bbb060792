namespace ValraVan.Domain.Entities;

/// <summary>
/// Kind of a recorded change.
/// </summary>
public enum ChangeType
{
    /// <summary>
    /// FileEdit is 0, so an unset change type reads as FileEdit.
    /// </summary>
    FileEdit = 0,
    Prompt = 1,
    ToolCall = 2,
    Response = 3,
    Code = 4,
    Command = 5,
    Summary = 6,
}
