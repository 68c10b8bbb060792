using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Ships the default consent rules the platform installs at host boot:
/// baseline rules per operation kind, the inbox-lifecycle cells of every
/// lifecycle plugin (plus its read-only aggregate.fetch), and the GitHub
/// integration plugin's write operations (comment/labels/state).
///
/// Every rule here has source <c>SystemDefault</c>.
/// </summary>
public static class SystemConsentDefaults
{
	/// <summary>
	/// The inbox lifecycle plugin names this default applies to — every plugin
	/// that implements <see cref="Inbox.Contracts.IInboxLifecycle"/>. A new
	/// lifecycle plugin must be added here, or its operations
	/// are default-denied until a consent is granted explicitly.
	/// </summary>
	public static IReadOnlyList<string> InboxLifecyclePlugins { get; } = ["jira", "github"];

	/// <summary>
	/// Every default rule: the operation-kind baseline, every cell of the
	/// inbox lifecycle taxonomy for the known implementers (one-shot), their
	/// read-only aggregate.fetch, and the GitHub write operations (Low).
	/// </summary>
	public static IReadOnlyList<ConsentRule> Rules { get; } = BuildRules().ToList().AsReadOnly();

	/// <summary>
	/// Order is the yield order: seven operation-kind baselines, then per lifecycle plugin its
	/// aggregate.fetch plus every lifecycle cell, then the four GitHub writes.
	/// </summary>
	private static IEnumerable<ConsentRule> BuildRules()
	{
		yield return new ConsentRule
		{
			Operation = PluginOperation.Read, Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			Operation = PluginOperation.List, Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			Operation = PluginOperation.Search, Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			Operation = PluginOperation.Describe, Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			Operation = PluginOperation.Query, Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			Operation = PluginOperation.Write, Level = ConsentLevel.High, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			Operation = PluginOperation.Delete, Level = ConsentLevel.High, Source = ConsentRuleSource.SystemDefault,
		};

		// Each lifecycle plugin yields 1 + origins × actions rules; with 3 origins and 4 actions
		// that is 13 per plugin, 26 for the two names listed.
		foreach (var pluginName in InboxLifecyclePlugins)
		{
			yield return new ConsentRule
			{
				PluginName = pluginName, OperationString = "aggregate.fetch", Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
			};

			foreach (var origin in Enum.GetValues<InboxLifecycleOrigin>())
			{
				foreach (var lifecycleAction in Enum.GetValues<InboxLifecycleAction>())
				{
					// Operation strings are lower-cased enum names, e.g. origin Remote and action
					// Close give "lifecycle.remote.close"; renaming an enum member changes the
					// operation string and the rule stops matching old names.
					var operation = "lifecycle." + origin.ToString().ToLowerInvariant() + "." + lifecycleAction.ToString().ToLowerInvariant();
					yield return new ConsentRule
					{
						PluginName = pluginName, OperationString = operation, Level = ConsentLevel.OneShot, Source = ConsentRuleSource.SystemDefault,
					};
				}
			}
		}

		// GitHub write operations
		yield return new ConsentRule
		{
			PluginName = "github", OperationString = "addComment", Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			PluginName = "github", OperationString = "addLabels", Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			PluginName = "github", OperationString = "setIssueState", Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
		yield return new ConsentRule
		{
			PluginName = "github", OperationString = "setPullRequestState", Level = ConsentLevel.Low, Source = ConsentRuleSource.SystemDefault,
		};
	}
}
