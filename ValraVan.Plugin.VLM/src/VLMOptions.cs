/*
 * Holds the endpoint, optional bearer key, default model name and request timeout that the VLM
 * plugin and vision service read.
 */
namespace ValraVan.Plugin.VLM;

public class VLMOptions
{
    public string Endpoint { get; set; } = string.Empty;

    public string? ApiKey { get; set; }

    public string DefaultModel { get; set; } = "qwen3-vl-8b";

    public int TimeoutSeconds { get; set; } = 120;
}
