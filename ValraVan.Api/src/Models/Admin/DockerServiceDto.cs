/*
 * Holds one Docker service's details as an immutable record; the required members must be set in
 * every object initializer that creates it.
 */
namespace ValraVan.Api.Models.Admin
{
    /// <summary>
    /// Informações sobre um serviço Docker
    /// </summary>
    public record DockerServiceDto
    {
        public required string Name { get; init; }
        public required string Status { get; init; }
        public required int Port { get; init; }
        public required double Cpu { get; init; }
        public required long Memory { get; init; }
        /// <summary>
        /// This and the members after it are optional and stay null when an initializer leaves them
        /// out.
        /// </summary>
        public long? MemoryLimit { get; init; }
        public string? Uptime { get; init; }
        public string? Image { get; init; }
        public string? ContainerId { get; init; }
    }
}
