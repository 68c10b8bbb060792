/*
 * Timeline entry source values Event, Inference and Snapshot, explicitly numbered zero to two.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiFocusTimelineSource
{
    Event = 0,
    Inference = 1,
    Snapshot = 2
}
