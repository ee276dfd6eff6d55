namespace AgentPipeClient;

/// <summary>
/// Holds the encoder's frame rate between switches: after a change the rate stays put for the
/// tier dwell, and a rise must be a real step unless it returns to the asked rate. Drops of a third
/// or more pass at once.
/// </summary>
internal sealed class SwitchHysteresis
{
    public const int MinRiseFps = 3;
    private long lastChangeTick;

    public bool AllowsFpsChange(int currentFps, int nextFps, int targetFps, long tick)
    {
        if (FpsHoldReason(currentFps, nextFps, targetFps, tick).Length != 0) return false;
        lastChangeTick = tick;
        return true;
    }

    /// <summary>Why the change is held; empty when AllowsFpsChange would pass it.</summary>
    public string FpsHoldReason(int currentFps, int nextFps, int targetFps, long tick)
    {
        if (nextFps == currentFps) return "";
        if (nextFps < currentFps && (currentFps - nextFps) * 3 >= currentFps) return "";
        long since = tick - lastChangeTick;
        if (lastChangeTick != 0 && since < TuningDefaults.TierDwellMs)
            return $"changed {since} ms ago, dwell {TuningDefaults.TierDwellMs} ms";
        if (nextFps > currentFps && nextFps < targetFps && nextFps - currentFps < MinRiseFps)
            return $"rise of {nextFps - currentFps} fps is below the {MinRiseFps} fps step";
        return "";
    }
}
