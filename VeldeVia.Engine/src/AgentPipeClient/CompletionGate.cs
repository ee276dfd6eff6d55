/*
 * Calls onCompleted only when every transfer reports Completed both when Evaluate runs and again
 * after the one-second SettleDelay. Evaluate reads a fresh snapshot from transferStates and either
 * arms the scheduler with OnSettleElapsed or cancels whatever it has pending. When the delay ends,
 * OnSettleElapsed reads the states again. The scheduler is the only shared state, and Cancel
 * clears it too.
 */
using System;
using System.Linq;

namespace AgentPipeClient;

internal sealed class CompletionGate
{
    public static readonly TimeSpan SettleDelay;

    private readonly ITimedScheduler scheduler;

    private readonly Func<System.Collections.Generic.IReadOnlyCollection<VeldeVia.Engine.Services.TransferState>> transferStates;

    private readonly Action onCompleted;

    static CompletionGate() 
    {
        SettleDelay = TimeSpan.FromSeconds(1.0);
    }

    public CompletionGate(ITimedScheduler scheduler, Func<System.Collections.Generic.IReadOnlyCollection<VeldeVia.Engine.Services.TransferState>> transferStates, Action onCompleted) 
    {
        this.scheduler = scheduler;
        this.transferStates = transferStates;
        this.onCompleted = onCompleted;
    }

    public static bool AllTransfersCompleted(System.Collections.Generic.IReadOnlyCollection<VeldeVia.Engine.Services.TransferState> states) 
    {
        // An empty collection yields false, because All on an empty sequence would return true, so
        // having no transfers never counts as finished.
        if (states.Count > 0) 
        {
            return states.All
                ((VeldeVia.Engine.Services.TransferState state) =>
            {
                return state == VeldeVia.Engine.Services.TransferState.Completed;
            });
        }
        return false;
    }

    public void Evaluate()
    {
        if (AllTransfersCompleted(transferStates()))
        {
            scheduler.ScheduleAfter(SettleDelay, OnSettleElapsed);
            return;
        }
        scheduler.CancelPending();
    }

    public void Cancel() 
    {
        scheduler.CancelPending();
    }

    private void OnSettleElapsed()
    {
        // The states are read again because a transfer may have changed state during the delay.
        if (AllTransfersCompleted(transferStates()))
        {
            onCompleted();
        }
    }
}
