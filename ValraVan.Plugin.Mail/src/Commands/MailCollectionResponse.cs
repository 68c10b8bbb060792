/*
 * Immutable records for mail counts per provider and for one page of mail items held as parsed
 * JSON, with a total count and an optional next-page link.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ValraVan.Plugin.Mail.Commands
{
    public sealed record MailStatsResponse
    {
        public int Total { get; init; }
        public int Microsoft { get; init; }
        public int Google { get; init; }
    }

    public sealed record MailCollectionResponse
    {
        /// <summary>
        /// Marked required, so every object initializer must set Items.
        /// </summary>
        public required IReadOnlyList<JsonDocument> Items { get; init; }

        public int TotalCount { get; init; }

        public string? NextLink { get; init; }
    }
}
