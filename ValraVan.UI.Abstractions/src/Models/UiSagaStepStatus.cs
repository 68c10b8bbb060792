/*
 * Per-step saga status; unlike UiSagaStatus it has Skipped and no compensation or pausing states.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiSagaStepStatus
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Skipped = 4
}
