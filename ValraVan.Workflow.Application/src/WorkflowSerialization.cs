using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// The one <see cref="JsonSerializerOptions"/> workflow events deserialise through, so the
/// serialised record shape is defined exactly once. Web-default casing, with the scope converter
/// and the enum-as-string converter the record shape depends on:
/// <list type="bullet">
///   <item><description><see cref="ScopePathJsonConverter"/> — reads and writes <c>ScopePath</c> values.</description></item>
///   <item><description><see cref="JsonStringEnumConverter"/> — enums serialise as their names, not integers.</description></item>
/// </list>
/// </summary>
public static class WorkflowSerialization
{
    public static JsonSerializerOptions Options { get; } = Build();

    private static JsonSerializerOptions Build()
    {
        // Web defaults give camelCase names and case-insensitive property matching when reading.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Without this converter ScopePath values would not round-trip in the stored shape.
        options.Converters.Add(new ScopePathJsonConverter());
        // Enums are written and read as names, so stored envelopes depend on enum member names,
        // not their numeric values.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
