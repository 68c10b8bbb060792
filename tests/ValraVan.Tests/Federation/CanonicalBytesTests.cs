/*
 * Tests the CanonicalBytes field encoding byte by byte and checks that CanonicalReader reads it
 * back in the same order.
 */
using ValraVan.Federation;

namespace ValraVan.Tests.Federation;

public class CanonicalBytesTests
{
    [Fact]
    public void Fields_are_length_prefixed_big_endian_with_a_distinct_null_marker()
    {
        var bytes = new CanonicalBytes()
            .Add("ab").Add(1).Add(true).Add((string?)null).Add("").AddNullable(null)
            .Add(DateTimeOffset.FromUnixTimeSeconds(2))
            .ToArray();

        // Each field is a 4-byte big-endian length followed by its content. The int 1 and the
        // instant (Unix seconds 2) are 8-byte values, and true is one byte. A null string writes
        // length 0xFFFFFFFF with no content, unlike "", which has length 0. AddNullable(null)
        // writes the same marker.
        Assert.Equal(new byte[]
        {
            0, 0, 0, 2, (byte)'a', (byte)'b',
            0, 0, 0, 8, 0, 0, 0, 0, 0, 0, 0, 1,
            0, 0, 0, 1, 1,
            0xFF, 0xFF, 0xFF, 0xFF,
            0, 0, 0, 0,
            0xFF, 0xFF, 0xFF, 0xFF,
            0, 0, 0, 8, 0, 0, 0, 0, 0, 0, 0, 2,
        }, bytes);
    }

    [Fact]
    public void What_is_written_reads_back_field_by_field_to_the_end()
    {
        var at = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
        var reader = new CanonicalReader(new CanonicalBytes()
            .Add("é").Add(-5L).Add(false).Add((string?)null).Add(new byte[] { 9 }).Add(at).ToArray());

        // "é" takes two UTF-8 bytes yet reads back intact, and the null string reads back as null,
        // not "".
        Assert.True(reader.TryReadString(out var s) && s == "é");
        Assert.True(reader.TryReadInt64(out var n) && n == -5);
        Assert.True(reader.TryReadBoolean(out var b) && !b);
        Assert.True(reader.TryReadNullableString(out var none) && none is null);
        Assert.True(reader.TryReadBytes(out var raw) && raw.SequenceEqual(new byte[] { 9 }));
        Assert.True(reader.TryReadInstant(out var instant) && instant == at);
        // AtEnd shows that the six reads used up exactly the bytes that were written.
        Assert.True(reader.AtEnd);
    }
}
