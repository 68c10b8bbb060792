namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// One declarative action an automation rule fires when its trigger matches.
    /// </summary>
    /// <param name="DefinitionKey">Definition to start when the rule fires.</param>
    /// <param name="AdvanceOnStart">Advance it once after starting (transitions the new instance).</param>
    /// <param name="StartInputJson">JSON object of start-time field values, or <see langword="null"/>.</param>
    /// <param name="ParticipantsJson">JSON array of explicit participant refs, or <see langword="null"/>.</param>
    public sealed record UiAutomationAction(
        string DefinitionKey,
        bool AdvanceOnStart,
        string? StartInputJson,
        string? ParticipantsJson);
}
