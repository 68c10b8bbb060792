using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Holds sensitive data in a pinned buffer that is zeroed on dispose.
/// Never stores the value in a C# string (immutable, pooled, unzeroable).
/// </summary>
public sealed class SensitiveString : IDisposable
{
    private byte[]? _data;
    private GCHandle _pin;
    private bool _disposed;

    private SensitiveString(byte[] utf8Data)
    {
        _data = utf8Data;
        // Pinning keeps the GC from moving the array, so no stray unzeroed copies are left behind
        // before Dispose.
        _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);
    }

    public static SensitiveString FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SensitiveString(Encoding.UTF8.GetBytes(value));
    }

    public static SensitiveString FromBytes(byte[] utf8Data)
    {
        ArgumentNullException.ThrowIfNull(utf8Data);
        // The bytes are copied so the caller can still zero or reuse its own array, and this
        // instance owns a buffer no one else holds.
        var copy = new byte[utf8Data.Length];
        Buffer.BlockCopy(utf8Data, 0, copy, 0, utf8Data.Length);
        return new SensitiveString(copy);
    }

    public ReadOnlySpan<byte> AsUtf8Span()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _data.AsSpan();
    }

    /// <summary>
    /// Escape hatch. Returns a C# string that cannot be zeroed afterward.
    /// </summary>
    public string DangerousGetString()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Encoding.UTF8.GetString(_data!);
    }

    /// <summary>
    /// After disposal this returns 0 instead of throwing, unlike the accessors.
    /// </summary>
    public int Length => _disposed ? 0 : _data!.Length;

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before wiping, so a second Dispose call returns at the check above.
        _disposed = true;

        // The bytes are zeroed before the pin is freed, while the buffer is still fixed in memory.
        CryptographicOperations.ZeroMemory(_data);

        if (_pin.IsAllocated)
            _pin.Free();
    }
}
