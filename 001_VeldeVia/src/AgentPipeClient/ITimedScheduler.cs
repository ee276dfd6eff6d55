using System;

namespace AgentPipeClient;

/// <summary>
/// Queues actions to run after a delay.
/// </summary>
internal interface ITimedScheduler
{
    void ScheduleAfter(TimeSpan delay, Action action);

    /// <summary>
    /// Runs the actions that are due.
    /// </summary>
    void RunPending();
}
