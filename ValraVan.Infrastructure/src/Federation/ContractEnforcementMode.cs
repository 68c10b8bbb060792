/*
 * Declares two enforcement modes, Warn and Enforce, as a plain enum.
 */
namespace ValraVan.Infrastructure.Federation;
public enum ContractEnforcementMode { Warn, Enforce }
