using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host.Pipeline;

/// <summary>
/// Configuration for result spill — offload large plugin results to disk
/// instead of inlining them in the MCP response.
/// </summary>
public sealed class ResultSpillOptions
{
    /// <summary>
    /// Configuration section that these options bind from.
    /// </summary>
    public const string SectionName = "ResultSpill";

    /// <summary>
    /// Max combined character count of items before spill triggers.
    /// Default 8KB — roughly 2,000 tokens. Items exceeding this are written to disk.
    /// Set to 0 to disable.
    /// </summary>
    public int MaxInlineBytes { get; set; } = 8_192;

    /// <summary>Directory for spilled result files. One JSONL per result.</summary>
    public string ResultsDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".valravan", "results");

    /// <summary>Max number of items to include inline as a preview even when spilled.</summary>
    public int PreviewItemCount { get; set; } = 3;

    /// <summary>Delete spill files older than this duration.</summary>
    public TimeSpan TimeToLive { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Whether spill is enabled. False = always inline.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Pipeline filter that intercepts large plugin results and writes them to disk.
/// Returns a PluginResult with Items = [summaryDoc, ...previewItems].
/// </summary>
public sealed class ResultSpillFilter
{
    private readonly ResultSpillOptions _options;
    private readonly ILogger<ResultSpillFilter> _logger;

    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    // Plugin keys are user-declared (manifest.Key) but feed straight into a
    // filesystem path below. Validate them up front so a crafted value like
    // "../../etc" can't escape the spill root via Path.Combine + Directory.Create.
    private static readonly Regex s_safeKeyPattern = new("^[a-zA-Z0-9][a-zA-Z0-9._-]*\\z", RegexOptions.Compiled);

    public ResultSpillFilter(IOptions<ResultSpillOptions> options, ILogger<ResultSpillFilter> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Intercept a plugin result. If combined items exceed the threshold,
    /// write items to disk and return a summary envelope instead.
    /// </summary>
    public PluginResult Apply(PluginResult result, string pluginKey)
    {
        // A limit of zero or below turns spilling off just as Enabled = false does.
        if (!_options.Enabled || _options.MaxInlineBytes <= 0)
            return result;

        // Only results of type StreamItems that have at least one item can be spilled.
        if (result.Type != PluginResultType.StreamItems || result.Items is not { Count: > 0 })
            return result;

        var itemSize = EstimateSize(result.Items);

        if (itemSize <= _options.MaxInlineBytes)
            return result;

        // Any failure, an invalid key included, falls back to returning the full result inline, so
        // spilling is best-effort.
        try
        {
            var filePath = SpillToFile(result, pluginKey);
            var wrapped = BuildSpillSummary(result, filePath, itemSize);

            _logger.LogInformation(
                "Spilled {Plugin} result to file: {ItemCount} items, {Size} bytes → {Path}",
                pluginKey, result.Items.Count, itemSize, filePath);

            return wrapped;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Result spill failed for {Plugin} — returning full result", pluginKey);
            return result; // fall back to inline
        }
    }

    private static int EstimateSize(List<JsonDocument> items)
    {
        int total = 0;
        foreach (var item in items)
        {
            // Counting stops once it passes one million characters, which is enough to decide on a
            // spill and avoids serializing huge results.
            total += item.RootElement.GetRawText().Length;
            if (total > 1_000_000) break;
        }
        return total;
    }

    private string SpillToFile(PluginResult result, string pluginKey)
    {
        // Checked before any path is built, so a key containing separators or a leading dot never
        // reaches Path.Combine.
        if (!s_safeKeyPattern.IsMatch(pluginKey))
            throw new ArgumentException(
                $"Invalid plugin key '{pluginKey}'. Must match ^[a-zA-Z0-9][a-zA-Z0-9._-]*$.",
                nameof(pluginKey));

        var dir = Path.Combine(_options.ResultsDirectory, pluginKey);
        Directory.CreateDirectory(dir);
        // Expired files are cleaned up only when a new spill is written for this same plugin.
        CleanupExpired(dir);

        // The timestamp has one-second precision, so the random suffix keeps file names distinct
        // within the same second.
        var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.jsonl";
        var filePath = Path.Combine(dir, fileName);

        using var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
        foreach (var doc in result.Items!)
            writer.WriteLine(doc.RootElement.GetRawText());

        return filePath;
    }

    private PluginResult BuildSpillSummary(PluginResult original, string filePath, int estimatedSize)
    {
        // Preview items are the same documents as the originals, not copies; the results that are
        // not previewed are not disposed here.
        var previewCount = Math.Min(_options.PreviewItemCount, original.Items!.Count);
        var previewItems = original.Items.Take(previewCount).ToList();

        var summaryJson = JsonSerializer.Serialize(new
        {
            result_spill = "result_spill",
            message = $"Results exceeded inline limit ({original.Items.Count} items, {FormatBytes(estimatedSize)})." +
                      $" Full data saved to file.",
            file = filePath,
            totalItems = original.Items.Count,
            estimatedSize = FormatBytes(estimatedSize),
            format = "JSONL (one JSON object per line)",
            preview = previewCount,
            hint = "Use file_read or Read tool to inspect specific line ranges from the file.",
        }, s_jsonOpts);

        // The summary is always the first item, so a consumer can recognise a spill by looking at
        // Items[0].
        var summaryDoc = ValraVan.SharedKernel.SafeJson.Parse(summaryJson);
        var newItems = new List<JsonDocument> { summaryDoc };
        newItems.AddRange(previewItems);

        return original with
        {
            Items = newItems,
            TotalCount = original.TotalCount,
            HasMore = true,
            NextPageToken = $"file://{filePath}",
        };
    }

    private void CleanupExpired(string directory)
    {
        try
        {
            var cutoff = DateTime.UtcNow - _options.TimeToLive;
            foreach (var file in Directory.EnumerateFiles(directory, "*.jsonl"))
            {
                // Files are judged by creation time; a file whose name cannot be matched by the
                // pattern is never removed.
                if (File.GetCreationTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { }
    }

    /// <summary>
    /// Example: 8,192 gives "8.0 KB"; 1,500,000 gives "1.4 MB".
    /// </summary>
    private static string FormatBytes(int bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1_048_576 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / 1048_576.0:F1} MB",
    };
}
