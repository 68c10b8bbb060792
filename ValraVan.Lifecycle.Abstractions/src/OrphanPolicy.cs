/*
 * Declares two named values, Block and Drop, numbered 0 and 1.
 */
namespace ValraVan.Lifecycle.Abstractions;

public enum OrphanPolicy { Block, Drop }
