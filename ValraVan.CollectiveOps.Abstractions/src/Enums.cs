/*
 * Three enums with fixed integer values for batch, status and election options.
 */
namespace ValraVan.CollectiveOps.Abstractions
{
    public enum BatchPolicy { SkipFailed = 0, MandateAll = 1 }
    public enum CollectiveOpStatus { Active = 0, GoalReached = 1, Closed = 2 }
    public enum ElectionMode { Snapshot = 0, Standing = 1 }
}
