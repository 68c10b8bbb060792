namespace ValraVan.AI.Embeddings;

/// <summary>
/// A chat completion request (Ollama-style: <see cref="Format"/> "json" asks for a JSON reply,
/// <see cref="Options"/> carries the sampling knobs).
/// </summary>
public sealed class ChatRequest
{
    public string Model { get; init; } = string.Empty;
    public List<ChatMessage> Messages { get; init; } = [];
    /// <summary>"json" for a structured reply; null for free text.</summary>
    public string? Format { get; init; }
    public bool Stream { get; init; }
    public ChatOptions? Options { get; init; }

    /// <summary>Sampling temperature, as set in <see cref="Options"/>.</summary>
    public float? Temperature => Options?.Temperature;

    /// <summary>Reply length cap, as set in <see cref="ChatOptions.NumPredict"/>.</summary>
    public int? MaxTokens => Options?.NumPredict;

    /// <summary>True when <see cref="Format"/> asks for a JSON reply.</summary>
    public bool JsonMode => string.Equals(Format, "json", StringComparison.OrdinalIgnoreCase);
}

/// <summary>One message of a chat: role ("system", "user", "assistant") and text.</summary>
public sealed class ChatMessage
{
    public string Role { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
}

/// <summary>Generation options of a <see cref="ChatRequest"/>.</summary>
public sealed class ChatOptions
{
    public float? Temperature { get; init; }
    /// <summary>Maximum number of tokens to generate.</summary>
    public int? NumPredict { get; init; }
}

/// <summary>The model's reply to a <see cref="ChatRequest"/>.</summary>
public sealed class ChatResponse
{
    public string Model { get; init; } = string.Empty;
    public ChatMessage Message { get; init; } = new();
    /// <summary>False while a streamed reply is still incomplete.</summary>
    public bool Done { get; init; } = true;
}
