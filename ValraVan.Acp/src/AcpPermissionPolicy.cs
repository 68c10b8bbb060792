using System;
using System.Collections.Generic;

namespace ValraVan.Acp;

/// <summary>
/// How the host answers a <c>session/request_permission</c> from an agent.
/// </summary>
/// <remarks>
/// <para>
/// The permission request is ACP's human-in-the-loop point, and the host is the
/// human here — it is the process the operator configured.
/// </para>
/// <para>
/// A policy, not a switch: <see cref="DeniedTools"/> withholds a named tool even
/// when <see cref="Mode"/> would have approved it.
/// </para>
/// </remarks>
public sealed record AcpPermissionPolicy(AcpPermissionMode Mode = AcpPermissionMode.AllowAlways, IReadOnlyCollection<string>? DeniedTools = null)
{
	/// <summary>
	/// Approves every request.
	/// </summary>
	public static readonly AcpPermissionPolicy Autopilot = new();

	/// <summary>
	/// True when the policy allows a tool. A denied tool is refused regardless of
	/// <see cref="Mode"/>.
	/// </summary>
	public bool Permits(string? toolName)
	{
		// Deny refuses before the deny list is consulted, so Choose takes its reject branch for
		// every tool.
		if (Mode == AcpPermissionMode.Deny)
		{
			return false;
		}

		var denied = DeniedTools;
		// With no deny list, or no tool name to match, nothing can be withheld.
		if (denied is null || denied.Count == 0 || string.IsNullOrWhiteSpace(toolName))
		{
			return true;
		}

		// Agents may title a call with a descriptive string, so the tool's own
		// name has to be recoverable from it: usually the leading word.
		var title = toolName!.Trim();
		// "Bash ls -la" yields leading "Bash"; an entry equal to that word or to the whole trimmed
		// title refuses it.
		var separator = title.IndexOfAny(new[] { ' ', '\t' });
		var leading = separator < 0 ? title : title[..separator];

		foreach (var entry in denied)
		{
			if (string.Equals(entry, leading, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(entry, title, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Picks the option id the agent offered for the request, by <see cref="Mode"/>.
	/// </summary>
	/// <remarks>
	/// Picks from what the agent <em>offered</em> rather than naming a fixed id:
	/// the option ids are the agent's to define.
	/// </remarks>
	/// <returns>The chosen option id, or null to decline.</returns>
	/// <param name="offered">The option ids in the request, in the agent's order.</param>
	/// <param name="toolName">The tool the request is about; consulted against <see cref="DeniedTools"/>.</param>
	public string? Choose(IReadOnlyList<string> offered, string? toolName)
	{
		// An empty offer list declines outright.
		if (offered.Count == 0)
		{
			return null;
		}

		// If no reject-style id is offered, First returns null and the request is declined anyway.
		if (!Permits(toolName))
		{
			// Completes the turn with a deny rather than abandoning it.
			return First(offered, "reject_once", "reject_always", "reject", "deny");
		}

		// AllowOnce with no allow-style option offered returns null, which declines.
		return Mode switch
		{
			// Cover agents that name the scope differently before falling back:
			// picking no option at this point would *deny*, the opposite of what
			// the operator asked for.
			AcpPermissionMode.AllowAlways => First(offered, "allow_always", "allow_once", "allow") ?? offered[0],
			AcpPermissionMode.AllowOnce => First(offered, "allow_once", "allow"),
			_ => null
		};
	}

	/// <summary>First offered id matching any of the preferred names, case-insensitively.</summary>
	private static string? First(IReadOnlyList<string> offered, params string[] preferred)
	{
		// Preference order beats the agent's order: offered [allow_once, allow_always] under
		// AllowAlways picks allow_always.
		foreach (var name in preferred)
		{
			foreach (var id in offered)
			{
				if (string.Equals(id, name, StringComparison.OrdinalIgnoreCase))
				{
					return id;
				}
			}
		}

		return null;
	}
}
