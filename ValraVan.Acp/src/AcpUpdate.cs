namespace ValraVan.Acp;

/// <summary>
/// One unit of work the agent reports while it runs a turn — the streaming
/// counterpart of the final answer.
/// </summary>
/// <remarks>
/// <para>
/// Over ACP the agent narrates: it says what it's doing, what tools it calls,
/// and what came back.
/// </para>
/// <para>
/// Only the fields relevant to a given <see cref="Type"/> are populated; the
/// rest are null. That keeps the type a plain value rather than a discriminated
/// union.
/// </para>
/// </remarks>
/// <param name="Type">Which kind of update this is.</param>
/// <param name="ToolName">For a tool call or tool update: the tool the agent invoked.</param>
/// <param name="ToolCallId">Correlates a tool update with the tool call that opened it.</param>
/// <param name="Text">
/// For a text update: the fragment to append to the running answer.
/// Fragments, not a finished string — ACP streams the response.
/// </param>
/// <param name="Status">For a tool update: <c>completed</c> / <c>failed</c> / <c>in_progress</c>.</param>
/// <param name="DurationMs">For a finished tool call: how long it ran, when the agent measured it.</param>
public record AcpUpdate(string Type, string? ToolName = null, string? ToolCallId = null, string? Text = null, string? Status = null, long? DurationMs = null);
