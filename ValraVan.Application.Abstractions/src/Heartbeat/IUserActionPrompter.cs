namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// Surfaces a user-scoped action prompt into the same external inbox /
/// escalation-queue pipeline a regular <c>IPluginActionRunner</c> action
/// uses, with provenance tagging so the human-reply handler can later
/// route back to the right agent / task. Separate-but-parallel to
/// <c>IPluginActionRunner.RunAsync()</c> (design map, settled /design
/// decision) so escalation-queue's existing contract is not disturbed.
/// </summary>
public interface IUserActionPrompter
{
    /// <summary>
    /// The prompt is handed to the same pipeline that plugin actions use, and the contract returns
    /// nothing to the caller.
    /// </summary>
    Task PromptAsync(UserActionPrompt prompt, CancellationToken ct = default);

    /// <summary>
    /// Users of the tenant who take prompts from this channel, for tenant-wide fan-out. A channel
    /// that keeps no such list has none.
    /// </summary>
    Task<IReadOnlyList<string>> ListSubscribedUsersAsync(string tenantId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>([]);
}
