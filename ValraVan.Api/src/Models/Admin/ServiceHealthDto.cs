namespace ValraVan.Api.Models.Admin
{
    /// <summary>
    /// Status de health check de um serviço
    /// </summary>
    public record ServiceHealthDto
    {
        public required string Service { get; init; }
        public required bool Healthy { get; init; }
        /// <summary>
        /// Optional, so a check with no timing stays distinct from a zero response time.
        /// </summary>
        public int? ResponseTime { get; init; }
        public string? Error { get; init; }
        public required string LastCheck { get; init; }
    }
}
