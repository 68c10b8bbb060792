using ValraVan.Plugin.Host.Consent;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Configuration options for plugin consent enforcement.
/// </summary>
public sealed class PluginConsentEnforcementOptions
{
	/// <summary>
	/// When false (default), consent evaluations are performed but not enforced
	/// — the code logs outcomes but always allows the operation.
	/// Set to true to enable enforcement (throws
	/// <see cref="Abstractions.Consent.PluginAccessDeniedException"/> on Deny).
	/// </summary>
	public bool Enforce { get; set; }

	/// <summary>
	/// How plugin-originated calls that carry no resolved tenant authorize
	/// system-shared state.
	/// Off / Shadow / Enforce — see <see cref="SystemChannelPrivilegeMode"/>.
	/// </summary>
	public SystemChannelPrivilegeMode SystemChannelPrivilege { get; set; }
}
