using System.Globalization;

namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// Reads the period of a <c>schedule</c> automation rule from its trigger filter:
/// <c>3600</c>, <c>interval:3600</c> or <c>every:3600</c> (seconds).
/// </summary>
public static class ScheduleInterval
{
    /// <summary>The period in seconds; null when the filter is empty, unreadable or not positive.</summary>
    public static long? SecondsOf(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return null;
        var text = filter.Trim();
        foreach (var prefix in new[] { "interval:", "every:" })
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text[prefix.Length..].Trim();
                break;
            }
        }

        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? seconds
            : null;
    }
}
