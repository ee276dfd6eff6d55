using System.Globalization;

namespace Streaming.Host;

/// <summary>
/// Numbers for log and diagnostics text, always with the invariant culture so every log reads the
/// same whatever the machine's locale.
/// </summary>
internal static class FormatHelper
{
    public static string Format(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

    public static string Format(double value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);
}
