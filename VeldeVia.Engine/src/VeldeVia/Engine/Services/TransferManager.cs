namespace VeldeVia.Engine.Services;

public enum TransferDirection { Incoming, Outgoing }

/// <summary>
/// Paused is the only non-terminal state apart from Active.
/// </summary>
public enum TransferState { Active, Paused, Completed, Failed, Canceled }

/// <summary>
/// How a transfer reached its terminal state.
/// </summary>
public enum TransferOutcome
{
Completed,
CanceledHere,
CanceledByRemote,
Aborted,
Failed
}

/// <summary>
/// The file transfers of this session, newest last, for the transfers panel and the tray notice.
/// Items change on the threads that move the bytes; a view marshals <see cref="TransferItem.Changed"/> itself.
/// </summary>
public sealed class TransferManager
{
    private readonly object gate = new();
    private readonly List<TransferItem> items = new();

    public event Action<TransferItem>? TransferStarted;

    public IReadOnlyList<TransferItem> Items
    {
        get
        {
            lock (gate)
                return items.ToArray();
        }
    }

    internal TransferItem Start(string name, long totalBytes, TransferDirection direction, Action<string> cancel)
    {
        var item = new TransferItem(name, totalBytes, direction, cancel);
        lock (gate)
            items.Add(item);
        TransferStarted?.Invoke(item);
        return item;
    }
}
