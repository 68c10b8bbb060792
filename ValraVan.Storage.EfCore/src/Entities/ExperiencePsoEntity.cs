namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for experience_pso table (PSO extraction result per experience).
/// Enables cross-session continuity — experiences generated in one session can still
/// participate in PSO clustering and skill synthesis in a later session (V7, 2026-08-22).
/// </summary>
public class ExperiencePsoEntity
{
    /// <summary>Experience ID (GUID string).</summary>
    public string ExperienceId { get; set; } = "";

    /// <summary>PSO as JSON string.</summary>
    public string PsoJson { get; set; } = "{}";

    /// <summary>Extraction timestamp.</summary>
    public DateTime ExtractedAt { get; set; }
}
