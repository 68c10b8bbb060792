using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// App-layer implementation. Walks the manifest's declared fields, compares
/// against the inbound values + the keys already stored in the plugin's Vault entry,
/// and returns a flat list of human-readable violations.
/// </summary>
/// <remarks>
/// <para>
/// "Required" rule: a field is required iff <see cref="CredentialFieldEntry.Required"/>
/// is <see langword="true"/>. If the inbound values OR the existing Vault entry
/// provides a non-empty value, the requirement is satisfied (PATCH semantics).
/// </para>
/// <para>
/// "Type" checks are intentionally LOOSE — we only validate obviously-malformed values.
/// </para>
/// <para>
/// Unknown keys (the caller posting a field the manifest doesn't declare) are
/// flagged as violations so a hand-crafted request cannot inject arbitrary keys into
/// the Vault entry (which would then be passed to the plugin at runtime).
/// </para>
/// </remarks>
public sealed class PluginCredentialValidator : IPluginCredentialValidator
{
    /// <summary>
    /// Returns an empty list when nothing is wrong; all violations are collected rather than
    /// stopping at the first, so one response can report every problem.
    /// </summary>
    public IReadOnlyList<string> Validate(
        PluginManifest manifest,
        IReadOnlyDictionary<string, string> values,
        IReadOnlySet<string>? existingKeys = null)
    {
        var errors = new List<string>();
        // With no existing keys, the required check falls back to inbound values alone.
        var existing = existingKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var declared = manifest?.CredentialFields;
        if (declared == null || declared.Count == 0)
        {
            // Manifest has no declared fields → nothing to validate at this layer.
            return errors;
        }

        // Keys match case-insensitively, so "ApiKey" and "apikey" name the same declared field.
        // Duplicate declared keys differing only by case make ToDictionary throw.
        var declaredByKey = declared.ToDictionary(f => f.Key, f => f, StringComparer.OrdinalIgnoreCase);

        // 1. Required-field check: every required field must be supplied either in
        //    the inbound values OR already present in the existing vault entry.
        foreach (var field in declared.Where(f => f.Required))
        {
            // A whitespace-only value does not satisfy a required field, but the type loop below
            // still checks it because that loop skips only null or empty values.
            bool inInbound = values.TryGetValue(field.Key, out var v)
                             && !string.IsNullOrWhiteSpace(v);
            // Only the key's presence counts here; the stored value itself is not inspected.
            bool inExisting = existing.Contains(field.Key);

            if (!inInbound && !inExisting)
            {
                errors.Add($"required field '{field.Key}' ({field.Label}) is missing");
            }
        }

        // 2. Type check on inbound values (skip empty — they're "don't change" in PATCH).
        foreach (var kv in values)
        {
            // Empty values mean "leave unchanged", so they are neither type-checked nor flagged as
            // unknown.
            if (string.IsNullOrEmpty(kv.Value))
            {
                continue;
            }

            if (!declaredByKey.TryGetValue(kv.Key, out var field))
            {
                errors.Add($"unknown field '{kv.Key}' — manifest declares: " +
                           string.Join(", ", declaredByKey.Keys));
                continue;
            }

            // A null or unrecognised type gets no check at all; the match is case-insensitive.
            switch (field.Type?.ToLowerInvariant())
            {
                case "email":
                    if (!IsLooseEmail(kv.Value))
                    {
                        errors.Add($"field '{kv.Key}' looks malformed for type=email");
                    }
                    break;

                case "url":
                    if (!IsHttpUrl(kv.Value))
                    {
                        errors.Add($"field '{kv.Key}' must be an http(s) URL");
                    }
                    break;
            }
        }

        return errors;
    }

    private static bool IsLooseEmail(string v)
    {
        // Cheap shape check: must contain @ with something on both sides and a dot
        // in the host. We're not RFC-5322 here — that'd reject perfectly valid
        // email addresses with quoted local parts.
        int at = v.IndexOf('@');
        // Rejects "@x.com" (at = 0) and "user@" (at = last index), so both sides of the @ are
        // non-empty.
        if (at <= 0 || at >= v.Length - 1)
        {
            return false;
        }
        string host = v[(at + 1)..];
        return host.Length > 0 && host.Contains('.');
    }

    private static bool IsHttpUrl(string v)
        => Uri.TryCreate(v, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
}
