/*
 * Decides whether SQL text may run as a single read-only query and returns a SqlValidationResult.
 * Validate trims the text and rejects anything after the first unquoted, uncommented semicolon. It
 * then reads the first keyword past any leading comments and checks it against a deny set and then
 * an allow set. Statements starting with WITH get two more checks, one rejecting RECURSIVE and one
 * requiring that the first keyword after the CTE parentheses is SELECT. Every helper is a
 * stateless character walk over the text.
 */
using global::System;
using global::System.Collections.Generic;

namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// Validates SQL statements for safety. Rejects DDL/DCL/DML and any statement in
/// <see cref="s_forbidden"/>. Allows only SELECT-like statements.
/// </summary>
public static class SqlStatementValidator
{
    /// <summary>
    /// Checked before the allow set so a known write or control keyword gets its own message.
    /// ValidateCteFinalStatement also uses it for words after a CTE.
    /// </summary>
    private static readonly HashSet<string> s_forbidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "DROP", "ALTER", "CREATE", "TRUNCATE",
        "GRANT", "REVOKE", "EXEC", "EXECUTE", "MERGE", "COPY", "CALL",
        "BEGIN", "COMMIT", "ROLLBACK", "SAVEPOINT", "SET", "LOCK", "UNLOCK",
        "VACUUM", "ANALYZE", "REINDEX", "CLUSTER", "REFRESH", "NOTIFY",
        "LISTEN", "DISCARD", "PREPARE", "DEALLOCATE", "DECLARE", "FETCH",
        "CLOSE", "MOVE"
    };

    private static readonly HashSet<string> s_allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "WITH", "EXPLAIN", "SHOW", "VALUES"
    };

    public static SqlValidationResult Validate(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return SqlValidationResult.Invalid("SQL statement is empty");

        var trimmed = sql.Trim();

        // This runs on the trimmed text, so one trailing semicolon is accepted.
        if (ContainsMultipleStatements(trimmed))
            return SqlValidationResult.Invalid("Multiple SQL statements not allowed (remove semicolons)");

        var firstKeyword = GetFirstKeyword(trimmed);

        if (string.IsNullOrEmpty(firstKeyword))
            return SqlValidationResult.Invalid("Cannot determine SQL statement type");

        if (s_forbidden.Contains(firstKeyword))
            return SqlValidationResult.Invalid(
                $"Statement type '{firstKeyword}' is not allowed. Only SELECT/WITH/EXPLAIN queries permitted.");

        if (!s_allowed.Contains(firstKeyword))
            return SqlValidationResult.Invalid(
                $"Unrecognized statement type '{firstKeyword}'. Only SELECT/WITH/EXPLAIN queries permitted.");

        // WITH RECURSIVE is the primary abuse vector for unbounded evaluation
        if (firstKeyword.Equals("WITH", StringComparison.OrdinalIgnoreCase))
        {
            if (ContainsRecursiveCte(trimmed))
                return SqlValidationResult.Invalid("WITH RECURSIVE is not allowed — recursive CTEs can cause unbounded computation");

            if (!ValidateCteFinalStatement(trimmed))
                return SqlValidationResult.Invalid("WITH (CTE) must end with SELECT, not a write operation");
        }

        return SqlValidationResult.Valid();
    }

    private static string GetFirstKeyword(string sql)
    {
        var pos = SkipCommentsAndWhitespace(sql, 0);
        var start = pos;

        // The word ends at the first character that is not a letter or digit, so "SELECT*" gives
        // "SELECT".
        while (pos < sql.Length && char.IsLetterOrDigit(sql[pos]))
            pos++;

        return pos > start ? sql[start..pos] : string.Empty;
    }

    /// <summary>
    /// Tracks quote and comment state so semicolons inside strings, quoted identifiers or comments
    /// are ignored. It returns true when any text follows the first bare semicolon: "SELECT 1;  "
    /// is false, while "SELECT 1; -- c" is true.
    /// </summary>
    private static bool ContainsMultipleStatements(string sql)
    {
        var inSingleQuote = false;
        var inDoubleQuote = false;
        var inLineComment = false;
        var inBlockComment = false;

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';

            if (inLineComment)
            {
                if (c == '\n') inLineComment = false;
                continue;
            }

            if (inBlockComment)
            {
                // Skips the '/' so it is not read again as the start of a new comment.
                if (c == '*' && next == '/') { inBlockComment = false; i++; }
                continue;
            }

            if (c == '-' && next == '-') { inLineComment = true; i++; continue; }
            if (c == '/' && next == '*') { inBlockComment = true; i++; continue; }
            // A doubled quote '' toggles the state twice, leaving it unchanged.
            if (c == '\'' && !inDoubleQuote) inSingleQuote = !inSingleQuote;
            else if (c == '"' && !inSingleQuote) inDoubleQuote = !inDoubleQuote;
            else if (!inSingleQuote && !inDoubleQuote && c == ';')
            {
                return sql[(i + 1)..].Trim().Length > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Called only once the first keyword is WITH, so it skips four characters and then any
    /// comments. RECURSIVE must be followed by a non-alphanumeric character or the end of the text,
    /// so a CTE named RECURSIVE1 is not flagged.
    /// </summary>
    private static bool ContainsRecursiveCte(string sql)
    {
        var pos = SkipCommentsAndWhitespace(sql, 0);
        pos += 4; // skip "WITH"

        pos = SkipCommentsAndWhitespace(sql, pos);
        if (pos + 9 <= sql.Length && sql.Substring(pos, 9).Equals("RECURSIVE", StringComparison.OrdinalIgnoreCase))
        {
            var afterRecursive = pos + 9;
            if (afterRecursive >= sql.Length || !char.IsLetterOrDigit(sql[afterRecursive]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tracks parenthesis depth and, once a '(' has been seen and depth is back to zero, checks
    /// each word. "WITH a AS (SELECT 1) SELECT * FROM a" reaches SELECT and returns true, while
    /// "... ) DELETE FROM t" returns false. Other words, such as a following CTE name or AS, are
    /// passed over, and the result is false if no SELECT is found.
    /// </summary>
    private static bool ValidateCteFinalStatement(string sql)
    {
        // CTE format: WITH cte_name AS (subquery) SELECT ...
        // We need to find the final SELECT after the CTE definition(s)
        var depth = 0;
        var foundCte = false;

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];

            if (c == '(') { depth++; foundCte = true; }
            else if (c == ')') { depth--; }
            else if (depth == 0 && foundCte)
            {
                // After exiting CTE definition(s), check if next keyword is SELECT
                if (char.IsLetter(c))
                {
                    var keywordStart = i;
                    while (i < sql.Length && char.IsLetterOrDigit(sql[i])) i++;
                    var keyword = sql[keywordStart..i];

                    if (keyword.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (s_forbidden.Contains(keyword))
                        return false;
                    // Steps back one character so the loop's i++ lands on the character right
                    // after the word.
                    i--;
                }
            }
        }

        return false;
    }

    private static int SkipCommentsAndWhitespace(string sql, int pos)
    {
        while (pos < sql.Length)
        {
            if (char.IsWhiteSpace(sql[pos])) { pos++; continue; }

            if (pos + 1 < sql.Length && sql[pos] == '-' && sql[pos + 1] == '-')
            {
                while (pos < sql.Length && sql[pos] != '\n') pos++;
                // The newline that ends the comment is consumed on the next pass by the whitespace
                // branch.
                continue;
            }

            if (pos + 1 < sql.Length && sql[pos] == '/' && sql[pos + 1] == '*')
            {
                pos += 2;
                while (pos + 1 < sql.Length && !(sql[pos] == '*' && sql[pos + 1] == '/')) pos++;
                pos += 2;
                continue;
            }

            break;
        }

        return pos;
    }
}
