namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request to retrieve conversation landscape (messages and metadata) with optional filtering.
/// </summary>
public record LandscapeRequest(
   /// <summary>Optional conversation ID filter. If provided, only messages matching this ID are returned.</summary>
   string? Focus = null,
   
   /// <summary>Optional text search query. If provided, only messages containing this text are returned.</summary>
   string? Query = null,
   
   /// <summary>Maximum number of messages to return per page (server default: 200, server max: 500).</summary>
   int? Limit = null,
   
   /// <summary>Optional: Filter projection by FocusKey prefix (e.g., "chat." for conversational records, "newsMcpRelay." for news MCP records). If null/empty/whitespace, all records are returned.</summary>
   string? FocusKey = null,
   
   /// <summary>
   /// Optional: Message type filter as a bitmask of Kernel.MessageType flags. If null, no type filter is applied. $ROOT sentinel is always preserved regardless of filter.
   /// </summary>
   int? Include = null,

   /// <summary>
   /// Maximum causal depth from a matching message to walk in BOTH directions
   /// (parents via ConsumedMessageId and children referencing it). null/1 = current
   /// behavior; 0 = matched messages only; 2-10 = bidirectional walk with cycle guard.
   /// Server clamps to [0, 10].
   /// </summary>
   int? Depth = null
);
