// Stand-in for ClickHouse's HTTP interface as 036 (ClickHouse.Client, ClickHouseEventWriter) calls
// it. Not the real server: tables live in memory; only the statements below are understood, one
// per request (query in the `query` parameter, else the body; a gzip body is unpacked).
// - SELECT version(), timezone() FORMAT TSV   (the connection's open)
// - CREATE DATABASE …                          (accepted; databases are only name prefixes)
// - CREATE TABLE [IF NOT EXISTS] db.t (col Type, …) …   (e.g. 036's schema/gf_events.sql)
// - SELECT cols FROM db.t WHERE 1=0            → the column names and types, RowBinaryWithNamesAndTypes
// - INSERT INTO db.t (cols) FORMAT RowBinary   + rows (String, Nullable, Array, LowCardinality,
//                                                DateTime, DateTime64) → kept
// - SELECT * FROM db.t [FORMAT JSONEachRow]    → the kept rows, one JSON object a line
// Settings: ClickHouse:ConnectionString=Host=127.0.0.1;Port={port};Protocol=http;Path=/clickhouse
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValraVan.StandIns;

public static partial class ClickHouseStandIn
{
    private sealed record Table(List<(string Name, string Type)> Columns, List<JsonObject> Rows);

    public static void MapClickHouse(this WebApplication app)
    {
        var tables = new ConcurrentDictionary<string, Table>(StringComparer.Ordinal);
        app.MapMethods("/clickhouse", ["GET", "POST"], async (HttpRequest request) =>
        {
            Stream body = request.Body;
            if (string.Equals(request.Headers.ContentEncoding, "gzip", StringComparison.OrdinalIgnoreCase))
                body = new GZipStream(body, CompressionMode.Decompress);
            var data = new MemoryStream();
            await body.CopyToAsync(data);
            data.Position = 0;
            // Without a `query` parameter the body is the statement; an INSERT's rows follow its
            // first line.
            var query = request.Query["query"].ToString();
            if (query.Length == 0)
            {
                var bytes = data.ToArray();
                var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                var end = text.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase) ? Array.IndexOf(bytes, (byte)'\n') : -1;
                query = end < 0 ? text : Encoding.UTF8.GetString(bytes, 0, end).TrimStart('\uFEFF');
                data = end < 0 ? new MemoryStream() : new MemoryStream(bytes, end + 1, bytes.Length - end - 1);
            }

            query = query.Trim().TrimEnd(';');
            try
            {
                return Run(tables, query, data);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or FormatException or EndOfStreamException)
            {
                return Results.Text($"Code: 60. DB::Exception: {ex.Message}", statusCode: 404);
            }
        });
    }

    private static IResult Run(ConcurrentDictionary<string, Table> tables, string query, Stream data)
    {
        // Every query starting this way gets a fixed version string and the UTC time zone,
        // whatever else it asks for; ClickHouse reports its own version and its configured time
        // zone.
        if (query.StartsWith("SELECT version()", StringComparison.OrdinalIgnoreCase))
            return Results.Text("24.8.1.1\tUTC\n");
        // No database is created or recorded, so a repeated CREATE DATABASE without IF NOT EXISTS
        // still succeeds, where ClickHouse fails because the database exists.
        if (query.StartsWith("CREATE DATABASE", StringComparison.OrdinalIgnoreCase))
            return Results.Text("");

        if (CreateTable().Match(query) is { Success: true } create)
        {
            var columns = SplitTopLevel(create.Groups["cols"].Value)
                .Select(c => c.Trim().Split(' ', 2, StringSplitOptions.TrimEntries))
                .Select(p => (p[0].Trim('`'), p[1])).ToList();
            // A repeated CREATE TABLE keeps the first definition and succeeds even without IF NOT
            // EXISTS; ClickHouse raises an error when the table already exists.
            tables.TryAdd(create.Groups["table"].Value, new Table(columns, []));
            return Results.Text("");
        }

        if (Insert().Match(query) is { Success: true } insert)
        {
            var table = Find(tables, insert.Groups["table"].Value);
            var names = insert.Groups["cols"].Success
                ? insert.Groups["cols"].Value.Split(',', StringSplitOptions.TrimEntries).Select(n => n.Trim('`')).ToList()
                : table.Columns.Select(c => c.Name).ToList();
            var types = names.Select(n => table.Columns.First(c => c.Name == n).Type).ToList();
            var reader = new BinaryReader(data);
            var rows = new List<JsonObject>();
            while (data.Position < data.Length)
            {
                var row = new JsonObject();
                for (var i = 0; i < names.Count; i++) row[names[i]] = Read(reader, types[i]);
                rows.Add(row);
            }

            lock (table.Rows) table.Rows.AddRange(rows);
            return Results.Text("");
        }

        if (Select().Match(query) is { Success: true } select)
        {
            var table = Find(tables, select.Groups["table"].Value);
            if (select.Groups["none"].Success)
            {
                // The answer is always a RowBinaryWithNamesAndTypes header, whatever FORMAT the
                // query names.
                var wanted = select.Groups["cols"].Value.Trim() == "*"
                    ? table.Columns
                    : select.Groups["cols"].Value.Split(',', StringSplitOptions.TrimEntries)
                        .Select(n => table.Columns.First(c => c.Name == n.Trim('`'))).ToList();
                var header = new MemoryStream();
                var writer = new BinaryWriter(header);
                WriteVarUInt(writer, (ulong)wanted.Count);
                foreach (var (name, _) in wanted) WriteString(writer, name);
                foreach (var (_, type) in wanted) WriteString(writer, type);
                return Results.Bytes(header.ToArray(), "application/octet-stream");
            }

            // Every stored column of every row is returned as JSONEachRow, whatever columns or
            // FORMAT the query names; ClickHouse returns only the named columns, and TabSeparated
            // when no FORMAT is given.
            lock (table.Rows)
                return Results.Text(string.Concat(table.Rows.Select(r => r.ToJsonString() + "\n")), "application/x-ndjson");
        }

        return Results.Text($"Code: 62. DB::Exception: Syntax error (the stand-in does not know this statement): {query}", statusCode: 400);
    }

    private static Table Find(ConcurrentDictionary<string, Table> tables, string name) =>
        tables.TryGetValue(name, out var table) ? table : throw new KeyNotFoundException($"Table {name} does not exist.");

    private static JsonNode? Read(BinaryReader reader, string type)
    {
        if (Wrapped(type, "Nullable") is { } inner) return reader.ReadByte() == 1 ? null : Read(reader, inner);
        if (Wrapped(type, "LowCardinality") is { } plain) return Read(reader, plain);
        if (Wrapped(type, "Array") is { } element)
        {
            var array = new JsonArray();
            for (var n = ReadVarUInt(reader); n > 0; n--) array.Add(Read(reader, element));
            return array;
        }

        if (type == "String") return Encoding.UTF8.GetString(reader.ReadBytes((int)ReadVarUInt(reader)));
        if (type.StartsWith("DateTime64", StringComparison.Ordinal))
        {
            var precision = int.Parse(Wrapped(type, "DateTime64")!.Split(',')[0]);
            var ticks = reader.ReadInt64() * (long)Math.Pow(10, 7 - precision);
            return Format(DateTime.UnixEpoch.AddTicks(ticks), "yyyy-MM-dd HH:mm:ss." + new string('f', precision));
        }

        // A time zone given in the type is ignored and values print as UTC; ClickHouse prints them
        // in the column's time zone.
        if (type.StartsWith("DateTime", StringComparison.Ordinal))
            return Format(DateTime.UnixEpoch.AddSeconds(reader.ReadUInt32()), "yyyy-MM-dd HH:mm:ss");
        throw new FormatException($"The stand-in does not read the type {type}.");
    }

    private static string Format(DateTime value, string format) =>
        value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

    private static string? Wrapped(string type, string wrapper) =>
        type.StartsWith(wrapper + "(", StringComparison.Ordinal) && type.EndsWith(')') ? type[(wrapper.Length + 1)..^1] : null;

    private static ulong ReadVarUInt(BinaryReader reader)
    {
        ulong value = 0;
        for (var shift = 0; ; shift += 7)
        {
            var b = reader.ReadByte();
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
    }

    private static void WriteVarUInt(BinaryWriter writer, ulong value)
    {
        for (; value >= 0x80; value >>= 7) writer.Write((byte)(value | 0x80));
        writer.Write((byte)value);
    }

    private static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteVarUInt(writer, (ulong)bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>Splits a column list on the commas outside parentheses (types like DateTime64(3, 'UTC')).</summary>
    private static IEnumerable<string> SplitTopLevel(string list)
    {
        var depth = 0;
        var start = 0;
        for (var i = 0; i < list.Length; i++)
        {
            if (list[i] == '(') depth++;
            else if (list[i] == ')') depth--;
            else if (list[i] == ',' && depth == 0)
            {
                yield return list[start..i];
                start = i + 1;
            }
        }

        if (list[start..].Trim().Length > 0) yield return list[start..];
    }

    [GeneratedRegex(@"^CREATE TABLE (IF NOT EXISTS )?(?<table>[\w.]+)\s*\((?<cols>.*)\)\s*ENGINE", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex CreateTable();

    [GeneratedRegex(@"^INSERT INTO (?<table>[\w.]+)\s*(\((?<cols>[^)]*)\))?\s*FORMAT RowBinary$", RegexOptions.IgnoreCase)]
    private static partial Regex Insert();

    [GeneratedRegex(@"^SELECT (?<cols>.+?) FROM (?<table>[\w.]+)(?<none> WHERE 1\s*=\s*0)?( FORMAT \w+)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Select();
}
