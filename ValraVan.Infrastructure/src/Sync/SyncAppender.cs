using System.Text.Json;
using ValraVan.Infrastructure.Standalone;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// The outbound sync journal: intents wait here, one JSON line each in
/// <see cref="SyncPullOptions.JournalPath"/>, until the hub acknowledges them on an exchange.
/// An intent appended under a compaction key replaces the pending one with that key.
/// </summary>
public sealed class SyncAppender(IOptionsMonitor<SyncPullOptions> options, SyncWakeup wakeup, ILogger<SyncAppender> logger)
    : ISyncAppender
{
    private readonly Lock _gate = new();
    private List<Entry>? _pending;
    private long _lastSeq;

    /// <summary>One pending intent and the sequence number it travels under.</summary>
    public sealed record Entry(long Seq, string? Key, SyncIntent Intent);

    /// <inheritdoc />
    public Task<bool> AppendAsync(SyncIntent intent, CancellationToken cancellationToken = default)
        => Task.FromResult(Append(intent, null));

    /// <inheritdoc />
    public Task<bool> AppendAsync(SyncIntent intent, string compactionKey, CancellationToken cancellationToken = default)
        => Task.FromResult(Append(intent, compactionKey));

    /// <summary>The intents not yet acknowledged by the hub, oldest first.</summary>
    public IReadOnlyList<Entry> Pending()
    {
        lock (_gate) return [.. Load()];
    }

    /// <summary>Drops every pending intent up to and including <paramref name="seq"/>.</summary>
    public void Acknowledge(long seq)
    {
        lock (_gate)
        {
            if (Load().RemoveAll(e => e.Seq <= seq) > 0) Save();
        }
    }

    private bool Append(SyncIntent intent, string? key)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (!options.CurrentValue.IsConfigured) return false;
        lock (_gate)
        {
            var pending = Load();
            var next = _lastSeq + 1;
            var at = key is null ? -1 : pending.FindIndex(e => e.Key == key);
            if (at >= 0) pending[at] = pending[at] with { Intent = intent };
            else pending.Add(new Entry(next, key, intent));
            _lastSeq = next;
            Save();
        }
        wakeup.Signal();
        return true;
    }

    private string JournalPath => options.CurrentValue.JournalPath is { Length: > 0 } path
        ? path
        : StandaloneHome.For("sync", "journal.jsonl");

    private List<Entry> Load()
    {
        if (_pending is not null) return _pending;
        _pending = [];
        if (File.Exists(JournalPath))
        {
            foreach (var line in File.ReadLines(JournalPath).Where(l => l.Length > 0))
            {
                try
                {
                    if (JsonSerializer.Deserialize<Entry>(line, SyncIntent.Json) is { } entry) _pending.Add(entry);
                }
                catch (JsonException ex)
                {
                    logger.LogWarning(ex, "Skipped an unreadable line of the sync journal {Path}", JournalPath);
                }
            }
        }
        _lastSeq = _pending.Count == 0 ? 0 : _pending.Max(e => e.Seq);
        return _pending;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        var temp = JournalPath + ".tmp";
        File.WriteAllLines(temp, _pending!.Select(e => JsonSerializer.Serialize(e, SyncIntent.Json)));
        File.Move(temp, JournalPath, overwrite: true);
    }
}
