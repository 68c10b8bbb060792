/*
 * Checks MCP tool arguments against length caps, a safe key character pattern, fixed allow-lists
 * and numeric ranges. Single-value validators either return a ValidationResult, throw
 * McpValidationException (the Strict and Sanitize variants), or return a clamped or truncated
 * value. The per-tool composite validators run a fixed series of single-value checks, keep going
 * after a failure, and join every message with "; " into one Error result. Most checks accept null
 * or empty input; operation names are the exception and are required. The allow-lists are private
 * static sets that no method here modifies.
 */
using System.Text.RegularExpressions;

namespace ValraVan.MCP.Tools.Validation;

/// <summary>
/// Validates MCP tool parameters against common attack vectors and malformed inputs.
/// Throws McpValidationException on invalid input for protocol-level error handling.
/// </summary>
/// <remarks>
/// <para>
/// This validator should be used in MCP tool handlers to sanitize user inputs
/// before passing them to backend services. It protects against:
/// </para>
/// <list type="bullet">
///   <item>Injection attacks (special characters in keys)</item>
///   <item>Buffer overflow (excessive lengths)</item>
///   <item>Resource exhaustion (unclamped limits)</item>
///   <item>Invalid enum values</item>
/// </list>
/// </remarks>
public static partial class McpParameterValidator
{
    // === Length Constants ===
    public const int MaxKeyLength = 128;
    /// <summary>
    /// Every length cap below is compared with string.Length, so it counts UTF-16 code units rather
    /// than bytes; the 64KB cap means 65,536 code units.
    /// </summary>
    public const int MaxAgentIdLength = 64;
    public const int MaxCategoryLength = 64;
    public const int MaxTagsLength = 256;
    public const int MaxTitleLength = 256;
    public const int MaxDescriptionLength = 2048;
    public const int MaxQueryLength = 1024;
    public const int MaxContentLength = 65536;  // 64KB
    public const int MaxJsonLength = 32768;     // 32KB
    public const int MaxCodeExampleLength = 16384; // 16KB

    // === Numeric Constants ===
    public const int MinTtlSeconds = 1;
    /// <summary>
    /// 604,800 is 7 × 86,400 seconds; ValidateTtl clamps a supplied TTL into the range
    /// MinTtlSeconds to MaxTtlSeconds.
    /// </summary>
    public const int MaxTtlSeconds = 604800;    // 7 days
    /// <summary>
    /// ValidateLimit clamps a supplied limit into 1 to MaxResultLimit, but when the limit is null
    /// it returns DefaultResultLimit, or the caller's default, without clamping.
    /// </summary>
    public const int MaxResultLimit = 100;
    public const int DefaultResultLimit = 10;

    // === Safe Key Pattern ===
    // Allows: alphanumeric, underscore, hyphen, colon, dot
    // Regex Source Generator: the Regex is emitted at compile time instead of
    // interpreted at runtime, which is both AOT-friendly and faster on first invocation.
    [GeneratedRegex(@"^[a-zA-Z0-9_\-:\.]+\z", RegexOptions.Compiled)]
    private static partial Regex SafeKeyPattern();

    // Maximum length of an absolute HTTP/HTTPS URL.
    public const int MaxUrlLength = 2048;

