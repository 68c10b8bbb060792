/*
 * Turns exceptions and their messages into short, generic text for client responses, so no
 * connection strings, credentials, tokens, paths, private addresses or stack frames reach the
 * caller. Sanitize first looks up the exact exception type in a table of fixed messages, then
 * unwraps AggregateException, and otherwise hands the message to SanitizeMessage. SanitizeMessage
 * tests the text against a fixed set of generated regexes. ToErrorResponse bundles the sanitized
 * text with a code from GetErrorCode. JSON errors take a separate path that rewrites location
 * details and truncates the message.
 */
using System.Text.RegularExpressions;

namespace ValraVan.SharedKernel;

/// <summary>
/// Centralized exception sanitizer for safe API responses.
/// Prevents leaking internal details, paths, or sensitive data in error messages.
/// </summary>
public static partial class ExceptionSanitizer
{
    /// <summary>
    /// Lookup is by exact runtime type, so subclasses not listed here, such as
    /// ArgumentOutOfRangeException, fall through to message sanitization instead of getting a fixed
    /// message.
    /// </summary>
    private static readonly Dictionary<Type, string> GenericMessages = new()
    {
        [typeof(UnauthorizedAccessException)] = "Access denied",
        [typeof(TimeoutException)] = "Operation timed out",
        [typeof(OperationCanceledException)] = "Operation was cancelled",
        [typeof(NotSupportedException)] = "Operation not supported",
        [typeof(InvalidOperationException)] = "Invalid operation",
        [typeof(ArgumentException)] = "Invalid argument",
        [typeof(ArgumentNullException)] = "Required value missing",
        [typeof(FormatException)] = "Invalid format",
        [typeof(KeyNotFoundException)] = "Item not found",
        [typeof(FileNotFoundException)] = "Resource not found",
        [typeof(DirectoryNotFoundException)] = "Resource not found",
        [typeof(IOException)] = "I/O error occurred",
        [typeof(HttpRequestException)] = "External service error"
    };

    /// <summary>
    /// Sanitizes exception message for safe client exposure.
    /// Returns generic messages for sensitive exception types.
    /// </summary>
    public static string Sanitize(Exception exception, bool includeType = false)
    {
        if (exception == null)
            return "An error occurred";

        var type = exception.GetType();

        // Check for known sensitive exception types
        if (GenericMessages.TryGetValue(type, out var genericMessage))
        {
            // With includeType an ArgumentException yields "ArgumentException: Invalid argument";
            // only the type's short name is exposed, never its namespace.
            return includeType ? $"{type.Name}: {genericMessage}" : genericMessage;
        }

        // For AggregateException, sanitize inner exception
        if (exception is AggregateException aggEx && aggEx.InnerExceptions.Count > 0)
        {
            // Only the first inner exception is reported; the others are dropped. Nested
            // AggregateExceptions recurse the same way.
            return Sanitize(aggEx.InnerExceptions[0], includeType);
        }

        // Sanitize the message for sensitive patterns
        var sanitized = SanitizeMessage(exception.Message);
        return includeType ? $"{type.Name}: {sanitized}" : sanitized;
    }

    /// <summary>
    /// Sanitizes a message by removing sensitive patterns.
    /// </summary>
    public static string SanitizeMessage(string? message)
    {
        // Null and empty messages get the same default text that Sanitize returns for a null
        // exception.
        if (string.IsNullOrEmpty(message))
            return "An error occurred";

        var result = message;

        // Apply sensitive patterns
        foreach (var pattern in SensitivePatterns)
        {
            // A single match on any pattern replaces the whole message rather than masking the
            // matched part, so nothing from it is returned.
            if (pattern.IsMatch(result))
            {
                return "An error occurred. Check logs for details.";
            }
        }

        // Truncate very long messages
        if (result.Length > 200)
        {
            // Keeps 200 characters and appends "...", so the result is at most 203 characters
            // long.
            result = result[..200] + "...";
        }

        return result;
    }

