/*
 * Holds one cursor JSON per focus key and agent id, with per-focus listing, existence checks,
 * counting and bulk deletion.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusCursorStore
{
    Task<string> GetCursorJsonAsync(string focusKey, string agentId, CancellationToken ct = default);
    Task SetCursorJsonAsync(string focusKey, string agentId, string cursorJson, CancellationToken ct = default);
    Task<Dictionary<string, string>> GetAllCursorsAsync(string focusKey, CancellationToken ct = default);
    Task DeleteCursorAsync(string focusKey, string agentId, CancellationToken ct = default);
    Task<bool> CursorExistsAsync(string focusKey, string agentId, CancellationToken ct = default);
    Task<long> GetCursorCountAsync(string focusKey, CancellationToken ct = default);
    Task DeleteAllCursorsAsync(string focusKey, CancellationToken ct = default);
    /// <summary>
    /// Unlike SetCursorJsonAsync, this conditional write returns a bool, so the caller can branch
    /// on its outcome.
    /// </summary>
    Task<bool> SetCursorJsonIfRunIdNullAsync(string focusKey, string agentId, string cursorJson, CancellationToken ct = default);
}
