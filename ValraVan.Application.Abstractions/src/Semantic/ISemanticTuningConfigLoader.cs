/*
 * Loads the semantic tuning configuration and accepts an optional cancellation token.
 */
namespace ValraVan.Application.Abstractions.Semantic;

public interface ISemanticTuningConfigLoader
{
    Task<SemanticTuningConfig> GetAsync(CancellationToken cancellationToken = default);
}
