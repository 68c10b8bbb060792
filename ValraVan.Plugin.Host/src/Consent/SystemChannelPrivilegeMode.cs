namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Applies to plugin-originated calls with no resolved tenant that touch system-shared state.
/// </summary>
public enum SystemChannelPrivilegeMode
{
	/// <summary>No holder evaluation. Current behavior preserved.</summary>
	Off,
	/// <summary>Evaluate holders and log/shadow-audit would-be outcomes; never deny.</summary>
	Shadow,
	/// <summary>Enforce holder predicates.</summary>
	Enforce,
}
