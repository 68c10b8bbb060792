using System.Collections.Generic;
using System.Reflection;
using ValraVan.Redaction.Abstractions;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Registration-time scanner that discovers PII hazards in a plugin's
/// entry type, interface exports, and unregistered public types.
/// </summary>
public interface IPluginRedactionScanner
{
	/// <summary>Scans the assembly for redaction hazards, returning one rule per hazard.</summary>
	IReadOnlyList<RedactionRule> Scan(Assembly assembly, string pluginKey);
}
