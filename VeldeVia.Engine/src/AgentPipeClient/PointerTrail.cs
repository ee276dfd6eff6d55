using System.Collections.Generic;

namespace AgentPipeClient;

/// <summary>
/// Remembers the sizes seen over a recent time window and picks the largest of them, so a
/// briefly smaller size doesn't shrink the result straight away.
/// </summary>
internal sealed class PointerTrail
{
    public const int MaxHistory = 64;

    private readonly List<(long Ticks, int Width, int Height)> m_history = new();

    // True when the last selection differed from the size passed in.
    public bool IsDirty { get; private set; }

    public void Reset()
    {
        m_history.Clear();
        IsDirty = false;
    }

    public (int, int) SelectPosition(int width, int height, int fallbackWidth, int fallbackHeight,
        int sourceCount, long nowTicks, long windowTicks)
    {
        // With no window or fewer than two sources there is nothing to smooth, so history is
        // dropped and the input returned as is.
        if (windowTicks <= 0 || sourceCount < 2)
        {
            Reset();
            return (width, height);
        }

        // A size is added only when it differs from the last one, so each entry marks when that
        // size began.
        if (m_history.Count == 0
            || m_history[m_history.Count - 1].Width != width
            || m_history[m_history.Count - 1].Height != height)
            m_history.Add((nowTicks, width, height));

        // Caps memory at MaxHistory entries by dropping the oldest.
        if (m_history.Count > MaxHistory)
            m_history.RemoveAt(0);
        // Keeps the newest entry that is older than the window, since that size was still showing
        // when the window began.
        while (m_history.Count > 1 && nowTicks - m_history[1].Ticks >= windowTicks)
            m_history.RemoveAt(0);

        var best = (width, height);
        // The current size is the baseline; an older size wins only with a strictly larger area.
        long bestArea = Area(width, height, fallbackWidth, fallbackHeight);
        foreach (var item in m_history)
        {
            long area = Area(item.Width, item.Height, fallbackWidth, fallbackHeight);
            if (area > bestArea)
            {
                best = (item.Width, item.Height);
                bestArea = area;
            }
        }

        IsDirty = best.Item1 != width || best.Item2 != height;
        return best;
    }

    private static long Area(int width, int height, int fallbackWidth, int fallbackHeight)
    {
        // A zero or negative size is scored by the fallback area, computed in long so 65536 x
        // 65536 does not overflow.
        if (width > 0 && height > 0)
            return (long)width * height;
        return (long)fallbackWidth * fallbackHeight;
    }
}
