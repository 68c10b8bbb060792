using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Response from focus.quorum operation.
/// </summary>
public record FocusQuorumResponse(
    string FocusKey,
    string Op,
    string Status,
    Dictionary<string, string> Votes,
    bool QuorumReached,
    string QuorumResult,
    long DurationMs
);
