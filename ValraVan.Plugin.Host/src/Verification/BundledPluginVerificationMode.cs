/*
 * Bundled plugin verification levels: Off, Warn and Enforce, numbered 0 to 2.
 */
namespace ValraVan.Plugin.Host.Verification;

public enum BundledPluginVerificationMode
{
	Off = 0,
	Warn = 1,
	Enforce = 2,
}
