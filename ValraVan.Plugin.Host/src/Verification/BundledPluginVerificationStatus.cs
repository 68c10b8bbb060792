/*
 * Outcomes of verifying a bundled plugin, numbered 0 (Skipped) to 5 (HashError).
 */
namespace ValraVan.Plugin.Host.Verification;

public enum BundledPluginVerificationStatus
{
	Skipped = 0,
	Match = 1,
	Mismatch = 2,
	NotInManifest = 3,
	AssemblyMissing = 4,
	HashError = 5,
}
