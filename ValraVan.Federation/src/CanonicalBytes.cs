using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace ValraVan.Federation;

/// <summary>
/// Writes the length-prefixed fields that <see cref="CanonicalReader"/> reads back: each field is
/// a four-byte big-endian length and its bytes; a null field is the length <c>0xFFFFFFFF</c>
/// alone. Numbers are eight-byte big-endian, instants are Unix seconds, booleans one byte.
/// </summary>
public sealed class CanonicalBytes
{
    private const uint NullMarker = uint.MaxValue;
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly ArrayBufferWriter<byte> _buffer = new();

    public CanonicalBytes Add(ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(_buffer.GetSpan(4), (uint)value.Length);
        _buffer.Advance(4);
        _buffer.Write(value);
        return this;
    }

    /// <summary>Bytes that may be null; null is written as the null marker.</summary>
    public CanonicalBytes AddNullable(byte[]? value) => value is null ? AddNull() : Add(value);

    /// <summary>UTF-8 text; null is written as the null marker.</summary>
    public CanonicalBytes Add(string? value) => value is null ? AddNull() : Add(Utf8.GetBytes(value));

    public CanonicalBytes Add(long value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return Add(bytes);
    }

    public CanonicalBytes Add(bool value) => Add(value ? [1] : [(byte)0]);

    /// <summary>An instant, to whole Unix seconds.</summary>
    public CanonicalBytes Add(DateTimeOffset value) => Add(value.ToUnixTimeSeconds());

    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();

    private CanonicalBytes AddNull()
    {
        BinaryPrimitives.WriteUInt32BigEndian(_buffer.GetSpan(4), NullMarker);
        _buffer.Advance(4);
        return this;
    }
}
