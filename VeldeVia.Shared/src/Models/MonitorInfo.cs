namespace VeldeVia.Shared.Models;

/// <summary>
/// One physical display: its device name (e.g. <c>\\.\DISPLAY2</c>), its place in enumeration
/// order, and its rectangle in virtual-screen coordinates.
/// </summary>
public sealed record MonitorInfo(string DeviceName, int Index, int X, int Y, int Width, int Height, bool IsPrimary);
