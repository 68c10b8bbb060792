/*
 * Local status values, Open through Escalated, each numbered explicitly from zero to five.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiLocalStatus
{
    Open = 0,
    Acked = 1,
    Deferred = 2,
    Resolved = 3,
    Reopened = 4,
    Escalated = 5
}
