/*
 * Parses uploaded datasource files into a DatasourceTable of column names and string rows. Both
 * parsers read the whole stream as text, as UTF-8 unless a byte order mark says otherwise, and
 * leave the stream open. The CSV parser splits records with a small quote-aware state machine and
 * always takes the first record as the header. The text parser splits lines by a chosen delimiter,
 * skips blank and comment lines, and reads a header only when asked.
 */
using System.Text;
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.UseCases;

namespace ValraVan.Application.UseCases
{
    /// <summary>A parsed datasource file: column names and rows of values.</summary>
    public sealed record DatasourceTable(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);
}

namespace ValraVan.Application.UseCases.UploadCsvDatasource
{
    /// <summary>
    /// Reads CSV (RFC 4180: quoted fields, doubled quotes, CRLF or LF rows); the first record
    /// names the columns, a blank name becomes <c>ColumnN</c>.
    /// </summary>
    public static class CsvDatasourceParser
    {
        public static async Task<DatasourceTable> ParseAsync(Stream stream, CancellationToken ct = default)
        {
            // With leaveOpen set, disposing the reader does not dispose the stream; the caller
            // still owns it.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            var records = Records(await reader.ReadToEndAsync(ct).ConfigureAwait(false));
            // Only a file with no non-empty records throws; a header with no data rows gives zero
            // rows.
            if (records.Count == 0) throw new ArgumentException("The CSV file is empty.");
            // Header names are trimmed, and a blank one is named by its 1-based position: header
            // "id, ,name" gives id, Column2, name. Data values are neither trimmed nor padded to
            // the header's width.
            var columns = records[0].Select((c, i) => string.IsNullOrWhiteSpace(c) ? $"Column{i + 1}" : c.Trim()).ToList();
            return new DatasourceTable(columns, records.Skip(1).ToList());
        }

        internal static List<IReadOnlyList<string>> Records(string text)
        {
            var records = new List<IReadOnlyList<string>>();
            var fields = new List<string>();
            var field = new StringBuilder();
            // quoted means inside a quoted field. any means the current record has content, so a
            // line holding only a comma or "" still counts as a record.
            bool quoted = false, any = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    // Inside quotes, commas and newlines are kept as text, and a doubled quote
                    // becomes one quote. A single quote ends quoting, but later characters still
                    // go into the same field: "a"b reads as ab.
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                    continue;
                }
                switch (c)
                {
                    case '"': quoted = true; any = true; break;
                    case ',': fields.Add(field.ToString()); field.Clear(); any = true; break;
                    // Carriage returns outside quotes are dropped, so both CRLF and LF lines end
                    // at the '\n'.
                    case '\r': break;
                    case '\n': EndRecord(); break;
                    default: field.Append(c); any = true; break;
                }
            }
            // Flushes the last record when the text has no trailing newline.
            EndRecord();
            return records;

            void EndRecord()
            {
                // A line with no content at all is skipped rather than read as a one-field row.
                if (any) { fields.Add(field.ToString()); records.Add(fields.ToList()); }
                fields.Clear(); field.Clear(); any = false;
            }
        }
    }
}

namespace ValraVan.Application.UseCases.UploadTxtDatasource
{
    /// <summary>Reads a text datasource as <see cref="TxtDatasourceOptions"/> describe.</summary>
    public static class TxtDatasourceParser
    {
        public static async Task<DatasourceTable> ParseAsync(Stream stream, TxtDatasourceOptions options, CancellationToken ct = default)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            var text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            // The format name is matched case-insensitively. An unknown format throws before any
            // line is split.
            Func<string, string[]> split = (options.Format ?? "lines").ToLowerInvariant() switch
            {
                "" or "lines" => line => [line],
                "tsv" or "tab" => line => line.Split('\t'),
                "csv" or "comma" => line => line.Split(','),
                "pipe" => line => line.Split('|'),
                "semicolon" => line => line.Split(';'),
                "whitespace" or "space" => line => Regex.Split(line.Trim(), @"\s+"),
                var f => throw new ArgumentException($"Unknown text format '{f}'."),
            };

            // Text is split on '\n' and a trailing '\r' is removed from each line. Blank lines are
            // skipped, as are lines whose first non-space text starts with CommentChar; an empty
            // CommentChar disables comment skipping.
            var rows = text.Split('\n')
                .Select(l => l.TrimEnd('\r'))
                .Where(l => !string.IsNullOrWhiteSpace(l)
                            && (string.IsNullOrEmpty(options.CommentChar) || !l.TrimStart().StartsWith(options.CommentChar, StringComparison.Ordinal)))
                .Select(l => (IReadOnlyList<string>)split(l).Select(v => options.TrimValues ? v.Trim() : v).ToList())
                .ToList();
            if (rows.Count == 0) throw new ArgumentException("The text file has no values.");

            // Rows may differ in width, and none are padded. Without a header, the widest row sets
            // the column count: rows of 2 and 3 values give Column1 to Column3, and a file of
            // single values gets one column named Value.
            var width = rows.Max(r => r.Count);
            // With a header, names come from the first row as it was split and trimmed, and width
            // is not used. A blank name becomes ColumnN, and that row is left out of the data.
            IReadOnlyList<string> columns = options.HasHeader
                ? rows[0].Select((c, i) => string.IsNullOrWhiteSpace(c) ? $"Column{i + 1}" : c).ToList()
                : width == 1 ? ["Value"] : Enumerable.Range(1, width).Select(i => $"Column{i}").ToList();
            return new DatasourceTable(columns, options.HasHeader ? rows.Skip(1).ToList() : rows);
        }
    }
}
