/*
 * Runs at most one delayed action on a WPF Dispatcher, using a single DispatcherTimer at
 * Background priority. ScheduleAfter replaces any earlier pending action and restarts the
 * interval.
 */
using System;
using AgentPipeClient;

namespace Streaming.Host;

internal sealed class DispatcherDelayScheduler : ITimedScheduler
{
    private readonly System.Windows.Threading.DispatcherTimer timer;

    private System.Action pending;
    public DispatcherDelayScheduler(System.Windows.Threading.Dispatcher dispatcher) 
    {
        timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher);
        timer.Tick += new System.EventHandler(OnTick);
    }

    public void ScheduleAfter(TimeSpan delay, Action action)
    {
        timer.Stop();
        pending = action;
        timer.Interval = delay;
        timer.Start();
    }

    /// <summary>
    /// Discards the pending action without running it.
    /// </summary>
    public void CancelPending()
    {
        timer.Stop();
        pending = null;
    }

    private void OnTick(object sender, EventArgs e) 
    {
        // Stopping here makes the timer fire once instead of again after every Interval.
        timer.Stop();
        Action action = pending;
        // pending is cleared before the call, so if the action calls ScheduleAfter, its new action
        // survives.
        pending = null;
        if (action == null) 
        {
            return;
        }
        action();
    }
}
