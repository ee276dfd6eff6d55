/*
 * Throttles a frame interval from peer lag votes. Each TryAdjust call passes the current tick:
 * while IsQuorumMet holds, it sets or lowers IntervalMs, at most once per HoldTicks. Once quorum
 * lapses, it grows the interval by 10% per step until it reaches the ceiling and drops to 0. The
 * two tick fields carry this state between calls, and Reset restores the unthrottled start.
 */
using System;

namespace Activity
{
    /// <summary>
    /// Widens the frame interval while enough peers report lag and relaxes it again
    /// once they have been quiet for a while.
    /// </summary>
    internal sealed class FrameIntervalThrottle
    {
        public const int MinSampleCount = 2;
        public const double HeadroomFraction = 0.85;
        public const long ShortHoldTicks = 3000L;
        public const long HoldTicks = 5000L;
        public const long IdleGraceTicks = 10000L;
        public const double GrowthFactor = 1.1;
        public const int MinIntervalMs = 1500;

        private long lastChangeTicks;
        private long lastQuorumTicks;

        /// <summary>Current throttled interval in milliseconds; 0 means unthrottled.</summary>
        public int IntervalMs { get; private set; }

        /// <summary>
        /// Needs at least two votes and no more votes than voters, so 3 of 5 passes while 1 of 1 or
        /// 4 of 3 fails.
        /// </summary>
        public static bool IsQuorumMet(int votes, int voters)
        {
            return votes >= MinSampleCount && voters >= votes;
        }

        public bool TryAdjust(long nowTicks, int votes, int voters, int measuredMs, int floorMultiple, int ceilingMs)
        {
            if (IsQuorumMet(votes, voters))
            {
                lastQuorumTicks = nowTicks;
                if (IntervalMs != 0 && nowTicks - lastChangeTicks < HoldTicks)
                {
                    return false;
                }
                // Example: floorMultiple 1 and measuredMs 2400 give max(1500, 2040) = 2040; an
                // interval that is already throttled is only lowered toward this target, never
                // raised.
                int target = Math.Max(floorMultiple * MinIntervalMs, (int)(measuredMs * HeadroomFraction));
                if (IntervalMs != 0)
                {
                    target = Math.Min(IntervalMs, target);
                }
                if (target == IntervalMs)
                {
                    return false;
                }
                IntervalMs = target;
                lastChangeTicks = nowTicks;
                return true;
            }
            if (IntervalMs == 0)
            {
                return false;
            }
            // Growth waits until both the last quorum and the last change are at least
            // IdleGraceTicks old.
            if (nowTicks - lastQuorumTicks < IdleGraceTicks || nowTicks - lastChangeTicks < IdleGraceTicks)
            {
                return false;
            }
            // Example: 2040 grows to 2244; with ceilingMs 2200 that reaches the ceiling, so
            // throttling ends at 0.
            int grown = (int)(IntervalMs * GrowthFactor);
            IntervalMs = grown >= ceilingMs ? 0 : grown;
            lastChangeTicks = nowTicks;
            return true;
        }

        /// <summary>
        /// Splits the unreserved budget across count, floored at MinIntervalMs: budget 10000,
        /// reserved 1000 and count 3 give 3000, while count 10 gives 900 and so 1500; a count of
        /// zero or less yields int.MaxValue.
        /// </summary>
        public static int ComputeIntervalMs(int budgetMs, int reservedMs, int count)
        {
            if (count > 0)
            {
                return Math.Max(MinIntervalMs, (budgetMs - reservedMs) / count);
            }
            return int.MaxValue;
        }

        public void Reset()
        {
            IntervalMs = 0;
            lastChangeTicks = 0L;
            lastQuorumTicks = 0L;
        }
    }
}
