/*
 * Holds a byte array that must come from ArrayPool<byte>.Shared, exposes its first Length bytes,
 * and returns the array to that pool on disposal; after that, every accessor throws
 * ObjectDisposedException.
 */
using System.Buffers;

namespace ObveTor.Core.Cameras.Buffer;

public sealed class PooledImageBuffer : IDisposable
{
    private byte[] _buffer;

    public int Length { get; }

    /// <summary>
    /// Returns the whole array, which can be longer than Length, so callers should read only its
    /// first Length bytes.
    /// </summary>
    public byte[] Buffer => _buffer ?? throw new ObjectDisposedException(nameof(PooledImageBuffer));

    public PooledImageBuffer(byte[] buffer, int length)
    {
        _buffer = buffer;
        Length = length;
    }

    public Span<byte> Span
    {
        get
        {
            if (_buffer == null)
                throw new ObjectDisposedException(nameof(PooledImageBuffer));
            return _buffer.AsSpan(0, Length);
        }
    }

    public Memory<byte> Memory
    {
        get
        {
            if (_buffer == null)
                throw new ObjectDisposedException(nameof(PooledImageBuffer));
            return _buffer.AsMemory(0, Length);
        }
    }

    public void Dispose()
    {
        // The atomic swap gives the array to only one Dispose call, so repeated or concurrent
        // calls never return it to the pool twice.
        var buf = Interlocked.Exchange(ref _buffer, null!);
        if (buf != null)
            ArrayPool<byte>.Shared.Return(buf);
    }
}
