/*
 * Turns a set of encoder rebuild cause flags into one log token. NameOf maps each single cause to
 * a fixed lowercase word. Describe walks All in its fixed order and joins the word for every set
 * flag with '+', so the same flag set gives the same string each time.
 */
namespace VeldeVia.Engine.Services;

/// <summary>
/// Names why each encoder rebuild happened so the log shows what is recreating the encoder.
/// </summary>
public static class EncoderRebuildCauseNames
{
    /// <summary>The log tokens, in bit order, so <see cref="Describe"/> is deterministic.</summary>
    public static readonly EncoderRebuildCause[] All = new[]
    {
        EncoderRebuildCause.ContextStart,
        EncoderRebuildCause.Urgent,
        EncoderRebuildCause.CaptureSize,
        EncoderRebuildCause.EncodeSize,
        EncoderRebuildCause.Bitrate,
        EncoderRebuildCause.CpuUsed,
        EncoderRebuildCause.Fps,
        EncoderRebuildCause.KeyFrameBudget,
        EncoderRebuildCause.QuantizerCeiling,
        EncoderRebuildCause.TemporalLayers,
    };

    /// <summary>
    /// Any value without a case of its own falls to "unknown".
    /// </summary>
    public static string NameOf(EncoderRebuildCause cause) => cause switch
    {
        EncoderRebuildCause.None => "none",
        EncoderRebuildCause.ContextStart => "contextstart",
        EncoderRebuildCause.QuantizerCeiling => "qmaxceiling",
        EncoderRebuildCause.Urgent => "urgent",
        EncoderRebuildCause.CaptureSize => "capturesize",
        EncoderRebuildCause.EncodeSize => "encodesize",
        EncoderRebuildCause.Bitrate => "bitrate",
        EncoderRebuildCause.CpuUsed => "cpuused",
        EncoderRebuildCause.Fps => "fps",
        EncoderRebuildCause.KeyFrameBudget => "budget",
        EncoderRebuildCause.TemporalLayers => "layers",
        _ => "unknown",
    };

    /// <summary>
    /// For example, Bitrate and Fps together give "bitrate+fps", because Bitrate comes before Fps
    /// in All.
    /// </summary>
    public static string Describe(EncoderRebuildCause causes)
    {
        // This is handled up front so that an empty set reads "none" instead of going through the
        // loop.
        if (causes == EncoderRebuildCause.None)
        {
            return NameOf(EncoderRebuildCause.None);
        }

        var sb = new System.Text.StringBuilder();
        foreach (var cause in All)
        {
            if ((causes & cause) == 0)
            {
                continue;
            }

            // The separator goes in only between tokens, so the result never starts with '+'.
            if (sb.Length > 0)
            {
                sb.Append('+');
            }

            sb.Append(NameOf(cause));
        }

        // If only flags missing from All are set, no token is appended and the result is
        // "unknown".
        return sb.Length > 0 ? sb.ToString() : "unknown";
    }
}