    /// <summary>
    /// Allowed category values, matched ignoring case so "Security" passes; ValidateCategory prints
    /// this set in its error message in the set's enumeration order.
    /// </summary>
    private static readonly HashSet<string> ValidCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "architecture", "implementation", "debugging", "performance",
        "security", "testing", "documentation", "configuration",
        "deployment", "integration", "refactoring", "feature",
        "bugfix", "learning", "other"
    };

    /// <summary>
    /// Allow-lists for ValidateOperation, reached through the typed wrappers below; each ignores
    /// case, so "Memory" or "LIST" is accepted.
    /// </summary>
    private static readonly HashSet<string> ValidEntityTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "memory", "experience", "category"
    };

    private static readonly HashSet<string> ValidEntityOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "create", "get", "update", "delete", "list"
    };

    private static readonly HashSet<string> ValidPluginOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "list", "query", "byid", "upsert", "delete", "exec", "hydrate"
    };

    private static readonly HashSet<string> ValidExperienceOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "search", "derive", "recall", "feedback"
    };

    private static readonly HashSet<string> ValidWorkspaceOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "fetch", "process", "query", "list", "export"
    };

    // === Individual Validators ===

    /// <summary>
    /// Validates a key identifier for safety.
    /// </summary>
    /// <param name="key">The key to validate.</param>
    /// <param name="paramName">Parameter name for error messages.</param>
    /// <returns>Validation result.</returns>
    public static ValidationResult ValidateKey(string? key, string paramName = "key")
    {
        // Null or empty keys pass, so a caller that needs a key must check that it is present;
        // ValidatePluginParams does this for name.
        if (string.IsNullOrEmpty(key))
            return ValidationResult.Ok();

        // Length is checked before the regex, so a 129-character key fails with the length message
        // and is never scanned for characters.
        if (key.Length > MaxKeyLength)
            return ValidationResult.Error($"{paramName} exceeds maximum length of {MaxKeyLength}");

        // The pattern is anchored with ^ and \z, so every character must be allowed and a trailing
        // newline is rejected, which $ would let through; "user:42.a-b_c" passes, while "a/b" and
        // "a b" fail.
        if (!SafeKeyPattern().IsMatch(key))
            return ValidationResult.Error($"{paramName} contains invalid characters. Only alphanumeric, underscore, hyphen, colon, and dot are allowed.");

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates and optionally sanitizes a key.
    /// </summary>
    /// <param name="key">The key to validate.</param>
    /// <param name="paramName">Parameter name for error messages.</param>
    /// <returns>Sanitized key or null if input was null/empty.</returns>
    /// <exception cref="McpValidationException">If key contains dangerous characters.</exception>
    public static string? ValidateAndSanitizeKey(string? key, string paramName = "key")
    {
        // Empty input is returned as it came in (null stays null, empty stays empty) without
        // calling ValidateKey.
        if (string.IsNullOrEmpty(key))
            return key;

        // On success the key is returned unchanged; nothing is stripped or rewritten, so the only
        // effect of this method is the exception on failure.
        var result = ValidateKey(key, paramName);
        // ValidateKey fails only through ValidationResult.Error, which always sets ErrorMessage,
        // so the null-forgiving operator holds here.
        if (!result.IsValid)
            throw new McpValidationException(result.ErrorMessage!);

        return key;
    }

    /// <summary>
    /// Validates a string parameter for length.
    /// </summary>
    public static ValidationResult ValidateString(string? value, int maxLength, string paramName, bool truncate = false)
    {
        if (string.IsNullOrEmpty(value))
            return ValidationResult.Ok();

        if (value.Length > maxLength)
        {
            // With truncate the result stays valid and carries the prefix in TruncatedValue, e.g.
            // maxLength 5 and "abcdefg" give IsValid true and "abcde"; a caller that ignores
            // TruncatedValue keeps using the long value.
            if (truncate)
                return ValidationResult.OkWithTruncation(value[..maxLength]);

            // Every composite validator below leaves truncate false, so an overlong value there
            // always becomes an error.
            return ValidationResult.Error($"{paramName} exceeds maximum length of {maxLength}");
        }

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates and truncates a string to maximum length.
    /// </summary>
    public static string? ValidateAndTruncate(string? value, int maxLength, string paramName)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Never fails: overlong input is cut to its first maxLength characters and shorter input
        // is returned as the same string.
        if (value.Length > maxLength)
            return value[..maxLength];

        return value;
    }

    /// <summary>
    /// Validates content length with strict enforcement.
    /// </summary>
    /// <exception cref="McpValidationException">If content exceeds maximum length.</exception>
    public static string? ValidateStringStrict(string? value, int maxLength, string paramName)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Same rule as ValidateString without truncation, but the failure surfaces as
        // McpValidationException instead of a result value.
        if (value.Length > maxLength)
            throw new McpValidationException($"{paramName} exceeds maximum length of {maxLength}");

        return value;
    }

    /// <summary>
    /// Validates and clamps TTL value to valid range.
    /// </summary>
    public static int? ValidateTtl(int? ttl)
    {
        if (!ttl.HasValue)
            return null;

        // Clamps instead of rejecting: 0 or a negative TTL becomes 1 and 1,000,000 becomes
        // 604,800; null means no TTL and passes through.
        return Math.Clamp(ttl.Value, MinTtlSeconds, MaxTtlSeconds);
    }

    /// <summary>
    /// Validates and clamps limit value to valid range.
    /// </summary>
    public static int ValidateLimit(int? limit, int defaultValue = DefaultResultLimit)
    {
        // defaultValue is returned as given and is not clamped, so a caller passing 500 as the
        // default gets 500.
        if (!limit.HasValue)
            return defaultValue;

        // Supplied values are clamped, e.g. 0 becomes 1 and 250 becomes 100.
        return Math.Clamp(limit.Value, 1, MaxResultLimit);
    }

    /// <summary>
    /// Validates and clamps distance threshold to valid range.
    /// </summary>
    public static double? ValidateDistanceThreshold(double? threshold)
    {
        if (!threshold.HasValue)
            return null;

        // Clamped to the closed range 0.0 to 1.0, e.g. 1.7 becomes 1.0 and -0.2 becomes 0.0; null
        // passes through.
        return Math.Clamp(threshold.Value, 0.0, 1.0);
    }

    /// <summary>
    /// Validates content with maximum length.
    /// </summary>
    public static ValidationResult ValidateContent(string? content, int maxLength = MaxContentLength)
    {
        if (string.IsNullOrEmpty(content))
            return ValidationResult.Ok();

        // Same length rule as ValidateString, but the message names content instead of a
        // parameter, so in a composite result it does not say which argument failed.
        if (content.Length > maxLength)
            return ValidationResult.Error($"Content exceeds maximum length of {maxLength} characters");

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates JSON string format.
    /// </summary>
    public static ValidationResult ValidateJson(string? json, int maxLength = MaxJsonLength)
    {
        if (string.IsNullOrEmpty(json))
            return ValidationResult.Ok();

        // Length is measured before trimming, so leading whitespace counts toward maxLength.
        if (json.Length > maxLength)
            return ValidationResult.Error($"JSON exceeds maximum length of {maxLength} characters");

        var trimmed = json.TrimStart();
        // Only the first non-whitespace character is checked: an array, object or string start
        // passes, so "  {...}" is accepted while "42", "true" or "null" are rejected; the rest of
        // the text is not parsed here.
        if (!trimmed.StartsWith('[') && !trimmed.StartsWith('{') && !trimmed.StartsWith('"'))
            return ValidationResult.Error("Invalid JSON format");

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates category value.
    /// </summary>
    public static ValidationResult ValidateCategory(string? category)
    {
        if (string.IsNullOrEmpty(category))
            return ValidationResult.Ok();

        if (category.Length > MaxCategoryLength)
            return ValidationResult.Error($"Category exceeds maximum length of {MaxCategoryLength}");

        // The lookup ignores case through the set's comparer; the length check above keeps long
        // input out of both the lookup and the error message.
        if (!ValidCategories.Contains(category))
            return ValidationResult.Error($"Invalid category '{category}'. Valid categories: {string.Join(", ", ValidCategories)}");

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates a URL: a syntactic absolute HTTP/HTTPS check only.
    /// </summary>
    public static ValidationResult ValidateUrl(string? url, string paramName = "url")
    {
        if (string.IsNullOrEmpty(url))
            return ValidationResult.Ok();

        if (url.Length > MaxUrlLength)
            return ValidationResult.Error($"{paramName} exceeds maximum length of {MaxUrlLength}");

        // UriKind.Absolute makes relative input such as "docs/page" fail here; the check is purely
        // syntactic and resolves no host.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return ValidationResult.Error($"{paramName} is not a valid absolute URL");

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return ValidationResult.Error($"{paramName} must use http or https scheme");

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates operation enum.
    /// </summary>
    public static ValidationResult ValidateOperation(string? op, HashSet<string> validOps, string paramName = "op")
    {
        // Unlike the other single-value checks, a missing operation is an error, so any composite
        // that calls an operation wrapper fails when its operation argument is left at its null
        // default.
        if (string.IsNullOrEmpty(op))
            return ValidationResult.Error($"{paramName} is required");

        // Case handling follows the comparer of the set passed in; every set in this class ignores
        // case.
        if (!validOps.Contains(op))
            return ValidationResult.Error($"Invalid {paramName}: '{op}'. Valid: {string.Join(", ", validOps)}");

        return ValidationResult.Ok();
    }

    /// <summary>
    /// Validates entity type.
    /// </summary>
    public static ValidationResult ValidateEntityType(string? type)
        => ValidateOperation(type, ValidEntityTypes, "type");

    /// <summary>
    /// Validates entity operation.
    /// </summary>
    public static ValidationResult ValidateEntityOperation(string? op)
        => ValidateOperation(op, ValidEntityOperations, "op");

    /// <summary>
    /// Validates plugin operation.
    /// </summary>
    public static ValidationResult ValidatePluginOperation(string? op)
        => ValidateOperation(op, ValidPluginOperations, "operation");

    /// <summary>
    /// Validates experience operation.
    /// </summary>
    public static ValidationResult ValidateExperienceOperation(string? op)
        => ValidateOperation(op, ValidExperienceOperations, "op");

    /// <summary>
    /// Validates workspace operation.
    /// </summary>
    public static ValidationResult ValidateWorkspaceOperation(string? op)
        => ValidateOperation(op, ValidWorkspaceOperations, "op");

    // === Composite Validators ===

    /// <summary>
    /// Validates common CoherenceCheck parameters.
    /// </summary>
    public static ValidationResult ValidateCoherenceParams(
        string? agentId = null,
        string? focusKey = null,
        string? focusText = null,
        string? itemKey = null,
        string? tags = null,
        string? itemContent = null,
        string? targetFocus = null,
        string? query = null,
        string? parentIds = null,
        string? category = null,
        int? ttl = null,
        int? limit = null,
        double? distanceThreshold = null)
    {
        // Errors are collected instead of returned early, so one call reports every failing
        // argument, joined with "; ".
        var errors = new List<string>();

        // Identifier-like arguments must match the safe key pattern; the free-text fields further
        // down are checked for length only.
        var r = ValidateKey(agentId, nameof(agentId));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(focusKey, nameof(focusKey));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(itemKey, nameof(itemKey));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(targetFocus, nameof(targetFocus));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(focusText, MaxDescriptionLength, nameof(focusText), truncate: false);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(tags, MaxTagsLength, nameof(tags), truncate: false);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateContent(itemContent, MaxContentLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(query, MaxQueryLength, nameof(query), truncate: false);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        // parentIds only has to look like JSON by its first character, e.g. a string starting with
        // "[".
        r = ValidateJson(parentIds, MaxJsonLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateCategory(category);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        return errors.Count > 0
            ? ValidationResult.Error(string.Join("; ", errors))
            : ValidationResult.Ok();
    }

    /// <summary>
    /// Validates Experience tool parameters.
    /// </summary>
    public static ValidationResult ValidateExperienceParams(
        string? op = null,
        string? query = null,
        string? id = null,
        string? parentId = null,
        string? title = null,
        string? description = null,
        string? category = null,
        string? problem = null,
        string? solution = null,
        string? outcome = null,
        string? codeExample = null,
        string? tags = null,
        int? limit = null)
    {
        var errors = new List<string>();

        // op is required here, so a call with every argument left null still fails with "op is
        // required".
        var r = ValidateExperienceOperation(op);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(query, MaxQueryLength, nameof(query));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(id, nameof(id));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(parentId, nameof(parentId));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(title, MaxTitleLength, nameof(title));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(description, MaxDescriptionLength, nameof(description));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateCategory(category);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(problem, MaxDescriptionLength, nameof(problem));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(solution, MaxDescriptionLength, nameof(solution));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(outcome, MaxDescriptionLength, nameof(outcome));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateString(codeExample, MaxCodeExampleLength, nameof(codeExample));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        // tags is checked as JSON here, capped at MaxTagsLength, unlike ValidateCoherenceParams
        // where tags is plain text; "a,b" fails with "Invalid JSON format", a message that does
        // not name tags.
        r = ValidateJson(tags, MaxTagsLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        return errors.Count > 0
            ? ValidationResult.Error(string.Join("; ", errors))
            : ValidationResult.Ok();
    }

    /// <summary>
    /// Validates Entity tool parameters.
    /// </summary>
    public static ValidationResult ValidateEntityParams(
        string? type = null,
        string? op = null,
        string? id = null,
        string? data = null,
        string? filter = null)
    {
        var errors = new List<string>();

        // Both type and op are required: a call with neither gives "type is required; op is
        // required".
        var r = ValidateEntityType(type);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateEntityOperation(op);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(id, nameof(id));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateJson(data, MaxJsonLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateJson(filter, MaxJsonLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        return errors.Count > 0
            ? ValidationResult.Error(string.Join("; ", errors))
            : ValidationResult.Ok();
    }

    /// <summary>
    /// Validates Plugin tool parameters.
    /// </summary>
    public static ValidationResult ValidatePluginParams(
        string? name = null,
        string? operation = null,
        string? parameters = null,
        string? cacheKey = null,
        string? sessionId = null)
    {
        var errors = new List<string>();

        // name is required and capped at MaxKeyLength but, unlike cacheKey and sessionId, is not
        // matched against the key character pattern.
        if (string.IsNullOrEmpty(name))
            errors.Add("name is required");
        else if (name.Length > MaxKeyLength)
            errors.Add($"name exceeds maximum length of {MaxKeyLength}");

        // Messages from this check use "operation" as the parameter name, the name
        // ValidatePluginOperation passes.
        var r = ValidatePluginOperation(operation);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateJson(parameters, MaxJsonLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(cacheKey, nameof(cacheKey));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(sessionId, nameof(sessionId));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        return errors.Count > 0
            ? ValidationResult.Error(string.Join("; ", errors))
            : ValidationResult.Ok();
    }

    /// <summary>
    /// Validates Workspace tool parameters.
    /// </summary>
    public static ValidationResult ValidateWorkspaceParams(
        string? op = null,
        string? key = null,
        string? url = null,
        string? content = null,
        string? contentType = null,
        string? processOp = null,
        string? jsonPath = null,
        string? destination = null,
        string? title = null,
        string? category = null,
        string? bucket = null,
        string? sessionId = null,
        int? limit = null)
    {
        var errors = new List<string>();

        // op is required; every other argument is optional and checked only when non-empty.
        var r = ValidateWorkspaceOperation(op);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(key, nameof(key));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateUrl(url, nameof(url));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateContent(content, MaxContentLength);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        // contentType and jsonPath reuse MaxKeyLength as a length cap only; their characters are
        // not restricted.
        r = ValidateString(contentType, MaxKeyLength, nameof(contentType));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        if (!string.IsNullOrEmpty(processOp))
        {
            // processOp and destination use allow-lists built on each call, which also ignore
            // case; an empty value skips the check.
            var validProcessOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "embed", "extract_context", "extract", "chunk", "aggregate"
            };
            if (!validProcessOps.Contains(processOp))
                errors.Add($"Invalid processOp: '{processOp}'. Valid: {string.Join(", ", validProcessOps)}");
        }

        r = ValidateString(jsonPath, MaxKeyLength, nameof(jsonPath));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        if (!string.IsNullOrEmpty(destination))
        {
            var validDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "experience", "blob", "vector"
            };
            if (!validDestinations.Contains(destination))
                errors.Add($"Invalid destination: '{destination}'. Valid: {string.Join(", ", validDestinations)}");
        }

        r = ValidateString(title, MaxTitleLength, nameof(title));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateCategory(category);
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(bucket, nameof(bucket));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        r = ValidateKey(sessionId, nameof(sessionId));
        if (!r.IsValid) errors.Add(r.ErrorMessage!);

        return errors.Count > 0
            ? ValidationResult.Error(string.Join("; ", errors))
            : ValidationResult.Ok();
    }
}

/// <summary>
/// Result of a validation operation.
/// </summary>
public readonly struct ValidationResult
{
    /// <summary>
    /// A default(ValidationResult) has IsValid false and a null ErrorMessage, because none of the
    /// factory methods runs for it.
    /// </summary>
    public bool IsValid { get; }
    public string? ErrorMessage { get; }
    /// <summary>
    /// Set only by OkWithTruncation; it is null for Ok and Error results.
    /// </summary>
    public string? TruncatedValue { get; }

    private ValidationResult(bool isValid, string? errorMessage = null, string? truncatedValue = null)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
        TruncatedValue = truncatedValue;
    }

    public static ValidationResult Ok() => new(true);
    public static ValidationResult OkWithTruncation(string truncatedValue) => new(true, truncatedValue: truncatedValue);
    public static ValidationResult Error(string message) => new(false, message);
}

/// <summary>
/// Exception thrown when MCP parameter validation fails.
/// This propagates to MCP runtime for protocol-level error handling.
/// </summary>
public class McpValidationException : Exception
{
    /// <summary>
    /// Carries only the message; ValidateAndSanitizeKey and ValidateStringStrict throw it with the
    /// same text the result-based validators would return.
    /// </summary>
    public McpValidationException(string message) : base(message) { }
}
