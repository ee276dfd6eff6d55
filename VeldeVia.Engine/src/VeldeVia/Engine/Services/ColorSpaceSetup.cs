using FFmpeg.AutoGen;

namespace VeldeVia.Engine.Services;

internal static unsafe class ColorSpaceSetup
{
    /// <summary>
    /// Sets a scaler's colour matrix on both sides (BT.709 when asked, else BT.601), limited range
    /// in and out, with brightness, contrast and saturation left neutral.
    /// </summary>
    public static void ApplyColorspace(SwsContext* scaler, bool bt709)
    {
        if (scaler == null)
            return;
        int* coefficients = ffmpeg.sws_getCoefficients(bt709 ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_ITU601);
        var table = new int_array4();
        for (uint i = 0; i < 4; i++)
            table[i] = coefficients[i];
        ffmpeg.sws_setColorspaceDetails(scaler, table, 0, table, 0, 0, 1 << 16, 1 << 16);
    }
}
