namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// How this instance reaches the hub it syncs with (section <c>Sync</c>; a join may set
/// <c>Sync:BaseUrl</c>, <c>Sync:Token</c> and <c>Sync:Origin</c>). Sync is off while
/// <see cref="BaseUrl"/> is blank.
/// </summary>
public sealed class SyncPullOptions
{
    public string? BaseUrl { get; set; }

    /// <summary>The bearer credential sent to the hub.</summary>
    public string? Token { get; set; }

    /// <summary>The origin this instance claims; intents addressed to another origin are skipped.</summary>
    public string? Origin { get; set; }

    /// <summary>Longest wait between two exchanges when nothing wakes the loop earlier.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Where pending outbound intents are kept; defaults to <c>sync/journal.jsonl</c> under the standalone home.</summary>
    public string? JournalPath { get; set; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);
}
