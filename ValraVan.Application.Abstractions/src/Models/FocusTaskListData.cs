/*
 * Mutable holder for a task list, stamped with its UTC creation time.
 */
namespace ValraVan.Application.Abstractions.Models;

public class FocusTaskListData
{
    /// <summary>
    /// No list is created here, so Tasks stays null until one is assigned.
    /// </summary>
    public List<FocusTaskData> Tasks { get; set; } = null!;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
