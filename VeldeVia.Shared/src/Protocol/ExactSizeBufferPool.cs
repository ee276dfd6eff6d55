namespace VeldeVia.Shared.Protocol;

/// <summary>
/// Keeps returned arrays by their exact length, so a stream of same-size payloads (frames of one
/// resolution) reuses a few buffers instead of allocating one per message. At most
/// <c>maxPerBucket</c> arrays are kept per length; thread-safe.
/// </summary>
public sealed class ExactSizeBufferPool(int maxPerBucket)
{
    private readonly Dictionary<int, Stack<byte[]>> _buckets = new();

    /// <summary>An array of exactly <paramref name="length"/> bytes; its content is not cleared.</summary>
    public byte[] Rent(int length)
    {
        lock (_buckets)
        {
            if (_buckets.TryGetValue(length, out var bucket) && bucket.Count > 0)
            {
                return bucket.Pop();
            }
        }

        return new byte[length];
    }

    public void Return(byte[] buffer)
    {
        lock (_buckets)
        {
            if (!_buckets.TryGetValue(buffer.Length, out var bucket))
            {
                _buckets[buffer.Length] = bucket = new Stack<byte[]>();
            }

            if (bucket.Count < maxPerBucket)
            {
                bucket.Push(buffer);
            }
        }
    }
}
