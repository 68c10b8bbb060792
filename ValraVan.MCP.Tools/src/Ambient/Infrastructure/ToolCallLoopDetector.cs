using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

/// <summary>
/// Classifies the repetition pattern detected in a loop.
/// </summary>
public class LoopDetectionResult
{
    /// <summary>Which loop pattern was detected.</summary>
    public required LoopPattern Pattern { get; init; }

    /// <summary>The tool names involved in the loop (1 for exact repeat/spin, 2 for ping-pong).</summary>
    public List<string> InvolvedTools { get; init; } = [];

    /// <summary>Human-readable description of the detected pattern.</summary>
    public string Message { get; init; } = "";
}

/// <summary>
/// Detects pathological tool call patterns in agent tool-use loops.
/// Uses a sliding window over recent tool calls to identify three common failure modes:
/// (1) exact repeats, (2) A-B-A-B ping-pong, (3) one-tool dominance (exhaustion spin).
/// </summary>
public class ToolCallLoopDetector
{
    private readonly int _windowSize;
    private readonly int _exactRepeatThreshold;
    private readonly int _pingPongCycleThreshold;
    private readonly int _exhaustionSpinCount;
    private readonly int _exhaustionSpinWindow;

    /// <summary>
    /// Oldest call first, newest last. Holds at most _windowSize records, so any threshold needing
    /// more calls than that can never fire.
    /// </summary>
    private readonly LinkedList<ToolCallRecord> _window = new();

    public ToolCallLoopDetector(AgentBudgetOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _windowSize = options.LoopDetectionWindowSize;
        _exactRepeatThreshold = options.ExactRepeatThreshold;
        _pingPongCycleThreshold = options.PingPongCycleThreshold;
        _exhaustionSpinCount = options.ExhaustionSpinCount;
        _exhaustionSpinWindow = options.ExhaustionSpinWindow;
    }

    /// <summary>
    /// Record a tool call and check for loop patterns.
    /// </summary>
    /// <param name="toolName">Name of the tool being called.</param>
    /// <param name="parameters">Parameters passed to the tool.</param>
    /// <returns>Detection result if a loop is found, null if the call is safe.</returns>
    public LoopDetectionResult? RecordAndCheck(string toolName, Dictionary<string, object?> parameters)
    {
        // Calls are compared by tool name plus this hash, so the same tool with different
        // arguments counts as a different call.
        var paramsHash = HashParameters(parameters);
        var record = new ToolCallRecord(toolName, paramsHash);

        // Trimming happens after the append, so the newest call is always in the window before the
        // checks run.
        _window.AddLast(record);
        while (_window.Count > _windowSize)
            _window.RemoveFirst();

        // Run detectors in priority order (most severe first)
        return CheckExactRepeat()
            ?? CheckPingPong()
            ?? CheckExhaustionSpin();
    }

    /// <summary>
    /// Check if the last N calls are identical (same tool name + same parameter hash).
    /// </summary>
    private LoopDetectionResult? CheckExactRepeat()
    {
        if (_window.Count < _exactRepeatThreshold)
            return null;

        var last = _window.Last!.Value;
        var matchCount = 0;

        // Walks back from the newest call and stops at the first mismatch, so only a trailing run
        // counts. With threshold 3, A,B,B,B fires with 3 matches, but B,A,B,B does not.
        foreach (var rec in _window.Reverse())
        {
            if (rec.ToolName != last.ToolName || rec.ParamsHash != last.ParamsHash)
                break;
            matchCount++;
        }

        if (matchCount >= _exactRepeatThreshold)
        {
            return new LoopDetectionResult
            {
                Pattern = LoopPattern.ExactRepeat,
                InvolvedTools = [last.ToolName],
                Message = $"Tool '{last.ToolName}' called {matchCount} times consecutively with identical parameters"
            };
        }

        return null;
    }

    /// <summary>
    /// Check for A-B-A-B alternating patterns between two tools.
    /// Each "cycle" is one A→B pair (A-B-A-B = 2 cycles).
    /// </summary>
    private LoopDetectionResult? CheckPingPong()
    {
        // Each cycle is two calls. With 3 cycles, the last 6 calls must read A,B,A,B,A,B.
        var requiredLength = _pingPongCycleThreshold * 2;
        if (_window.Count < requiredLength)
            return null;

        var recent = _window.Skip(_window.Count - requiredLength).ToList();
        var toolA = recent[0];
        var toolB = recent[1];

        // Identical A and B would make every position match. That is a single repeated call, not
        // an alternation.
        if (toolA.ToolName == toolB.ToolName && toolA.ParamsHash == toolB.ParamsHash)
            return null; // That's ExactRepeat, already handled

        for (var i = 0; i < recent.Count; i++)
        {
            var expected = (i % 2 == 0) ? toolA : toolB;
            if (recent[i].ToolName != expected.ToolName || recent[i].ParamsHash != expected.ParamsHash)
                return null;
        }

        return new LoopDetectionResult
        {
            Pattern = LoopPattern.PingPong,
            InvolvedTools = [toolA.ToolName, toolB.ToolName],
            Message = $"Ping-pong detected: '{toolA.ToolName}' and '{toolB.ToolName}' alternating for {_pingPongCycleThreshold} cycles"
        };
    }

    /// <summary>
    /// Check if one tool monopolizes the last M calls (dominance count reached).
    /// </summary>
    private LoopDetectionResult? CheckExhaustionSpin()
    {
        // Stays silent until the window holds at least _exhaustionSpinWindow calls.
        var checkWindow = Math.Min(_exhaustionSpinWindow, _window.Count);
        if (checkWindow < _exhaustionSpinWindow)
            return null;

        var windowSlice = _window.Skip(_window.Count - checkWindow).ToList();

        // Grouped by tool name only, so parameters are ignored here. On a tie, the tool that
        // appears first in the slice is chosen, because GroupBy keeps first-seen order and
        // OrderByDescending is stable.
        var dominant = windowSlice
            .GroupBy(r => r.ToolName)
            .Select(g => new { ToolName = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .First();

        // With a window of 10 and a count of 8, a tool called 8 of the last 10 times fires.
        if (dominant.Count >= _exhaustionSpinCount)
        {
            return new LoopDetectionResult
            {
                Pattern = LoopPattern.ExhaustionSpin,
                InvolvedTools = [dominant.ToolName],
                Message = $"Exhaustion spin: '{dominant.ToolName}' called {dominant.Count} of last {checkWindow} times"
            };
        }

        return null;
    }

    /// <summary>
    /// Empty arguments give "", so parameterless calls to one tool always compare equal. Otherwise
    /// this is 64 lowercase hex characters. The JSON follows the dictionary's enumeration order, so
    /// equal values added in a different order can hash differently.
    /// </summary>
    private static string HashParameters(Dictionary<string, object?> parameters)
    {
        if (parameters.Count == 0)
            return "";

        var json = JsonSerializer.Serialize(parameters, SafeJson.CamelCase);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        return Convert.ToHexStringLower(hash);
    }

    private readonly record struct ToolCallRecord(string ToolName, string ParamsHash);
}
