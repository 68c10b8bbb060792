/*
 * Enumerates the states of an inbox message. Pending, as the first member, is the default value of
 * the enum.
 */
namespace ValraVan.Storage.Abstractions;

public enum InboxStatus
{
    Pending,
    Processing,
    Processed,
    Failed
}
