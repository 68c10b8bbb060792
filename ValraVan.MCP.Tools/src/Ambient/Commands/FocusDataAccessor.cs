/*
 * Converts focus records and per-agent cursors to and from camel-case JSON and stores them through
 * the coherence and cursor stores. Loading a focus never returns null, but loading a cursor
 * returns null when nothing is stored. Saving a focus also adds its key to the focus index.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using System.Text.Json;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public class FocusDataAccessor
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusCursorStore _cursorStore;

    public FocusDataAccessor(IFocusCoherenceStore coherenceStore, IFocusCursorStore cursorStore)
    {
        _coherenceStore = coherenceStore;
        _cursorStore = cursorStore;
    }

    public async Task<FocusData> LoadFocusDataAsync(string focusKey, CancellationToken ct = default)
    {
        var json = await _coherenceStore.GetFocusJsonAsync(focusKey, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(json))
            return new FocusData { FocusKey = focusKey, Status = "active" };

        return JsonSerializer.Deserialize<FocusData>(json, SafeJson.CamelCase) ?? new FocusData { FocusKey = focusKey };
    }

    public async Task SaveFocusDataAsync(string focusKey, FocusData focusData, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(focusData, SafeJson.CamelCase);
        await _coherenceStore.SetFocusJsonAsync(focusKey, json, ct).ConfigureAwait(false);
        // The key is indexed only after its JSON has been written, so a failed write leaves the
        // index untouched.
        await _coherenceStore.AddToFocusIndexAsync(focusKey, ct).ConfigureAwait(false);
    }

    public async Task<FocusCursorData?> LoadCursorAsync(string focusKey, string agentId, CancellationToken ct = default)
    {
        var json = await _cursorStore.GetCursorJsonAsync(focusKey, agentId, ct).ConfigureAwait(false);
        // An absent cursor yields null rather than a default object, so callers can tell an agent
        // with no cursor from one with an empty cursor.
        if (string.IsNullOrEmpty(json)) return null;

        return JsonSerializer.Deserialize<FocusCursorData>(json, SafeJson.CamelCase);
    }

    public async Task SaveCursorAsync(string focusKey, string agentId, FocusCursorData cursor, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(cursor, SafeJson.CamelCase);
        await _cursorStore.SetCursorJsonAsync(focusKey, agentId, json, ct).ConfigureAwait(false);
    }

    public static List<string> ParseFindingIdList(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<string>();

        // Accepts either a JSON string array or a plain comma list. For example, ["a","b"] parses
        // as JSON, while "a, b,,c" fails JSON parsing and the split gives a, b and c.
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch
        {
            return json.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
