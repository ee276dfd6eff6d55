/*
 * Holds the seven values Analyze produces for one report batch, with a getter and a setter for
 * each. It gives value equality and a hash over all seven fields, a record-style ToString, and a
 * Deconstruct that follows constructor order. Because it is a mutable struct, assignment copies
 * it, so a setter changes only the copy it is called on.
 */
namespace AgentPipeClient;

using System;
using System.Collections.Generic;
using System.Text;

internal struct TransportGradient : IEquatable<TransportGradient>
{
    /// <summary>
    /// Set by Analyze to the number of reports marked received that carry a timestamp.
    /// </summary>
    private int receivedPackets;

    /// <summary>
    /// Set by Analyze to those received reports for which lookup reported a match.
    /// </summary>
    private int matchedPackets;

    /// <summary>
    /// Analyze sets this to -1 when throughput could not be computed.
    /// </summary>
    private int realThroughputKbps;

    /// <summary>
    /// Set by Analyze to the truncated mean of the per-pair gradients, or 0 when no pair formed.
    /// </summary>
    private int meanGradientMicros;

    /// <summary>
    /// Set by Analyze to the largest per-pair gradient, or 0 when no pair formed.
    /// </summary>
    private int maxGradientMicros;

    /// <summary>
    /// Analyze counts the first matched packet here too, unlike the bytes it uses for throughput.
    /// </summary>
    private long matchedBytes;

    /// <summary>
    /// Set by Analyze to the report timestamp of the last matched packet, or 0 when none matched.
    /// </summary>
    private long lastArrivalMicros;

    /// <summary>
    /// The last two arguments default to 0, so five-argument callers leave matchedBytes and
    /// lastArrivalMicros unset.
    /// </summary>
    public TransportGradient(int receivedPackets, int matchedPackets, int realThroughputKbps, int meanGradientMicros, int maxGradientMicros, long matchedBytes = 0L, long lastArrivalMicros = 0L)
    {
        this.receivedPackets = receivedPackets;
        this.matchedPackets = matchedPackets;
        this.realThroughputKbps = realThroughputKbps;
        this.meanGradientMicros = meanGradientMicros;
        this.maxGradientMicros = maxGradientMicros;
        this.matchedBytes = matchedBytes;
        this.lastArrivalMicros = lastArrivalMicros;
    }

    public int GetReceivedPackets()
    {
        return this.receivedPackets;
    }

    /// <summary>
    /// On a list element or a method result, this changes a temporary copy and not the stored
    /// value.
    /// </summary>
    public void SetReceivedPackets(int value)
    {
        this.receivedPackets = value;
    }

    public int GetMatchedPackets()
    {
        return this.matchedPackets;
    }

    public void SetMatchedPackets(int value)
    {
        this.matchedPackets = value;
    }

    public int GetRealThroughputKbps()
    {
        return this.realThroughputKbps;
    }

    public void SetRealThroughputKbps(int value)
    {
        this.realThroughputKbps = value;
    }

    public int GetMeanGradientMicros()
    {
        return this.meanGradientMicros;
    }

    public void SetMeanGradientMicros(int value)
    {
        this.meanGradientMicros = value;
    }

    public int GetMaxGradientMicros()
    {
        return this.maxGradientMicros;
    }

    public void SetMaxGradientMicros(int value)
    {
        this.maxGradientMicros = value;
    }

    public long GetMatchedBytes()
    {
        return this.matchedBytes;
    }

    public void SetMatchedBytes(long value)
    {
        this.matchedBytes = value;
    }

    public long GetLastArrivalMicros()
    {
        return this.lastArrivalMicros;
    }

    public void SetLastArrivalMicros(long value)
    {
        this.lastArrivalMicros = value;
    }

    /// <summary>
    /// This produces, for example, "TransportGradient { ReceivedPackets = 3, MatchedPackets = 2, …
    /// LastArrivalMicros = 0 }".
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("TransportGradient");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// It returns true unconditionally, so ToString always adds a space before the closing brace.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("ReceivedPackets = ");
        builder.Append(GetReceivedPackets().ToString());
        builder.Append(", MatchedPackets = ");
        builder.Append(GetMatchedPackets().ToString());
        builder.Append(", RealThroughputKbps = ");
        builder.Append(GetRealThroughputKbps().ToString());
        builder.Append(", MeanGradientMicros = ");
        builder.Append(GetMeanGradientMicros().ToString());
        builder.Append(", MaxGradientMicros = ");
        builder.Append(GetMaxGradientMicros().ToString());
        builder.Append(", MatchedBytes = ");
        builder.Append(GetMatchedBytes().ToString());
        builder.Append(", LastArrivalMicros = ");
        builder.Append(GetLastArrivalMicros().ToString());
        return true;
    }

    public static bool operator !=(TransportGradient left, TransportGradient right)
    {
        return !(left == right);
    }

    public static bool operator ==(TransportGradient left, TransportGradient right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Each field's hash is folded in turn by multiplying by -1521134295 and adding the next
        // hash. Instances that compare equal therefore hash equally. Overflow wraps in an
        // unchecked context.
        return (((((((EqualityComparer<int>.Default.GetHashCode(this.receivedPackets) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.matchedPackets)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.realThroughputKbps)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.meanGradientMicros)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.maxGradientMicros)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.matchedBytes)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.lastArrivalMicros)));
    }

    public override bool Equals(object? obj)
    {
        // A null or any other type returns false. A boxed TransportGradient is unboxed and
        // compared field by field.
        if (obj is TransportGradient)
        {
            return Equals((TransportGradient)obj);
        }
        return false;
    }

    public bool Equals(TransportGradient other)
    {
        // All seven fields must match, and comparison stops at the first difference.
        if (EqualityComparer<int>.Default.Equals(this.receivedPackets, other.receivedPackets) && EqualityComparer<int>.Default.Equals(this.matchedPackets, other.matchedPackets) && EqualityComparer<int>.Default.Equals(this.realThroughputKbps, other.realThroughputKbps) && EqualityComparer<int>.Default.Equals(this.meanGradientMicros, other.meanGradientMicros) && EqualityComparer<int>.Default.Equals(this.maxGradientMicros, other.maxGradientMicros) && EqualityComparer<long>.Default.Equals(this.matchedBytes, other.matchedBytes))
        {
            return EqualityComparer<long>.Default.Equals(this.lastArrivalMicros, other.lastArrivalMicros);
        }
        return false;
    }

    /// <summary>
    /// Lets callers write var (received, matched, kbps, mean, max, bytes, last) = gradient; in
    /// constructor order.
    /// </summary>
    public void Deconstruct(out int receivedPackets, out int matchedPackets, out int realThroughputKbps, out int meanGradientMicros, out int maxGradientMicros, out long matchedBytes, out long lastArrivalMicros)
    {
        receivedPackets = GetReceivedPackets();
        matchedPackets = GetMatchedPackets();
        realThroughputKbps = GetRealThroughputKbps();
        meanGradientMicros = GetMeanGradientMicros();
        maxGradientMicros = GetMaxGradientMicros();
        matchedBytes = GetMatchedBytes();
        lastArrivalMicros = GetLastArrivalMicros();
    }
}
