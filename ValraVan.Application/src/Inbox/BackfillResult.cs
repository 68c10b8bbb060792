using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Outcome of a classification backfill run.
/// </summary>
public sealed record BackfillResult(int Processed, int Classified, int Skipped);
