namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Prompt and AI provider for the formatter; a null value leaves the lower settings level in force.
/// </summary>
public sealed record AiFormatterOptions
{
    public string? Prompt { get; init; }
    public string? ProviderId { get; init; }
}

/// <summary>Formatter output; Error is set when Ok is false.</summary>
public sealed record AiFormatResult(bool Ok, string? Content, string? Error = null);
