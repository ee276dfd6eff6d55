/*
 * Derives the agent's next-frame window from the interval: the earliest frame comes at half the
 * interval, and the deadline at two intervals after a fresh frame or one after a repeat. For
 * example, 1000 ms gives 500, then 2000 or 1000.
 */
namespace VeldeVia.Engine.Services
{
    /// <summary>Timing window for the agent's next frame, relative to the frame interval.</summary>
    public static class AgentFrameSchedule
    {
        public const double EarliestFraction = 0.5;
        public const double AfterFreshFraction = 2d;
        public const double AfterRepeatFraction = 1d;

        public static double EarliestMs(double intervalMs)
        {
            return intervalMs * EarliestFraction;
        }

        public static double DeadlineMs(double intervalMs, bool lastWasFresh)
        {
            return intervalMs * (lastWasFresh ? AfterFreshFraction : AfterRepeatFraction);
        }
    }
}
