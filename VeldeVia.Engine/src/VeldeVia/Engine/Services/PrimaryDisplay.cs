using System.Runtime.InteropServices;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Changes the primary display's resolution for this session (not saved to the registry), used
/// when no capture agent does it for the host.
/// </summary>
internal static class PrimaryDisplay
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int DM_PELSWIDTH = 0x80000;
    private const int DM_PELSHEIGHT = 0x100000;
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const int DISP_CHANGE_FAILED = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettings(string? lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, int dwflags, IntPtr lParam);

    /// <summary>
    /// Sets the primary display to <paramref name="width"/>x<paramref name="height"/>. Returns
    /// whether it took and the DISP_CHANGE code (-1 when the current mode could not be read).
    /// </summary>
    public static (bool, int) TrySetResolution(int width, int height)
    {
        var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        try
        {
            if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref mode))
                return (false, DISP_CHANGE_FAILED);
            mode.dmPelsWidth = width;
            mode.dmPelsHeight = height;
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT;
            int code = ChangeDisplaySettingsEx(null, ref mode, IntPtr.Zero, 0, IntPtr.Zero);
            return (code == DISP_CHANGE_SUCCESSFUL, code);
        }
        catch (DllNotFoundException)
        {
            return (false, DISP_CHANGE_FAILED);
        }
    }
}
