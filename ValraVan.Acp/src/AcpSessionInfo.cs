namespace ValraVan.Acp;

using System.Collections.Generic;

/// <summary>
/// What an ACP agent reported when it created a session — model and mode selectors.
/// </summary>
public class AcpSessionInfo
{
    /// <summary>
    /// Identifier the agent assigned to the session; stays empty until one is reported, so an empty
    /// value means no session was created.
    /// </summary>
    public string SessionId {get; init;}="";

    /// <summary>Available model ids (from <c>models.availableModels</c>, if the agent advertises any).</summary>
    public List<string>AvailableModelIds {get; set;} = new();

    /// <summary>The model the agent has currently selected, if reported.</summary>
    public string? CurrentModelId {get; set;}

    /// <summary>Available session modes (from <c>modes.availableModes</c>, if the agent advertises any).</summary>
    public List<string>AvailableModeIds {get; set;} = new();

    /// <summary>The session mode the agent has currently selected, if reported. </summary>
    public string? CurrentModeId {get; set;}
}
