/*
 * Immutable record describing one focus item, including its distance and last update.
 */
namespace ValraVan.Application.Abstractions.Models;

public record FocusItemInfo(string Key, string Type, string Tags, string Preview, double Distance, DateTime UpdatedAt);
