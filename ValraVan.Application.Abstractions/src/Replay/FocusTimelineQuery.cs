namespace ValraVan.Application.Abstractions.Replay;

public sealed record FocusTimelineQuery
{
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    /// <summary>
    /// Default 500 matches the Payload sizing of about 500KB per timeline; nothing here rejects
    /// zero or negative values.
    /// </summary>
    public int Limit { get; init; } = 500;
    public string? AgentId { get; init; }

    /// <summary>
    /// When true, only commits from DirectInput and PluginWebhook sources are
    /// included; commits from InferenceLoop are filtered out. Defaults to false
    /// because cognitive ontology enrichment is the whole point of a Focus
    /// timeline — hiding it would make timelines boring.
    /// </summary>
    public bool ExcludeInference { get; init; } = false;
}
