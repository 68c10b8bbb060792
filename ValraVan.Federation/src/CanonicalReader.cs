using System;
using System.Buffers.Binary;
using System.Text;

namespace ValraVan.Federation;

/// <summary>
/// Reads the length-prefixed fields that <see cref="CanonicalBytes"/> wrote.
/// </summary>
/// <remarks>
/// The reader never throws. A field that is missing, cut short or not valid
/// UTF-8 makes the Try* method return false and leaves the reader where it
/// was — the caller rejects the whole canonical, because a canonical a peer
/// did not produce exactly the same bytes for is not the canonical that was
/// signed.
/// </remarks>
public ref struct CanonicalReader
{
    private const int LengthPrefixBytes = 4;
    /// <summary>
    /// throwOnInvalidBytes makes bad UTF-8 raise DecoderFallbackException instead of being
    /// replaced, so two different byte strings never decode to the same text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private ReadOnlySpan<byte> _remaining;

    public CanonicalReader(ReadOnlySpan<byte> bytes) => _remaining = bytes;

    /// <summary>Whether every byte has been read. A canonical with bytes left
    /// over was built by something that added a field this code does not know.</summary>
    public readonly bool AtEnd => _remaining.IsEmpty;

    public bool TryReadBytes(out ReadOnlySpan<byte> value)
    {
        if (_remaining.Length < LengthPrefixBytes)
        {
            value = default;
            return false;
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(_remaining);
        if (length == uint.MaxValue)
        {
            // A plain field cannot be null; only TryReadNullableBytes takes the marker.
            value = default;
            return false;
        }

        // The length is checked against what is actually left before anything is
        // sliced: a length prefix that names more bytes than the canonical has is
        // either a truncated canonical or someone trying to make this read past
        // the end, and either way it is not a canonical to decode.
        if (length > _remaining.Length - LengthPrefixBytes)
        {
            value = default;
            return false;
        }

        // The check above guarantees length fits in an int, so the casts cannot overflow; without
        // it a huge uint would go negative.
        value = _remaining.Slice(LengthPrefixBytes, (int)length);
        _remaining = _remaining.Slice(LengthPrefixBytes + (int)length);
        return true;
    }

    /// <summary>Reads a field that may be null — the writer wrote the NULL marker
    /// instead of a length and an empty value.</summary>
    public bool TryReadNullableBytes(out ReadOnlySpan<byte> value, out bool isNull)
    {
        value = default;
        isNull = false;

        if (_remaining.Length < LengthPrefixBytes)
        {
            return false;
        }

        // The marker is checked before TryReadBytes, which rejects it; a null field consumes only
        // the four prefix bytes.
        if (BinaryPrimitives.ReadUInt32BigEndian(_remaining) == uint.MaxValue)
        {
            isNull = true;
            _remaining = _remaining.Slice(LengthPrefixBytes);
            return true;
        }

        return TryReadBytes(out value);
    }

    public bool TryReadString(out string value)
    {
        value = string.Empty;
        if (!TryReadBytes(out var bytes))
        {
            return false;
        }

        try
        {
            value = Utf8.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            // A field that is not UTF-8 is corruption, not something to fix up.
            return false;
        }
    }

    public bool TryReadNullableString(out string? value)
    {
        value = null;
        if (!TryReadNullableBytes(out var bytes, out var isNull))
        {
            return false;
        }

        if (isNull)
        {
            return true;
        }

        try
        {
            value = Utf8.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    public bool TryReadInt64(out long value)
    {
        value = 0;
        // An eight-byte value is required exactly; a shorter or longer field is rejected even
        // though it was a well-formed field.
        if (!TryReadBytes(out var bytes) || bytes.Length != sizeof(long))
        {
            return false;
        }

        value = BinaryPrimitives.ReadInt64BigEndian(bytes);
        return true;
    }

    public bool TryReadBoolean(out bool value)
    {
        value = false;
        // Only 0 and 1 are accepted, so every boolean has exactly one encoding and a byte of 2
        // cannot pass as true.
        if (!TryReadBytes(out var bytes) || bytes.Length != 1 || bytes[0] > 1)
        {
            return false;
        }

        value = bytes[0] == 1;
        return true;
    }

    public bool TryReadInstant(out DateTimeOffset value)
    {
        value = default;
        // Seconds outside what DateTimeOffset can hold are refused here, because
        // FromUnixTimeSeconds would throw on them and the reader never throws.
        if (!TryReadInt64(out var unixSeconds) ||
            unixSeconds < DateTimeOffset.MinValue.ToUnixTimeSeconds() ||
            unixSeconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
        {
            return false;
        }

        value = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        return true;
    }
}
