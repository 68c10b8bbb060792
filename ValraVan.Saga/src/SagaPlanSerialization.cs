using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Saga;

/// <summary>
/// The wire form of a step payload. One serializer, used by every site that writes or
/// reads plan and ledger JSON for this feature — DOC-0012 §7.3's "one serializer, used
/// at every site", so a property-name change cannot drift between the two directions.
/// </summary>
/// <remarks>
/// Member names follow the generation spec's interface verbatim: the plan members
/// exactly as written and the ledger member as <c>intent</c>, not a sibling name
/// ("member names are exact, not approximate"). Camel-case matches the reference
/// reader's usage elsewhere in the tree.
/// </remarks>
public static class SagaPlanSerialization
{
    /// <summary>
    /// The shared options instance. <c>WhenWritingNull</c> keeps the step members the
    /// spec enumerates but does not declare present-with-null noise in the plan and the
    /// ledger intent. Reads ignore unknown members, matching the plan event's reader: an
    /// additive member never strands a request already in flight.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Serializes one step payload to its wire form.</summary>
    public static string Write(SagaStepPayload payload)
        => JsonSerializer.Serialize(payload, Options);

    /// <summary>
    /// Parses one payload, or null when the JSON is unreadable — the caller fails the
    /// step with a reason rather than letting a parse exception surface as an orphaned
    /// saga instance. DOC-0012 §7.6.
    /// </summary>
    public static SagaStepPayload? Read(string json)
    {
        // Blank or whitespace text returns null here, so the caller handles it the same way as
        // malformed JSON.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // The literal JSON null also deserializes to null, so the caller cannot tell it apart
            // from a parse failure.
            return JsonSerializer.Deserialize<SagaStepPayload>(json, Options);
        }
        catch (JsonException)
        {
            // Only JsonException maps to null. Any other exception still reaches the caller.
            return null;
        }
    }
}
