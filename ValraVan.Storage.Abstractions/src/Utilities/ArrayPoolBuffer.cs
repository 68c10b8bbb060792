namespace ValraVan.Storage.Abstractions.Utilities;

using System;
using System.Buffers;

/// <summary>
/// RAII wrapper for ArrayPool leasing. Automatically returns the array when disposed.
/// Usage: using var buffer = new ArrayPoolBuffer&lt;float&gt;(1024);
/// </summary>
public readonly struct ArrayPoolBuffer<T> : IDisposable
{
    /// <summary>
    /// Being a readonly struct, copies share the same array; disposing two copies returns the array
    /// twice and counts two returns.
    /// </summary>
    private readonly ArrayPool<T> _pool;
    private readonly T[] _array;
    private readonly int _length;
    private readonly bool _clearOnReturn;

    /// <summary>
    /// Rents an array from the shared pool.
    /// </summary>
    /// <param name="minimumLength">Minimum length required.</param>
    /// <param name="clearOnReturn">Whether to clear the array when returning (security-sensitive data).</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when minimumLength is negative.</exception>
    public ArrayPoolBuffer(int minimumLength, bool clearOnReturn = false)
    {
        // Zero is allowed; the pool then hands back an empty array and Span is empty.
        if (minimumLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumLength), "Must be >= 0");
        }

        _pool = ArrayPool<T>.Shared;
        // Rent may return a larger array, e.g. 1000 requested can give 1024, so Span and Memory
        // are cut to _length, not the array size.
        _array = _pool.Rent(minimumLength);
        _length = minimumLength;
        _clearOnReturn = clearOnReturn;

        // Track rent in metrics for leak detection
        ArrayPoolMetrics.RecordRent();
    }

    /// <summary>Gets the leased array. WARNING: Array is valid only until disposal.</summary>
    public T[] Array => this._array;

    /// <summary>Gets the requested length of the buffer.</summary>
    public int Length => this._length;

    /// <summary>Gets a span over the valid portion of the array.</summary>
    public Span<T> Span => this._array.AsSpan(0, this._length);

    /// <summary>Gets a memory over the valid portion of the array.</summary>
    public Memory<T> Memory => this._array.AsMemory(0, this._length);

    /// <summary>Gets whether the buffer will be cleared when returned.</summary>
    public bool ClearOnReturn => this._clearOnReturn;

    /// <summary>
    /// Returns the array to the pool.
    /// </summary>
    public void Dispose()
    {
        // A default instance has a null pool and array, so Dispose on it throws. After Dispose the
        // array belongs to the pool again and must not be used.
        _pool.Return(this._array, this._clearOnReturn);

        // Track return in metrics to detect leaks
        ArrayPoolMetrics.RecordReturn();
    }
}
