namespace VeldeVia.Engine.Services;

/// <summary>One file on its way in or out. It ends once, with the first outcome reported.</summary>
public sealed class TransferItem
{
    private readonly object gate = new();
    private readonly Action<string> cancel;

    internal TransferItem(string name, long totalBytes, TransferDirection direction, Action<string> cancel)
    {
        Name = name;
        TotalBytes = totalBytes;
        Direction = direction;
        this.cancel = cancel;
    }

    public string Name { get; }
    public long TotalBytes { get; }
    public TransferDirection Direction { get; }
    public long BytesDone { get; private set; }
    public TransferState State { get; private set; } = TransferState.Active;
    public TransferOutcome? Outcome { get; private set; }

    /// <summary>Why it ended when it did not complete: a <c>FilePullCancelReasons</c> value or an error.</summary>
    public string? Reason { get; private set; }

    public event Action<TransferItem>? Changed;

    /// <summary>Asks the side moving the bytes to stop; the outcome follows through <see cref="Finish"/>.</summary>
    public void Cancel(string reason) => cancel(reason);

    internal void Report(long bytesDone)
    {
        lock (gate)
        {
            if (State != TransferState.Active)
                return;
            BytesDone = bytesDone;
        }
        Changed?.Invoke(this);
    }

    internal void Finish(TransferOutcome outcome, string? reason)
    {
        lock (gate)
        {
            if (Outcome.HasValue)
                return;
            Outcome = outcome;
            Reason = reason;
            State = outcome switch
            {
                TransferOutcome.Completed => TransferState.Completed,
                TransferOutcome.CanceledHere or TransferOutcome.CanceledByRemote => TransferState.Canceled,
                _ => TransferState.Failed,
            };
            if (outcome == TransferOutcome.Completed)
                BytesDone = TotalBytes;
        }
        Changed?.Invoke(this);
    }
}
