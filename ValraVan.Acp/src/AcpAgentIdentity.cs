namespace ValraVan.Acp;

/// <summary>The agent's name and version as reported in its <c>initialize</c> response ("unknown" when absent).</summary>
public sealed record AcpAgentIdentity(string Name, string Version);
