/*
 * Declares two named values, PerEntity and SetShared, numbered 0 and 1.
 */
namespace ValraVan.Lifecycle.Abstractions;

public enum InputScope { PerEntity, SetShared }
