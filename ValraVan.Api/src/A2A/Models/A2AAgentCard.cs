namespace ValraVan.Api.A2A.Models;

/// <summary>The agent card served at <c>/.well-known/agent-card.json</c>.</summary>
public sealed class A2AAgentCard
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public A2ACapabilities Capabilities { get; set; } = new();
    public List<A2ASkill> Skills { get; set; } = [];
    public Dictionary<string, A2ASecurityScheme> SecuritySchemes { get; set; } = [];
}

/// <summary>Optional protocol features the agent supports.</summary>
public sealed class A2ACapabilities
{
    public bool Streaming { get; set; }
    public bool PushNotifications { get; set; }
}

/// <summary>A skill the agent advertises.</summary>
public sealed class A2ASkill
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>An authentication scheme the agent accepts.</summary>
public sealed class A2ASecurityScheme
{
    public string Type { get; set; } = string.Empty;
    public string? Scheme { get; set; }
}
