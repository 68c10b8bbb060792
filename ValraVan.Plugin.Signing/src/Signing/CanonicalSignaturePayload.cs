using System.Text.Json;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Signing;

/// <summary>
/// Canonical, deterministic byte representation of the manifest fields covered by
/// a publisher signature. Must byte-match the publisher-side implementation in
/// <c>tools/ValraVan.PluginSign/Program.cs</c>; any drift here breaks
/// signature verification.
/// </summary>
/// <remarks>
/// <para>
/// The signature covers exactly these fields and no others:
/// </para>
/// <list type="bullet">
///   <item><description><c>schema</c> — constant string identifying the payload format</description></item>
///   <item><description><c>name</c> — plugin name as declared</description></item>
///   <item><description><c>version</c> — plugin version as declared</description></item>
///   <item><description><c>hash</c> — "&lt;algorithm&gt;:&lt;hex&gt;" form, lower-cased</description></item>
///   <item><description><c>trustLevel</c> — exact trust-level string from the manifest</description></item>
///   <item><description><c>capabilities</c> — alphabetically sorted list of capability names
///   (ordinal, case-insensitive to match the manifest's HashSet semantics)</description></item>
/// </list>
/// <para>
/// Adding a field to the manifest's <c>trustRequest</c> block does NOT require
/// re-signing — that data is unsigned metadata, not part of the security contract.
/// </para>
/// </remarks>
public static class CanonicalSignaturePayload
{
    /// <summary>
    /// Schema tag embedded in the canonical payload so future format changes can
    /// be detected and the verifier can refuse old-format signatures cleanly.
    /// </summary>
    public const string SchemaTag = "valravan-plugin-signature/v2";

    /// <summary>
    /// Compact output with default property naming keeps the bytes fixed; changing indentation,
    /// naming policy or encoder settings changes the signed payload and invalidates every existing
    /// signature.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new()
    {
        WriteIndented = false,
    };

    public static byte[] Build(PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Sorting makes the payload independent of the manifest's set order, so {"net","fs"} and
        // {"fs","net"} both serialize as ["fs","net"]. Capabilities differing only in case keep no
        // fixed relative order.
        var sortedCapabilities = manifest.Capabilities
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Positional record order fixes JSON property order; reordering or renaming parameters
        // breaks byte-compatibility with signatures already issued.
        var dto = new CanonicalPayloadDto(
            Schema: SchemaTag,
            Name: manifest.Name,
            Version: manifest.Version,
            Hash: $"{manifest.Hash.Algorithm.ToLowerInvariant()}:{manifest.Hash.Value.ToLowerInvariant()}",
            TrustLevel: manifest.TrustLevel.ToString(),
            Capabilities: sortedCapabilities);

        // The payload is UTF-8 JSON bytes, so the verifier hashes exactly what the publisher
        // serialized, with no string re-encoding step.
        return JsonSerializer.SerializeToUtf8Bytes(dto, s_options);
    }

    private sealed record CanonicalPayloadDto(
        string Schema,
        string Name,
        string Version,
        string Hash,
        string TrustLevel,
        string[] Capabilities);
}
