namespace ValraVan.Api.Controllers;

public record UpdateNameRequest(string FriendlyName);
/// <summary>
/// A plain bool, so the same body can both set and clear the flag.
/// </summary>
public record UpdateBorrowableRequest(bool Borrowable);

/// <summary>Request body for pushing an agent configuration to persistent storage.</summary>
public record PushAgentConfigRequest(
    string Model,
    int? MaxTokens,
    double? Temperature,
    string SystemPrompt,
    IReadOnlyList<string> Skills);
