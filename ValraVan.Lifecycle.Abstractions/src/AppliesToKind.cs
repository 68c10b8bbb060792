/*
 * Declares three named values, Universal, ExactType and BaseType, numbered 0 to 2.
 */
namespace ValraVan.Lifecycle.Abstractions;

public enum AppliesToKind { Universal, ExactType, BaseType }
