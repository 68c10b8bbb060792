/*
 * Static predicates that the validators pass to FluentValidation Must rules; true accepts and
 * false rejects. All three accept null or whitespace, so making a field required is left to
 * NotEmpty rules. The text and path checks look for fixed lowercase substrings, and the secret
 * check runs compiled regular expressions.
 */
using System.Text.RegularExpressions;

namespace ValraVan.Application.Validation;

public static class InputSanitization
{
    /// <summary>
    /// Each pattern is tested against the raw, un-lowercased text, and a single match rejects. Only
    /// the patterns built with IgnoreCase tolerate case changes.
    /// </summary>
    internal static readonly Regex[] SecretPatterns =
    [
        new(@"AKIA[0-9A-Z]{16}", RegexOptions.Compiled),
        new(@"-----BEGIN[A-Z ]*PRIVATE KEY", RegexOptions.Compiled),
        new(@"(password|pwd)\s*=\s*[^;\s]{4,}", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"bearer\s+[A-Za-z0-9\-_\.]{20,}", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"ghp_[A-Za-z0-9]{36,}", RegexOptions.Compiled),
        new(@"glpat-[A-Za-z0-9\-]{20,}", RegexOptions.Compiled),
        new(@"(client[_\-]?secret|api[_\-]?key)\s*[=:]\s*\S{16,}", RegexOptions.IgnoreCase | RegexOptions.Compiled),
    ];

    public static bool BeSafeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // Lowercasing first lets one lowercase list catch variants such as "<SCRIPT" or
        // "OnClick=".
        var lowerText = text.ToLowerInvariant();

        string[] dangerousPatterns = ["<script", "</script>", "javascript:", "onerror=", "onclick=", "onload=", "eval(", "expression("];

        return !dangerousPatterns.Any(pattern => lowerText.Contains(pattern));
    }

    public static bool BeSafeFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return true;

        if (path.Contains("../") || path.Contains("..\\"))
            return false;

        // Rejects drive-letter roots: for "C:\repo", index 0 is a letter and index 1 is a colon.
        if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            return false;

        // Rejects paths with a double-slash or double-backslash prefix, such as "\\server\share".
        if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return false;

        // Backslashes become slashes, so "Users\Me\.ssh\id" is compared as "users/me/.ssh/id" and
        // matches ".ssh/".
        string lowerPath = path.ToLowerInvariant().Replace('\\', '/');
        string[] sensitiveDirectories =
        [
            ".ssh/",
            ".ssh\\",
            "/.ssh",
            ".aws/",
            ".aws\\",
            "/.aws",
            ".gnupg/",
            ".gnupg\\",
            "/.gnupg",
            ".azure/",
            ".azure\\",
            "/.azure",
            "appdata/",
            "appdata\\",
            "/etc/shadow",
            "/etc/passwd",
            ".env",
            ".git/config"
        ];

        // This is a plain substring test, so "app/.environment" also contains ".env" and is
        // rejected.
        return !sensitiveDirectories.Any(sensitive => lowerPath.Contains(sensitive));
    }

    public static bool NotContainCommonSecrets(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        return !SecretPatterns.Any(p => p.IsMatch(text));
    }
}
