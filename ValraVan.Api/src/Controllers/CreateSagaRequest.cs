namespace ValraVan.Api.Controllers;

/// <summary>Body of the saga create call; the steps come as a JSON array string.</summary>
public sealed record CreateSagaRequest(string Name, string Description, string StepsJson);
