namespace ValraVan.Acp;


/// <summary>The outcome of one ACP prompt turn: the agent's reply text, accumulated token usage, and how many tool calls it made along the way.</summary>
public class AcpPromptResult
{
    /// <summary>The agent's response text (all text chunks concatenated).</summary>
    public string Text {get; init;}="";

    /// <summary>Whether the agent finished the turn normally (<c>stopReason: end_turn</c>).</summary>
    public bool Completed {get; init;}

    /// <summary>Number of tool calls the agent made during the turn.</summary>
    public int ToolCallCount {get; init;}

    /// <summary>Input tokens the agent reported using, accumulated across the turn.</summary>
    public int InputTokens {get; init;}

    /// <summary>Output tokens the agent reported using, accumulated across the turn.</summary>
    public int OutputTokens {get; init;}

    /// <summary>Non-null when the turn did not complete (transport failure, agent error, or premature end of stream).</summary>
    public string? Error {get; init;}
}