    /// <summary>
    /// Sanitizes JSON parsing errors to prevent information disclosure.
    /// </summary>
    public static string SanitizeJsonError(Exception exception)
    {
        // JSON parse errors often contain raw input excerpts
        var message = Regex.Replace(exception.Message, @"line \d+, position \d+", "at invalid location", RegexOptions.IgnoreCase);
        
        // Truncate and return
        if (message.Length > 100)
            message = message[..100] + "...";
            
        // After the rewrite the message is cut to 100 characters plus "...", then prefixed.
        return $"Invalid JSON: {message}";
    }

    /// <summary>
    /// Creates a safe API response from an exception.
    /// </summary>
    public static object ToErrorResponse(Exception exception, string? errorCode = null)
    {
        // An anonymous object with lowercase members that a JSON serializer writes as
        // success/error/code. The error text never includes the type name, and an explicit
        // errorCode overrides the derived one.
        return new
        {
            success = false,
            error = Sanitize(exception),
            code = errorCode ?? GetErrorCode(exception)
        };
    }

    /// <summary>
    /// Pattern arms match subclasses and the first matching arm wins, so ArgumentNullException maps
    /// to INVALID_ARGUMENT. Any exception not listed, including AggregateException, maps to
    /// INTERNAL_ERROR.
    /// </summary>
    private static string GetErrorCode(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "UNAUTHORIZED",
        TimeoutException => "TIMEOUT",
        OperationCanceledException => "CANCELLED",
        InvalidOperationException => "INVALID_OPERATION",
        ArgumentException => "INVALID_ARGUMENT",
        KeyNotFoundException => "NOT_FOUND",
        FileNotFoundException => "NOT_FOUND",
        FormatException => "INVALID_FORMAT",
        _ => "INTERNAL_ERROR"
    };

    #region Regex Patterns

    [GeneratedRegex(@"(Server|Data Source|Host|Initial Catalog|Database|User Id|Password|Integrated Security)=", RegexOptions.IgnoreCase)]
    private static partial Regex ConnectionStringPattern();

    /// <summary>
    /// Needs a keyword followed by "=" or ":" and a non-empty value, so "token: abc" matches but
    /// the bare word "token" does not.
    /// </summary>
    [GeneratedRegex(@"(password|pwd|secret|apikey|api_key|token|bearer|auth)[\s]*[=:]\s*[^\s;,]+", RegexOptions.IgnoreCase)]
    private static partial Regex PasswordPattern();

    [GeneratedRegex(@"(sk-|pk_|rk_|api_)[a-zA-Z0-9]{20,}", RegexOptions.IgnoreCase)]
    private static partial Regex ApiKeyPattern();

    [GeneratedRegex(@"eyJ[a-zA-Z0-9_-]{10,}\.[a-zA-Z0-9_-]{10,}\.[a-zA-Z0-9_-]{10,}")]
    private static partial Regex JwtPattern();

    /// <summary>
    /// Requires a drive letter and at least two directory segments ending in a backslash, for
    /// example C:\a\b\, so a bare drive root is not matched.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\){2,}")]
    private static partial Regex WindowsPathPattern();

    [GeneratedRegex(@"/(?:home|var|etc|usr|opt)/[^\s:]+")]
    private static partial Regex UnixPathPattern();

    /// <summary>
    /// Covers only the private IPv4 ranges 10.x, 172.16–31.x and 192.168.x; public addresses pass
    /// through.
    /// </summary>
    [GeneratedRegex(@"\b(?:10\.\d{1,3}|172\.(?:1[6-9]|2\d|3[01])|192\.168)\.\d{1,3}\.\d{1,3}\b")]
    private static partial Regex IpAddressPattern();

    [GeneratedRegex(@"\s+at\s+[\w\.]+\.\w+\([^)]*\)\s+in\s+")]
    private static partial Regex StackTracePattern();

    private static readonly Regex[] SensitivePatterns =
    [
        ConnectionStringPattern(),
        PasswordPattern(),
        ApiKeyPattern(),
        JwtPattern(),
        WindowsPathPattern(),
        UnixPathPattern(),
        IpAddressPattern(),
        StackTracePattern()
    ];

    #endregion
}
