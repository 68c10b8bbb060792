namespace ValraVan.Application.Interfaces;

/// <summary>
/// The experience coordinator: commands, queries and embedding sweeps behind one service.
/// </summary>
public interface IExperienceService : IExperienceCommands, IExperienceQueries, IExperienceEmbedding
{
}
