/*
 * Processed and failed increment amounts, each zero unless set.
 */
namespace ValraVan.Application.Abstractions.Services;

public class ReplayProgressUpdate
{
    public int IncrementProcessed { get; init; }
    public int IncrementFailed { get; init; }
}
