namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// ORM row for <c>heartbeat_triage_settings</c> — single auxiliary instance row holding Heartbeat MC triage tunables.
/// Table default schema: the PostgreSQL instance DB name from <c>ValraVan:Data:EfCore:Postgres:Database</c> (V1.13.7 USER_RULE).
/// JSON payload mirrors <c>HeartbeatTriageSettings</c> in ValraVan.Storage.Abstractions.
/// </summary>
public class HeartbeatTriageSettingsEntity
{
    /// <summary>Synthetic primary key for the sole instance row.</summary>
    public const string InstanceRowId = "instance";

    /// <summary>Primary key — always <see cref="InstanceRowId"/>.</summary>
    public string Id { get; set; } = InstanceRowId;

    /// <summary>Camel-case JSON document — awake/sleep Maestro completion probabilities and sleep-mode deposit defaults.</summary>
    public string SettingsJson { get; set; } = "";

    /// <summary>UTC timestamp of the last write through the settings API (or first-run upsert).</summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>Optional attribution for the last write (AL id or operator label).</summary>
    public string? UpdatedBy { get; set; }
}
