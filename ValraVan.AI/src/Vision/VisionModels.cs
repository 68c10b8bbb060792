namespace ValraVan.AI.Vision;

/// <summary>
/// Result returned from a vision/image analysis request.
/// </summary>
public record VisionResult(string Content, string Model, int? TokensUsed);

/// <summary>
/// Optional overrides for model selection and generation behavior.
/// </summary>
public record VisionOptions(
    string? Model = null,
    float? Temperature = null,
    int? MaxTokens = null
);
