namespace AgentPipeClient;

/// <summary>Shapes requested quantizers and rates.</summary>
internal static class QuantizerCurve
{
    public const int MaxQuantizer = 63;

    /// <summary>
    /// Bends a quantizer toward the fine end: a steepness of s takes s steps of 8 off values
    /// above the base, never below it. Direct sends and delay-based estimates leave it as is.
    /// </summary>
    public static int Apply(int quantizer, int steepness, bool directSend, bool delayBased)
    {
        if (directSend || delayBased || steepness <= 0) return Math.Clamp(quantizer, 0, MaxQuantizer);
        int floor = TuningDefaults.EncoderQMax;
        return Math.Clamp(Math.Max(floor, quantizer - Diagnostics.SizeSteps.StepBytes * steepness), 0, MaxQuantizer);
    }

    /// <summary>
    /// A per-viewer request may be boosted toward the reference viewers' rate, up to the boost
    /// ceiling, unless the frame-size ceiling is off or rates are not per viewer.
    /// </summary>
    public static int Apply(int requestedKbps, int referenceKbps, int boostCeilingKbps, bool ceilingDisabled, bool perViewer)
    {
        if (!perViewer || ceilingDisabled || referenceKbps <= requestedKbps) return requestedKbps;
        return boostCeilingKbps > 0 ? Math.Max(requestedKbps, Math.Min(referenceKbps, boostCeilingKbps)) : referenceKbps;
    }
}
