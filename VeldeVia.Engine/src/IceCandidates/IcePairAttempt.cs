/*
 * Holds one ICE candidate-pair check as an immutable value: the local and remote candidate
 * strings, an optional state, the number of checks sent, and whether a request and a response were
 * received. Equality, hashing, ToString and Deconstruct are all built from the same six fields in
 * the same order, so two attempts with identical fields are interchangeable as dictionary keys or
 * in sets.
 */
using System.Text;

namespace IceCandidates;

internal readonly struct IcePairAttempt : IEquatable<IcePairAttempt>
{
    public IcePairAttempt(string local, string remote, string? state,
        int checksSent, bool requestReceived, bool responseReceived)
    {
        Local = local;
        Remote = remote;
        State = state;
        ChecksSent = checksSent;
        RequestReceived = requestReceived;
        ResponseReceived = responseReceived;
    }

    /// <summary>
    /// The init accessors allow object initializers as well as the constructor. A default instance
    /// leaves Local and Remote null even though their type is non-nullable.
    /// </summary>
    public string Local { get; init; }
    public string Remote { get; init; }
    public string? State { get; init; }
    public int ChecksSent { get; init; }
    public bool RequestReceived { get; init; }
    public bool ResponseReceived { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("IcePairAttempt");
        builder.Append(" { ");
        // Print always returns true, so the text always ends " }", e.g. "IcePairAttempt { Local =
        // a, Remote = b, State = , ChecksSent = 3, RequestReceived = True, ResponseReceived =
        // False }".
        if (Print(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool Print(StringBuilder builder)
    {
        builder.Append("Local = "); builder.Append(Local);
        builder.Append(", Remote = "); builder.Append(Remote);
        // A null State appends nothing, leaving "State = ," in the output.
        builder.Append(", State = "); builder.Append(State);
        builder.Append(", ChecksSent = "); builder.Append(ChecksSent.ToString());
        builder.Append(", RequestReceived = "); builder.Append(RequestReceived.ToString());
        builder.Append(", ResponseReceived = "); builder.Append(ResponseReceived.ToString());
        return true;
    }

    /// <summary>
    /// Defined through == so both operators always agree.
    /// </summary>
    public static bool operator !=(IcePairAttempt left, IcePairAttempt right) => !(left == right);

    public static bool operator ==(IcePairAttempt left, IcePairAttempt right) => left.Equals(right);

    /// <summary>
    /// Folds each field's hash in declaration order, multiplying the running value by a constant
    /// before adding the next; null strings hash to 0 through the default comparer.
    /// </summary>
    public override int GetHashCode() => ((((EqualityComparer<string>.Default.GetHashCode(Local) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Remote)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(State)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ChecksSent)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(RequestReceived)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(ResponseReceived);

    public override bool Equals(object? obj) => obj is IcePairAttempt other && Equals(other);

    /// <summary>
    /// Strings compare ordinally and case-sensitively, and ChecksSent takes part, so the same pair
    /// seen at different check counts is unequal.
    /// </summary>
    public bool Equals(IcePairAttempt other) => EqualityComparer<string>.Default.Equals(Local, other.Local) && EqualityComparer<string>.Default.Equals(Remote, other.Remote) && EqualityComparer<string>.Default.Equals(State, other.State) && EqualityComparer<int>.Default.Equals(ChecksSent, other.ChecksSent) && EqualityComparer<bool>.Default.Equals(RequestReceived, other.RequestReceived) && EqualityComparer<bool>.Default.Equals(ResponseReceived, other.ResponseReceived);

    /// <summary>
    /// Enables positional patterns such as var (local, remote, state, sent, req, resp) = attempt.
    /// </summary>
    public void Deconstruct(out string Local, out string Remote, out string? State, out int ChecksSent, out bool RequestReceived, out bool ResponseReceived)
    {
        Local = this.Local;
        Remote = this.Remote;
        State = this.State;
        ChecksSent = this.ChecksSent;
        RequestReceived = this.RequestReceived;
        ResponseReceived = this.ResponseReceived;
    }
}
