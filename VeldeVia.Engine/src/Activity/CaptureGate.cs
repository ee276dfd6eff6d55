/*
 * Refuses capture when blocked, suspended or disabled; otherwise elapsed must reach threshold.
 */
namespace Activity;

internal static class CaptureGate
{
    public static bool IsCaptureAllowed(bool isBlocked, bool isSuspended, bool isEnabled, long? elapsed, int threshold)
    {
        if (isBlocked || isSuspended || !isEnabled)
        {
            return false;
        }
        long? value = elapsed;
        if (value.HasValue)
        {
            long actual = value.GetValueOrDefault();
            return actual >= threshold;
        }
        // No elapsed value means no wait applies.
        return true;
    }
}
