namespace ValraVan.Application.Focus;

/// <summary>
/// Tunables for default-focus hygiene (N-E). Bound from the <c>Focus:Hygiene</c>
/// configuration section.
/// </summary>
public sealed class DefaultFocusHygieneOptions
{
    /// <summary>Configuration section name (<c>"Focus:Hygiene"</c>).</summary>
    public const string SectionName = "Focus:Hygiene";

    /// <summary>Master switch. Off by default — a deployment opts in explicitly.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The local hour of day (0–23) at which the daily pass runs, interpreted in
    /// <see cref="Timezone"/>. Default <c>3</c> (03:00 local).
    /// </summary>
    public int RunHourLocal { get; set; } = 3;

    /// <summary>
    /// The IANA/Windows timezone id <see cref="RunHourLocal"/> is interpreted in.
    /// Blank = host local time.
    /// </summary>
    public string Timezone { get; set; } = "";

    /// <summary>How far back the pass looks into a user's default workspace.</summary>
    public int LookbackHours { get; set; } = 24;

    /// <summary>Minimum group size worth proposing — a "pair" rarely justifies a whole focus.</summary>
    public int MinClusterSize { get; set; } = 5;

    /// <summary>Minimum cosine similarity for two items to join the same cluster.</summary>
    public double SimilarityThreshold { get; set; } = 0.85;

    /// <summary>Safety ceiling on how many items one pass even considers per user.</summary>
    public int MaxScanPerUser { get; set; } = 500;
}
