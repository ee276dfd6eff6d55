namespace AgentPipeClient;

/// <summary>
/// Keeps each sent video packet until its repair deadline, so a viewer's NACK can be answered
/// with the same payload, timestamp and marker.
/// </summary>
internal sealed class QualityMonitor
{
    private const int Capacity = 4096;
    private readonly (ushort Seq, byte[]? Payload, uint Timestamp, int Marker, long Deadline)[] packets = new (ushort, byte[]?, uint, int, long)[Capacity];
    private readonly object gate = new();

    public void RecordPacket(ushort sequence, byte[] payload, uint timestamp, int marker, long deadline)
    {
        lock (gate)
            packets[sequence & (Capacity - 1)] = (sequence, payload, timestamp, marker, deadline);
    }

    /// <summary>False when the packet was never kept, was overwritten, or is past its deadline.</summary>
    public bool TryGetPacket(ushort sequence, long now, out byte[] payload, out uint timestamp, out int marker)
    {
        lock (gate)
        {
            var entry = packets[sequence & (Capacity - 1)];
            if (entry.Payload != null && entry.Seq == sequence && now <= entry.Deadline)
            {
                (payload, timestamp, marker) = (entry.Payload, entry.Timestamp, entry.Marker);
                return true;
            }
        }
        (payload, timestamp, marker) = (Array.Empty<byte>(), 0u, 0);
        return false;
    }
}
