using System.Text.Json.Serialization;

namespace ValraVan.Plugin.VLM;

/// <summary>A request message whose content is a list of text and image parts.</summary>
internal sealed class OpenAIChatMessage
{
    [JsonPropertyName("role")] public required string Role { get; init; }
    [JsonPropertyName("content")] public required List<OpenAIContentPart> Content { get; init; }
}

/// <summary>One content part: <c>text</c> carries Text, <c>image_url</c> carries ImageUrl.</summary>
internal sealed class OpenAIContentPart
{
    [JsonPropertyName("type")] public required string Type { get; init; }
    [JsonPropertyName("text")] public string? Text { get; init; }
    [JsonPropertyName("image_url")] public OpenAIImageUrl? ImageUrl { get; init; }
}

/// <summary>Body of a non-streaming <c>/v1/chat/completions</c> response.</summary>
internal sealed class OpenAIChatResponse
{
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("choices")] public List<OpenAIChoice>? Choices { get; set; }
    [JsonPropertyName("usage")] public OpenAIUsage? Usage { get; set; }
}

/// <summary>One completion choice.</summary>
internal sealed class OpenAIChoice
{
    [JsonPropertyName("message")] public OpenAIResponseMessage? Message { get; set; }
}

/// <summary>The assistant message of a choice; its content is plain text.</summary>
internal sealed class OpenAIResponseMessage
{
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
}
