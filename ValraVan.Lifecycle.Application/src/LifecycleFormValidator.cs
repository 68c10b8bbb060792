using System.Globalization;
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>
/// G-F08: dependency-free validation of a <see cref="LifecycleForm"/> presented with a
/// submitted context. Checks each declared field: presence for <see cref="FormField.Required"/>
/// fields and type conformance — <see cref="FormFieldType.Number"/> must parse,
/// <see cref="FormFieldType.Boolean"/> must parse as a bool,
/// <see cref="FormFieldType.Date"/> must parse as a date, and
/// <see cref="FormFieldType.Enum"/> must match one of its
/// <see cref="FormField.Options"/> (ordinal). This is what makes a form a real
/// structured input to a transition rather than an informational descriptor.
/// Returns the human-readable list of violations; empty means the context is valid.
/// </summary>
public static class LifecycleFormValidator
{
    public static IReadOnlyList<string> Validate(
        LifecycleForm form, IReadOnlyDictionary<string, object> context)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(context);

        var violations = new List<string>();
        foreach (var field in form.Fields)
        {
            // A missing key, a null value and a whitespace-only value are all treated as absent.
            bool present = context.TryGetValue(field.Name, out var value);
            string? text = value?.ToString();
            if (!present || string.IsNullOrWhiteSpace(text))
            {
                // Absent optional fields skip type checks entirely; only required ones are
                // reported.
                if (field.Required)
                {
                    violations.Add($"Field '{field.Name}' is required.");
                }

                continue;
            }

            switch (field.Type)
            {
                case FormFieldType.Number:
                    // Invariant culture means "1.5" parses but "1,5" does not, whatever the server
                    // locale.
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        violations.Add($"Field '{field.Name}' must be a number (got '{text}').");
                    break;
                case FormFieldType.Boolean:
                    // Accepts only "true"/"false" in any letter case; "1", "0" or "yes" are
                    // rejected.
                    if (!bool.TryParse(text, out _))
                        violations.Add($"Field '{field.Name}' must be true or false (got '{text}').");
                    break;
                case FormFieldType.Date:
                    if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        violations.Add($"Field '{field.Name}' must be a date (got '{text}').");
                    break;
                case FormFieldType.Enum:
                    // An Enum field with no options rejects every non-empty value; the message
                    // then lists an empty set.
                    if (field.Options is null || !field.Options.Contains(text, StringComparer.Ordinal))
                        violations.Add(
                            $"Field '{field.Name}' must be one of [{string.Join(", ", field.Options ?? Array.Empty<string>())}] (got '{text}').");
                    break;
                // Text: any present value is acceptable.
            }
        }

        // Every field is checked, so one call reports all violations, not just the first.
        return violations;
    }
}
