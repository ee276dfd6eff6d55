using VeldeVia.Shared.Models;

namespace Codec;

internal static class QualityGate
{
    internal static bool MeetsQualityFloor(ViewingQualityLevel level, int measured)
    {
        int fps = QualityTable.FpsFor(level);
        if (fps <= 0 || measured <= 0)
            return false;
        // A quality level passes only when the measured value is at least twice its table fps.
        // Unknown levels and non-positive measurements always fail.
        return measured >= fps * 2;
    }
}
