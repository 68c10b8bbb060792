/*
 * Extends the thread record with its change list and config, both defaulting to new empty
 * instances.
 */
namespace ValraVan.Application.DTOs;

public record ThreadDetailDto : ThreadDto
{
    public List<ThreadChangeDto> Changes { get; init; } = new();
    public ThreadConfigDto Config { get; init; } = new();
}
