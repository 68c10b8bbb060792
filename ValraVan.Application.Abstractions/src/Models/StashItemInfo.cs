/*
 * Immutable record of a stashed item's key, type, tags and eviction time.
 */
namespace ValraVan.Application.Abstractions.Models;

public record StashItemInfo(string Key, string Type, string Tags, DateTime EvictedAt);
