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
