using System;

namespace AgentPipeClient;

/// <summary>
/// Queues actions to run after a delay.
/// </summary>
internal interface ITimedScheduler
{
    void ScheduleAfter(TimeSpan delay, Action action);

    /// <summary>
    /// Drops the pending action without running it.
    /// </summary>
    void CancelPending();
}
